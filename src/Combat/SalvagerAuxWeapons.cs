/*
 * On the server, runs whichever shoulder weapon is installed and reports each of the two shoulder
 * slots' target and light state through the evolution networker. FixedUpdate reads the installed
 * shoulder every physics tick and rebuilds both turret records and idles the lights when it
 * changes. It then dispatches to the rotary, missile-pod or tesla routine, with tesla as the
 * default. All three routines share Gather, which fills the candidates list, plus the ClearLine
 * check and the model/world conversions that place muzzles. The pods and coils share the timer
 * field, and the pods also carry lockLeft and picked across ticks.
 */
using System.Collections.Generic;
using R2API;
using Grumpy;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using static SalvagerMod.Combat.HarpoonTargeting;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Executes the installed shoulder weapon on the server and drives the shoulder status
    /// lights. See <see cref="ShoulderRules"/> for what the mounts can reach.
    /// </summary>
    public class SalvagerAuxWeapons : MonoBehaviour
    {
        /// <summary>
        /// Reused by every Gather call. Each call rewrites all of the settings it relies on before
        /// refreshing.
        /// </summary>
        readonly BullseyeSearch search = new BullseyeSearch();
        /// <summary>
        /// Alive enemy hurt boxes from the latest Gather, nearest first and capped at 24. All three
        /// weapons read this list.
        /// </summary>
        readonly List<HurtBox> candidates = new List<HurtBox>();
        /// <summary>
        /// Missile targets chosen when a lock starts. They are kept through the lock delay and used
        /// for the volley that follows.
        /// </summary>
        readonly List<HurtBox> picked = new List<HurtBox>();

        /// <summary>
        /// Per-slot rotary state: the main mount, the optional second mount, the current yaw and
        /// pitch, the tracked target, the retarget countdown and the burst cadence.
        /// </summary>
        sealed class Turret
        {
            public ShoulderMount mount, wf;
            public float yaw, pitch;
            public HurtBox target;
            public float retarget;
            public TurretBurst burst;
        }

        /// <summary>
        /// Index 0 and 1 are the same slot numbers that are passed to ServerSetShoulder and to
        /// ShoulderMountData.For.
        /// </summary>
        readonly Turret[] turrets = { new Turret(), new Turret() };
        /// <summary>
        /// The first FixedUpdate compares the installed shoulder against this value, so any
        /// installed shoulder other than -1 triggers a rebuild.
        /// </summary>
        int installedShoulder = -1;
        const float RetargetSeconds = 0.15f;

        CharacterBody body;
        SalvagerEvolutionNetworker net;
        /// <summary>
        /// Countdown shared by the missile pods and the tesla coils. It starts at 1 s and is not
        /// reset when the shoulder changes.
        /// </summary>
        float timer = 1f;
        /// <summary>
        /// A negative value means no missile lock is in progress. A positive value counts down the
        /// lock delay before the volley.
        /// </summary>
        float lockLeft = -1f;
        /// <summary>
        /// Counts volleys so the starting pod alternates from one volley to the next.
        /// </summary>
        int volley;
        /// <summary>
        /// Static, so each first-use log line prints once for all instances together.
        /// </summary>
        static bool loggedRotary, loggedTesla, loggedMissileProc;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            net = GetComponent<SalvagerEvolutionNetworker>();
        }

        void FixedUpdate()
        {
            // Clients return here, so targets and lights are decided only on the server and sent
            // through the networker.
            if (!NetworkServer.active || !body || !net)
                return;
            int shoulder = SalvagerAbilities.Installed(net, 3);
            bool alive = body.healthComponent && body.healthComponent.alive;
            // On a swap, the fresh Turret records drop the old target, angles and burst progress.
            // The second mount exists only for Rotary. Lights go idle and any pending missile lock
            // is cancelled.
            if (shoulder != installedShoulder)
            {
                installedShoulder = shoulder;
                for (int i = 0; i < 2; i++)
                {
                    turrets[i] = new Turret
                    {
                        mount = ShoulderMountData.For(shoulder, i),
                        wf = shoulder == (int)ShoulderWeapon.Rotary ? ShoulderMountData.For(shoulder, i, weaponsFreeHead: true) : null
                    };
                    net.ServerSetShoulder(i, null, SalvagerEvolutionNetworker.ShoulderIdle);
                }
                lockLeft = -1f;
            }
            // This returns after the swap handling, so a dead body still gets its turrets reset.
            // The lights keep their last sent state.
            if (shoulder < 0 || !alive)
                return;

            AbilitySettings s = Survivors.Salvager.SalvagerConfig.Abilities;
            bool overdrive = SalvagerAbilities.Overdrive(body);
            // Together with overdrive, claws in the arm slot let the rotary fire from its second
            // mount as well.
            bool leftCarried = SalvagerAbilities.Installed(net, 4) == (int)ArmWeapon.Claws;
            // Every weapon interval below is multiplied by this ratio, so a larger ratio means
            // slower fire. For example, a ratio of 0.5 turns a 2 s tesla interval into 1 s.
            float freq = AbilityRules.AuxInterval(1f, overdrive, leftCarried, s);
            float dt = Time.fixedDeltaTime;

            switch (shoulder)
            {
                case (int)ShoulderWeapon.Rotary:
                    TickRotary(s, freq, overdrive && leftCarried, dt);
                    break;
                case (int)ShoulderWeapon.MissilePods:
                    TickMissiles(s, freq, dt);
                    break;
                default:
                    TickTesla(s, freq, dt);
                    break;
            }
        }

        /// <summary>
        /// Returns null when there is no model. The converters below then fall back to the foot
        /// position and the flat facing.
        /// </summary>
        Transform ModelFrame()
        {
            ModelLocator ml = body.modelLocator;
            return ml && ml.modelTransform ? ml.modelTransform : null;
        }

        /// <summary>
        /// Maps a model-space point to world space. Without a model, (0, 1.5, 0) lands 1.5 m above
        /// body.footPosition, rotated by the flat facing.
        /// </summary>
        Vector3 ToWorld(Transform model, V3 p) =>
            model ? model.TransformPoint(new Vector3(p.x, p.y, p.z))
                : body.footPosition + FacingRotation() * new Vector3(p.x, p.y, p.z);

        /// <summary>
        /// The inverse of ToWorld, with the same fallback, so aim angles and muzzle positions use
        /// one frame.
        /// </summary>
        V3 ToModel(Transform model, Vector3 w)
        {
            Vector3 m = model
                ? model.InverseTransformPoint(w)
                : Quaternion.Inverse(FacingRotation()) * (w - body.footPosition);
            return new V3(m.x, m.y, m.z);
        }

        Vector3 ToWorldDir(Transform model, V3 d)
        {
            Vector3 v = new Vector3(d.x, d.y, d.z);
            return (model ? model.TransformDirection(v) : FacingRotation() * v).normalized;
        }

        /// <summary>
        /// Facing with the vertical part removed. If that leaves an almost zero vector, world
        /// forward is used so LookRotation never gets a zero direction.
        /// </summary>
        Quaternion FacingRotation()
        {
            Vector3 f = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            f.y = 0f;
            return Quaternion.LookRotation(f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward, Vector3.up);
        }

        /// <summary>
        /// Prefers the input bank's aim, then the character direction, then the transform's
        /// forward.
        /// </summary>
        Vector3 AimDirection()
        {
            InputBankTest ibt = body.inputBank;
            return ibt ? ibt.aimDirection
                : body.characterDirection ? body.characterDirection.forward
                : body.transform.forward;
        }

        /// <summary>
        /// Line of sight is not filtered here because each mount checks its own clear line later.
        /// Distinct-entity filtering leaves one hurt box per body. The body's own object is
        /// removed, and dead or invalid bodies are skipped.
        /// </summary>
        void Gather(float range)
        {
            search.viewer = body;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player);
            search.searchOrigin = body.corePosition;
            search.searchDirection = AimDirection();
            search.maxDistanceFilter = range;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.filterByLoS = false;
            search.filterByDistinctEntity = true;
            search.queryTriggerInteraction = QueryTriggerInteraction.Ignore;
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            candidates.Clear();
            foreach (HurtBox hb in search.GetResults())
            {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive)
                    continue;
                if (IsValidTarget(hb.healthComponent.body))
                {
                    candidates.Add(hb);
                    // Stops at 24 candidates. Results are sorted by distance, so the nearest ones
                    // are kept.
                    if (candidates.Count >= 24)
                        break;
                }
            }
        }

        /// <summary>
        /// Paths shorter than this count as clear without a raycast.
        /// </summary>
        const float ClearLineLengthLimit = 0.5f;
        /// <summary>
        /// The ray stops this far short of the target. For a target 10 m away, only 9.6 m is
        /// tested.
        /// </summary>
        const float EndpointInset = 0.4f;

        /// <summary>
        /// Whether the straight world path from <paramref name="from"/> to <paramref name="to"/>
        /// is free of world geometry. Very short paths count as clear, and the end of the line
        /// is inset a little so the target's own surroundings don't block it.
        /// </summary>
        static bool ClearLine(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;  // from the muzzle directly to the target.
            float length = d.magnitude;
            if (length < ClearLineLengthLimit)
                return true;
            // The length is at least 0.5 here, so dividing by it is well defined.
            return !Physics.Raycast(from, d / length, length - EndpointInset,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The main mount must reach the angles. The second mount must also reach them only when it
        /// is deployed and exists.
        /// </summary>
        bool Reachable(Turret t, bool wfOut, float yaw, float pitch)
        {
            if (!ShoulderRules.CanReach(t.mount, yaw, pitch))
                return false;
            return !wfOut || t.wf == null || ShoulderRules.CanReach(t.wf, yaw, pitch);
        }

        /// <summary>
        /// A target is valid when it is alive, within rotaryRange of the body's core, reachable at
        /// its aim angles and in clear line from the muzzle posed at those angles. The angles are
        /// also returned, for the caller's use.
        /// </summary>
        bool ValidFor(Turret t, Transform model, HurtBox hb, bool wfOut, AbilitySettings s, out float yaw, out float pitch)
        {
            yaw = pitch = 0f;
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive)
                return false;
            Vector3 p = hb.transform.position;
            // Compares squared distances, so no square root is needed.
            if ((p - body.corePosition).sqrMagnitude > s.rotaryRange * s.rotaryRange)
                return false;
            ShoulderRules.AimAngles(t.mount, ToModel(model, p), out yaw, out pitch);
            if (!Reachable(t, wfOut, yaw, pitch))
                return false;
            Vector3 muzzle = ToWorld(model, ShoulderRules.Muzzle(t.mount, yaw, pitch));
            return ClearLine(muzzle, p);
        }

        void TickRotary(AbilitySettings s, float freqRatio, bool fingersAvailable, float dt)
        {
            Transform model = ModelFrame();
            bool needRetarget = false;
            foreach (Turret t in turrets)
            {
                // Each turret's countdown runs down every tick, whether or not it has a target.
                t.retarget -= dt;
                if (t.retarget <= 0f || !t.target)
                    needRetarget = true;
            }
            // Gather runs at most once per tick, and only if some turret is due. Otherwise
            // candidates may be left from an earlier tick, and ValidFor rechecks each one.
            if (needRetarget)
                Gather(s.rotaryRange);

            Vector3 fwd = AimDirection();
            for (int i = 0; i < 2; i++)
            {
                Turret t = turrets[i];
                // A slot without a mount is skipped, and its lights are not updated.
                if (t.mount == null)
                    continue;
                Turret other = turrets[1 - i];
                float yaw, pitch;
                bool valid = ValidFor(t, model, t.target, fingersAvailable, s, out yaw, out pitch);
                // Searches when the countdown has expired or the current target stopped being
                // valid, then restarts the countdown.
                if (t.retarget <= 0f || !valid)
                {
                    t.retarget = RetargetSeconds;
                    HurtBox best = null;
                    float bestScore = float.MaxValue;
                    float byaw = 0f, bpitch = 0f;
                    foreach (HurtBox hb in candidates)
                    {
                        float hy, hp;
                        if (!ValidFor(t, model, hb, fingersAvailable, s, out hy, out hp))
                            continue;
                        Vector3 toIt = hb.transform.position - body.corePosition;
                        // The score adds degrees off the aim to 0.3 per metre. For example, an
                        // enemy 10° off at 20 m scores 16. That becomes 56 if the other turret
                        // holds it, or -9 if this turret already does.
                        float score = Vector3.Angle(fwd, toIt) + toIt.magnitude * 0.3f;
                        if (other.target && other.target.healthComponent == hb.healthComponent)
                            score += 40f;  // avoid both turrets picking the same target...
                        if (t.target && t.target.healthComponent == hb.healthComponent)
                            score -= 25f;  // ...but keep what this turret is already tracking
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = hb;
                            byaw = hy;
                            bpitch = hp;
                        }
                    }
                    t.target = best;
                    // If no candidate passed, valid becomes false and the angles come back as
                    // zero.
                    valid = best != null;
                    yaw = byaw;
                    pitch = bpitch;
                }
                if (!valid)
                    t.target = null;

                // With no target, the turret returns to a rest pose at yaw 0 and pitch 5.
                float wantYaw = valid ? yaw : 0f;
                float wantPitch = valid ? pitch : 5f;
                t.yaw = ShoulderRules.StepAngle(t.yaw, wantYaw, s.turretYawSpeed * dt, wrap: true);
                // Pitch is limited for the yaw just reached before it is stepped, so the limit
                // follows the turret's actual heading.
                float levelPitch = ShoulderRules.SafePitch(t.mount, t.yaw, wantPitch);
                t.pitch = ShoulderRules.StepAngle(t.pitch, levelPitch, s.turretPitchSpeed * dt, wrap: false);

                // Rounds count as aligned only when both angles are within tolerance. The yaw
                // difference is wrapped, so 359° against 1° counts as 2°.
                bool aligned = valid
                    && Mathf.Abs(ShoulderRules.WrapDegrees(t.yaw - yaw)) <= s.turretAimTolerance
                    && Mathf.Abs(t.pitch - pitch) <= s.turretAimTolerance;
                // Step returns how many rounds to fire this tick. The gap between rounds and the
                // cooling after a burst both scale with the interval ratio.
                int fired = t.burst.Step(dt, aligned,
                    s.rotaryInterval * freqRatio, s.rotaryBurstRounds, s.rotaryBurstRecovery * freqRatio, 0.4f);
                for (int n = 0; n < fired; n++)
                    FireRound(t, model, s, fingersAvailable);
                // Lights show idle with no target, firing while a burst runs or rounds just left,
                // and tracking otherwise.
                byte lightState = !valid ? SalvagerEvolutionNetworker.ShoulderIdle
                    : t.burst.Firing || fired > 0 ? SalvagerEvolutionNetworker.ShoulderFiring : SalvagerEvolutionNetworker.ShoulderTracking;
                net.ServerSetShoulder(i, t.target ? t.target.healthComponent.gameObject : null, lightState);
            }
        }

        /// <summary>
        /// Each round aims at the target's current position. With the second mount deployed, a
        /// second bullet leaves it at the same yaw and pitch, with its own damage and crit roll.
        /// </summary>
        void FireRound(Turret t, Transform model, AbilitySettings s, bool fingersAvailable)
        {
            if (!t.target)
                return;
            Vector3 aw = t.target.transform.position;
            int count = fingersAvailable && t.wf != null ? 2 : 1;
            for (int k = 0; k < count; k++)
            {
                ShoulderMount mount = k == 0 ? t.mount : t.wf;
                Vector3 worldMuzzle = ToWorld(model, ShoulderRules.Muzzle(mount, t.yaw, t.pitch));
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = worldMuzzle,
                    aimVector = (aw - worldMuzzle).normalized,
                    minSpread = 0f, maxSpread = 0.9f,
                    bulletCount = 1u,
                    damage = body.damage * s.rotaryDamagePerGun,  // per gun, unrounded
                    procCoefficient = s.rotaryProc,
                    damageType = SalvagerAbilities.Typed(DamageSource.NoneSpecified, DamageType.Generic),
                    isCrit = body.RollCrit(),
                    force = 60f,
                    falloffModel = BulletAttack.FalloffModel.None,
                    maxDistance = s.rotaryRange + 5f,
                    radius = 0.25f,
                    smartCollision = true,
                    hitMask = LayerIndex.CommonMasks.bullet,
                    tracerEffectPrefab = SalvagerWeapons.RotaryTracer,
                    hitEffectPrefab = SalvagerWeapons.RotaryHit
                }.Fire();
            }
            // The sound plays only while burst.fired is 0 or 1, so later rounds of a burst stay
            // silent.
            if (t.burst.fired == 1 || t.burst.fired == 0)  // once per burst, not per round
                Util.PlaySound("Play_drone_attack", gameObject);
            // Logs the first round fired by any instance, with the distance, angles and configured
            // cadence.
            if (!loggedRotary)
            {
                loggedRotary = true;
                Log.Info("[Salvager] rotary turrets: first round from " + t.mount.Id + " at "
                    + t.target.healthComponent.name + " "
                    + string.Format("({0:0} m, yaw {1:0}, elevation {2:0}), ",
                        Vector3.Distance(body.corePosition, t.target.transform.position), t.yaw, t.pitch)
                    + string.Format("{0:0}% proc {1:0.##}, bursts of {2} x {3:0.##} s + {4:0.#} s cooling",
                        s.rotaryDamagePerGun * 100f, s.rotaryProc, s.rotaryBurstRounds, s.rotaryInterval,
                        s.rotaryBurstRecovery));
            }
        }

        /// <summary>
        /// Works in two phases. While idle, the timer counts down, then targets are picked and the
        /// lock starts. While locked, lockLeft counts down and the volley fires when it runs out.
        /// </summary>
        void TickMissiles(AbilitySettings s, float freqRatio, float dt)
        {
            GameObject prefab = SalvagerWeapons.MissileProjectile;
            // Without a missile prefab, the pods do nothing and the lights are left unchanged.
            if (!prefab)
                return;
            Transform model = ModelFrame();

            if (lockLeft < 0f)
            {
                timer -= dt;
                if (timer > 0f)
                    return;
                PickMissileTargets(s, model);
                // With nothing to lock onto, the pods retry in 0.25 s and both slots show idle.
                if (picked.Count == 0)
                {
                    timer = 0.25f;
                    for (int i = 0; i < 2; i++)
                        net.ServerSetShoulder(i, null, SalvagerEvolutionNetworker.ShoulderIdle);
                    return;
                }
                // First status-light state: both pods marking.
                lockLeft = s.missileLockSeconds;
                for (int i = 0; i < 2; i++)
                {
                    // With a single target, Mathf.Min(1, 0) is 0, so both slots mark picked[0].
                    HurtBox hb = picked[Mathf.Min(i, picked.Count - 1)];  // both pods, even on one target
                    net.ServerSetShoulder(i, hb.healthComponent.gameObject, SalvagerEvolutionNetworker.ShoulderFiring);
                }
                return;
            }

            lockLeft -= dt;
            if (lockLeft > 0f)
                return;
            lockLeft = -1f;
            // The cooldown is set before firing, so it runs even if no target is left for a
            // volley.
            timer = s.missileInterval * freqRatio;  // cooldown starts with the volley
            // Targets that died during the lock are dropped. If none remain, a fresh pick is made
            // right away, without a new lock delay.
            picked.RemoveAll(h => !h || !h.healthComponent || !h.healthComponent.alive);
            if (picked.Count == 0)
                PickMissileTargets(s, model);
            if (picked.Count > 0)
                FireVolley(s, model, prefab);
            for (int i = 0; i < 2; i++)
            {
                // After the volley, each slot tracks its target or goes idle when nothing was
                // picked.
                HurtBox hb = picked.Count > 0 ? picked[Mathf.Min(i, picked.Count - 1)] : null;
                net.ServerSetShoulder(i, hb ? hb.healthComponent.gameObject : null, hb ? SalvagerEvolutionNetworker.ShoulderTracking : SalvagerEvolutionNetworker.ShoulderIdle);
            }
        }

        /// <summary>
        /// Keeps candidates inside the forward cone, up to missileCount of them. Each kept target
        /// needs a clear line from at least one pod's rest muzzle, not the muzzle of an aimed pose.
        /// </summary>
        void PickMissileTargets(AbilitySettings s, Transform model)
        {
            picked.Clear();
            Gather(s.missileRange);
            Vector3 fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            // At least one pod needs a clear line from its muzzle to the target.
            ShoulderMount lMount = ShoulderMountData.For((int)ShoulderWeapon.MissilePods, 0);
            ShoulderMount rMount = ShoulderMountData.For((int)ShoulderWeapon.MissilePods, 1);
            foreach (HurtBox hb in candidates)
            {
                Vector3 rel = hb.transform.position - body.corePosition;
                if (!ShoulderRules.InMissileCone(new V3(rel.x, rel.y, rel.z), new V3(fwd.x, fwd.y, fwd.z), new V3(0f, 1f, 0f),
                    s.missileConeHalfAngle, 60f))
                    continue;
                bool lMag = lMount != null && ClearLine(ToWorld(model, lMount.MuzzleAt), hb.transform.position);
                bool rMag = rMount != null && ClearLine(ToWorld(model, rMount.MuzzleAt), hb.transform.position);
                if (!lMag && !rMag)
                    continue;
                picked.Add(hb);
                if (picked.Count >= s.missileCount)
                    break;
            }
        }

        void FireVolley(AbilitySettings s, Transform model, GameObject prefab)
        {
            // Writes the configured proc coefficient onto the prefab's controller before any
            // missile of the volley is spawned.
            ProjectileController pc = prefab.GetComponent<ProjectileController>();
            if (pc)
                pc.procCoefficient = s.missileProc;  // hit proc knob from config.
            Vector3 fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            // missileCount missiles are spread over the targets in turn. For example, 4 missiles
            // on 3 targets go to targets 0, 1, 2 and 0.
            for (int n = 0; n < s.missileCount; n++)
            {
                HurtBox hb = picked[n % picked.Count];
                // In volley 0 the sides run 0, 1, 0, 1, and in volley 1 they run 1, 0, 1, 0.
                int side = (volley + n) % 2;  // pods alternate, starting side shifts each volley
                ShoulderMount mount = ShoulderMountData.For((int)ShoulderWeapon.MissilePods, side, false);
                Vector3 muzzle = mount != null ? ToWorld(model, mount.MuzzleAt)
                    : body.corePosition + Vector3.up;
                Vector3 toTarget = (hb.transform.position - muzzle).normalized;
                // The launch mostly points up and forward, leans toward the target and is jittered
                // by up to 0.2 before normalising. The target is also passed in the projectile
                // info.
                Vector3 dir = (fwd * 0.6f + Vector3.up * 0.9f + toTarget * 0.5f
                    + Random.insideUnitSphere * 0.2f).normalized;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = prefab,
                    position = muzzle + dir * 0.15f,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    owner = gameObject,
                    damage = body.damage * s.missileDamage,
                    crit = body.RollCrit(),
                    force = 200f,
                    target = hb.transform.gameObject,
                    damageTypeOverride = SalvagerAbilities.Typed(DamageSource.NoneSpecified, DamageType.Generic)
                });
                // Sends one pulse to the launching pod for each missile.
                net.ServerPulseShoulder(side);
            }
            volley++;
            Util.PlaySound("Play_item_proc_missile_fire", gameObject);
            if (!loggedMissileProc)
            {
                loggedMissileProc = true;
                Log.Info(string.Format("[Salvager] missile pods: first volley at {0} target(s) (nearest {1:0} m), ",
                    picked.Count, Vector3.Distance(body.corePosition, picked[0].transform.position))
                    + string.Format("projectile '{0}' proc {1:0.##} (configured {2:0.##}), cone +/-{3:0} deg, range {4:0} m",
                        prefab.name, pc ? pc.procCoefficient : -1f, s.missileProc,
                        s.missileConeHalfAngle, s.missileRange));
            }
        }

        /// <summary>
        /// When the timer expires, each candidate, up to teslaTargets of them, gets one bolt from a
        /// coil that can reach it with a clear shot. Each coil's first target is what drives its
        /// lights.
        /// </summary>
        void TickTesla(AbilitySettings s, float freqRatio, float dt)
        {
            timer -= dt;
            if (timer > 0f)
                return;
            Transform model = ModelFrame();
            Gather(s.teslaRange);
            ShoulderMount[] coils =
            {
                ShoulderMountData.For((int)ShoulderWeapon.Tesla, 0),
                ShoulderMountData.For((int)ShoulderWeapon.Tesla, 1)
            };
            // Every bolt carries a proc chain mask that already contains ChainLightning.
            ProcChainMask mask = new ProcChainMask();
            mask.AddProc(ProcType.ChainLightning);
            int hits = 0;
            HurtBox[] chosen = new HurtBox[2];
            foreach (HurtBox hb in candidates)
            {
                if (hits >= s.teslaTargets)
                    break;
                Vector3 ap = hb.transform.position;
                // Nearest reachable, clear-shot coil, lean included.
                int used = -1;
                // Pass 0 tries only the coil nearer the target, and pass 1 tries whichever coil is
                // left. The loop stops as soon as one coil fires.
                for (int pass = 0; pass < 2 && used < 0; pass++)
                {
                for (int i = 0; i < 2; i++)
                {
                    ShoulderMount c = coils[i];
                    if (c == null)
                        continue;
                    // If the other coil is missing, a coil is compared with itself and counts as
                    // nearer. On a tie both count as nearer, so coil 0 is tried first.
                    bool nearer = (ToWorld(model, c.MuzzleAt) - ap).sqrMagnitude
                        <= (ToWorld(model, coils[1 - i] != null ? coils[1 - i].MuzzleAt : c.MuzzleAt) - ap).sqrMagnitude;
                    if (pass == 0 && !nearer)
                        continue;
                    float yaw, pitch;
                    ShoulderRules.AimAngles(c, ToModel(model, ap), out yaw, out pitch);
                    if (!ShoulderRules.CanReach(c, yaw, pitch))
                        continue;
                    // The bolt leaves from the muzzle posed at the lean angle rather than the raw
                    // pitch, and the clear-line test uses that same tip.
                    float lean = ShoulderRules.TeslaLean(pitch, ShoulderRules.MaxLean(c, yaw));
                    Vector3 tip = ToWorld(model, ShoulderRules.Muzzle(c, yaw, lean));
                    if (!ClearLine(tip, ap))
                        continue;
                    used = i;
                    // Only a coil's first target is recorded for the lights. Later bolts from the
                    // same coil do not change it.
                    if (!chosen[i])
                        chosen[i] = hb;
                    // bouncesRemaining is 0, so each orb hits only its own target.
                    LightningOrb orb = new LightningOrb
                    {  // a single bolt; damageValue = percent of the body's damage
                        origin = tip,
                        damageValue = body.damage * s.teslaDamage,
                        isCrit = body.RollCrit(),
                        bouncesRemaining = 0,
                        teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                        attacker = gameObject,
                        inflictor = gameObject,
                        procCoefficient = s.teslaProc,
                        procChainMask = mask,
                        lightningType = LightningOrb.LightningType.MageLightning,
                        damageColorIndex = DamageColorIndex.Default,
                        damageType = SalvagerAbilities.Typed(DamageSource.NoneSpecified, DamageType.Generic),
                        range = s.teslaRange,
                        target = hb
                    };
                    OrbManager.instance.AddOrb(orb);
                    break;
                }
                }
                // Counts candidates that received a bolt. Ones no coil could reach do not use up
                // teslaTargets.
                if (used >= 0)
                    hits++;
            }
            // Coil-lock lights: 0 off, 2 full marking (same message as the missile pods).
            for (int i = 0; i < 2; i++)
            {
                // Coils that fired show firing on their first target, and the others go idle.
                net.ServerSetShoulder(i, chosen[i] ? chosen[i].healthComponent.gameObject : null,
                    chosen[i] ? SalvagerEvolutionNetworker.ShoulderFiring : SalvagerEvolutionNetworker.ShoulderIdle);
                if (chosen[i])
                    net.ServerPulseShoulder(i);  // one discharge flash per coil that fired
            }
            // No bolt fired this time. The coils look again in 0.25 s instead of waiting the full
            // interval.
            if (hits == 0)
            {
                timer = 0.25f;  // nothing in reach: look again shortly.
                return;
            }
            // After a discharge, the full tesla interval, scaled by the ratio, must pass before
            // the next search.
            timer = s.teslaInterval * freqRatio;
            Util.PlaySound("Play_item_proc_chain_lightning", gameObject);
            if (!loggedTesla)
            {
                loggedTesla = true;
                Log.Info(string.Format("[Salvager] tesla coils: first discharge, {0} target(s) within {1:0} m (L {2}, R {3}), ",
                    hits, s.teslaRange, chosen[0] ? chosen[0].healthComponent.name : "-",
                    chosen[1] ? chosen[1].healthComponent.name : "-")
                    + string.Format("{0:0}% each, proc {1:0.##}", s.teslaDamage * 100f, s.teslaProc));
            }
        }
    }
}
