using EntityStates;
using RoR2;
using RoR2.Networking;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Harpoon
{
    // Throws the harpoon line. The authority sweeps the head forward each step with a bullet:
    // a live, valid enemy latches, terrain grapples, and anything else reels the line back in.
    // Other clients only draw the line, stopping it where it meets a wall.
    public class ReclamationHarpoonFire : BaseSkillState
    {
        public const string MuzzleName = "MuzzleLeft";

        Vector3 origin;
        Vector3 direction;

        float travelled;
        bool retracting;
        float retractDistance;
        bool resolved;
        // Where the cable's free end is drawn.
        Vector3 headPosition;

        Transform muzzle;
        HarpoonCable cable;
        bool crit;
        bool loggedSkip;
        float doneAt = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            ChildLocator loc = GetModelChildLocator();
            muzzle = loc ? loc.FindChild(MuzzleName) : null;
            cable = new HarpoonCable();
            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound(EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString, gameObject);
            if (EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab, gameObject,
                    MuzzleName, false);

            // The authority takes the aim ray and rolls the crit; other clients read the ray
            // back out of the serialized state.
            if (isAuthority)
            {
                Ray aim = GetAimRay();
                StartAimMode(aim, 2f, false);
                origin = aim.origin;
                direction = aim.direction;
                crit = RollCrit();
                AddRecoil(-1.5f, -2.5f, -0.6f, 0.6f);
            }

            // The drawn head starts at the muzzle.
            headPosition = MuzzlePosition;
        }

        // The muzzle socket, falling back to the body's core and then to the transform.
        Vector3 MuzzlePosition =>
            muzzle ? muzzle.position : (characterBody ? characterBody.corePosition : transform.position);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            HarpoonSettings hs = SalvagerConfig.Harpoon;
            AbilitySettings ab = SalvagerConfig.Abilities;
            float dt = Time.fixedDeltaTime;

            if (!retracting)
            {
                // Distance to advance this tick, capped by the remaining range. spent reports that
                // the range is used up.
                float step = AbilityRules.HarpoonStep(travelled, ab.harpoonSpeed, dt, hs.rangeMeters, out bool spent);
                Vector3 from = origin + direction * travelled;
                // resolved keeps a latch or grapple from firing twice.
                if (isAuthority && !resolved)
                {
                    // Each tick sweeps only the segment between the old and new head positions.
                    HarpoonOutcome outcome = Sweep(from, step, hs, ab, out CharacterBody hitBody, out Vector3 hitPoint);
                    if (outcome == HarpoonOutcome.Enemy || outcome == HarpoonOutcome.Terrain)
                    {
                        resolved = true;
                        Attach(outcome, hitBody, hitPoint, hs);
                        // The state is being replaced, so travelled is not advanced.
                        return;
                    }
                    if (outcome == HarpoonOutcome.InvalidTarget)
                    {
                        // The head moves only up to the invalid hit, so the line reels in from
                        // there.
                        travelled += Vector3.Distance(from, hitPoint);
                        BeginRetract();
                    }
                }
                else if (!isAuthority && Physics.Raycast(from, direction, out RaycastHit wall, step + 0.01f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Other clients stop the line at the wall and reel it in once the
                    // authority has had time to decide.
                    travelled += wall.distance;
                    // Waits the flight time plus 0.15 s. For example, 20 m at 100 m/s waits 0.35 s
                    // before reeling in.
                    if (fixedAge > 0.15f + travelled / ab.harpoonSpeed) BeginRetract();
                    return;
                }
                // An invalid target may have just started the retract; in that case the head stays
                // where it was hit.
                if (!retracting)
                {
                    travelled += step;
                    if (spent) BeginRetract();
                }
            }
            else
            {
                // Shrinks at the retract speed and never goes below zero.
                retractDistance = Mathf.Max(0f, retractDistance - ab.harpoonRetractSpeed * dt);
                // Once the line is nearly reeled in, play the wind-down and leave after a short
                // delay.
                if (retractDistance <= 0.4f && doneAt < 0f)
                {
                    // For example, a 1 s retry delay ends the state 0.35 s after the line is
                    // nearly in.
                    doneAt = fixedAge + hs.missRetryDelaySeconds * 0.35f;
                    Util.PlaySound("Play_item_goldgat_winddown", gameObject);
                }
            }

            // Only the authority ends the state.
            if (isAuthority && doneAt >= 0f && fixedAge >= doneAt) outer.SetNextStateToMain();
            // Safety timeout.
            if (isAuthority && fixedAge > 6f) outer.SetNextStateToMain();

        }

        // Starts reeling the line back in from wherever the head got to.
        void BeginRetract()
        {
            // Calling this again has no effect, so the retract distance is measured only once.
            if (retracting) return;
            retracting = true;
            // The length to reel in, from the muzzle to the head's point on the aim line.
            retractDistance = Vector3.Distance(MuzzlePosition, origin + direction * travelled);
            if (isAuthority && SalvagerPlugin.VerboseLogging.Value)
                Log.Debug($"[Salvager] harpoon missed at {travelled:0.0} m: reeling in, no cooldown");
        }

        // One bullet down this step of the path; tells an enemy from a wall, and waves off
        // everything else.
        HarpoonOutcome Sweep(Vector3 from, float step, HarpoonSettings hs, AbilitySettings ab, out CharacterBody hitBody, out Vector3 hitPoint)
        {
            // With no hit at all, the sweep reports Miss and the line keeps flying.
            HarpoonOutcome outcome = HarpoonOutcome.Miss;
            CharacterBody body = null;
            Vector3 point = from + direction * step;
            // A zero step fires no bullet.
            if (step <= 0f) { hitBody = null; hitPoint = point; return outcome; }

            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            bool decided = false;
            BulletAttack attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = from,
                aimVector = direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = hs.damageCoefficient * damageStat,
                procCoefficient = hs.procCoefficient,
                damageType = DamageTypeCombo.GenericSecondary,
                isCrit = crit,
                force = 600f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = step,
                radius = ab.harpoonRadius,
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore,
                hitEffectPrefab = SalvagerAssets.harpoonImpact,
                hitCallback = delegate(BulletAttack ba, ref BulletAttack.BulletHit hit)
                {
                    // Only the first counted hit decides the outcome. Returning false stops the
                    // bullet.
                    if (decided) return false;
                    decided = true;
                    point = hit.point;
                    HurtBox hurtBox = hit.hitHurtBox;
                    if (hurtBox && hurtBox.healthComponent)
                    {
                        HealthComponent h = hurtBox.healthComponent;
                        bool enemy = FriendlyFireManager.ShouldDirectHitProceed(h, myTeam)
                            && h.body && h.body.teamComponent && h.body.teamComponent.teamIndex != myTeam;
                        if (enemy && h.alive && !HarpoonTargeting.IsValidTarget(h.body))
                        {
                            // Not a valid target: the line passes through it.
                            decided = false;
                            if (!loggedSkip && SalvagerPlugin.VerboseLogging.Value)
                            {
                                loggedSkip = true;
                                Log.Debug($"[Salvager] harpoon passed through {h.body.name} (not a valid target)");
                            }
                            return true;
                        }
                        if (enemy && h.alive)
                        {
                            // A live enemy: latch onto it.
                            outcome = HarpoonOutcome.Enemy;
                            body = h.body;
                            // The default callback deals the harpoon's damage on a latch.
                            BulletAttack.defaultHitCallback(ba, ref hit);
                            return false;
                        }
                        // A friendly, or an enemy already dead at the moment of the shot.
                        outcome = HarpoonOutcome.InvalidTarget;
                        return false;
                    }
                    // A solid collider on the world layer counts as terrain; triggers never do.
                    if (hit.collider && !hit.collider.isTrigger && (LayerIndex.world.mask.value & (1 << hit.collider.gameObject.layer)) != 0)
                    {
                        outcome = HarpoonOutcome.Terrain;
                        BulletAttack.defaultHitCallback(ba, ref hit);
                        return false;
                    }
                    // Any other collider without health reels the line in.
                    outcome = HarpoonOutcome.InvalidTarget;
                    return false;
                }
            };
            attack.Fire();

            hitBody = body;
            hitPoint = point;
            return outcome;
        }

        // Spends the charge on landing, then latches onto the enemy or grapples to the point.
        void Attach(HarpoonOutcome outcome, CharacterBody hitBody, Vector3 hitPoint, HarpoonSettings hs)
        {
            // Stock is spent only when the harpoon lands, so a miss costs no charge.
            if (activatorSkillSlot)
                activatorSkillSlot.DeductStock(1);
            Log.Debug($"[Salvager] harpoon {outcome}{(hitBody ? " " + hitBody.name : "")} at {Vector3.Distance(origin, hitPoint):0.0} m: cooldown started ({hs.cooldownSeconds:0.#} s)");
            if (outcome == HarpoonOutcome.Enemy && hitBody)
                outer.SetNextState(new ReclamationHarpoonLatch(hitBody.gameObject));
            else
                outer.SetNextState(new ReclamationHarpoonGrapple(hitPoint));
        }

        // Draws the cable from the muzzle to the head.
        public override void Update()
        {
            base.Update();
            if (cable == null || !characterBody) return;
            Vector3 muzzle = MuzzlePosition;
            Vector3 far = origin + direction * travelled;
            if (!retracting)
            {
                // Early in the flight the head eases from the muzzle's line onto the aim line.
                float fraction = Mathf.Clamp01(travelled / 8f);
                headPosition = Vector3.Lerp(muzzle + direction * travelled, far, fraction);
            }
            else
            {
                Vector3 toMuzzle = headPosition - muzzle;
                // When the head is on the muzzle, the aim direction stands in to avoid normalizing
                // a zero vector.
                headPosition = muzzle + (toMuzzle.sqrMagnitude > 1e-4f ? toMuzzle.normalized : direction) * retractDistance;
            }
            cable.Update(muzzle, headPosition, characterBody.HasBuff(SalvagerBuffs.overdriveBuff));
        }

        public override void OnExit()
        {
            // The cable is created on entry and removed on every exit.
            if (cable != null) cable.Destroy();
            base.OnExit();
        }

        // Sends the aim ray so other clients draw the same line.
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Other clients read these in the same order to rebuild the aim ray.
            writer.Write(origin);
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            origin = reader.ReadVector3();
            direction = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
