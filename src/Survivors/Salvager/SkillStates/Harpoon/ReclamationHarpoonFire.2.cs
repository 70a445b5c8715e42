using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.GolemMonster;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Harpoon
{
    /// <summary>
    /// Fires the hook: a cable tip flies down the aim ray and latches onto an enemy or grapples to
    /// terrain. A miss reels in with no cooldown.
    /// </summary>
    public class ReclamationHarpoonFire : BaseSkillState
    {
        public const string MuzzleName = "MuzzleLeft";

        /// <summary>
        /// Stays below zero until the reel-in is nearly done; the authority then ends the state at
        /// this time.
        /// </summary>
        float doneAt = -1f;   // when the state ends once a miss has reeled in

        Vector3 origin;
        Vector3 direction;
        float travelled;        // metres flown along the aim ray
        bool retracting;
        float retractDistance;  // metres left to reel in once it misses
        bool resolved;          // a shared attach state has taken over
        Vector3 headPosition;   // where the cable tip is drawn (straight-line interpolation)
        Transform muzzle;
        HarpoonCable cable;
        /// <summary>
        /// Rolled once so every per-tick sweep of the same cast shares one crit result.
        /// </summary>
        bool crit;              // rolled once on the authority and used by the local sweep
        bool loggedSkip;        // skip-log shows once per cast

        public override void OnEnter()
        {
            base.OnEnter();

            ChildLocator locator = GetModelChildLocator();
            muzzle = locator ? locator.FindChild(MuzzleName) : null;

            cable = new HarpoonCable();   // drawn on every machine from the start

            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound(FirePistol2.firePistolSoundString, gameObject);
            if (FirePistol2.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(FirePistol2.muzzleEffectPrefab, gameObject, MuzzleName, false);

            if (isAuthority)
            {
                Ray aimRay = GetAimRay();
                StartAimMode(aimRay, 2f, false);

                origin = aimRay.origin;
                direction = aimRay.direction;
                crit = RollCrit();

                AddRecoil(-1.5f, -2.5f, -0.6f, 0.6f);
            }

            // The head starts at the muzzle so the first drawn frame does not jump to the aim
            // origin.
            headPosition = MuzzlePosition;
        }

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
                // The step is capped by the range, so reached is set on the tick the head arrives
                // at full range.
                float step = AbilityRules.HarpoonStep(travelled, ab.harpoonSpeed, dt, hs.rangeMeters, out bool reached);
                Vector3 from = origin + (direction * travelled);

                // The authority sweeps this tick's step for a hit; other machines only trace the
                // world to draw the head.
                if (isAuthority && !resolved)
                {
                    HarpoonOutcome outcome = Sweep(
                        from,
                        step,
                        hs,
                        ab,
                        out CharacterBody hitBody,
                        out Vector3 hitPoint
                    );

                    if (outcome == HarpoonOutcome.Enemy || outcome == HarpoonOutcome.Terrain)
                    {
                        // Set before the hand-off so that no later tick sweeps again after the
                        // state change.
                        resolved = true;
                        Attach(outcome, hitBody, hitPoint, hs);
                        return;
                    }

                    if (outcome == HarpoonOutcome.InvalidTarget)
                    {
                        // Something that is not a target blocked the head: advance to it and reel in.
                        travelled += Vector3.Distance(from, hitPoint);
                        BeginRetract();
                    }
                }
                else if (!isAuthority &&
                         Physics.Raycast(
                             from,
                             direction,
                             out RaycastHit solidHit,
                             step + 0.01f,
                             LayerIndex.world.mask,
                             QueryTriggerInteraction.Ignore))
                {
                    // Non-authority machines only trace the world to draw the head: they stop it
                    // at a wall, and start reeling only once the flight time plus 0.15 s has
                    // passed, which leaves the authority time to resolve the hit first.
                    travelled += solidHit.distance;
                    if (fixedAge > 0.15f + (travelled / ab.harpoonSpeed))
                        BeginRetract();
                    return;
                }

                // Still flying: advance, and reel in once the full range is reached.
                if (!retracting)
                {
                    travelled += step;
                    if (reached) BeginRetract();
                }
            }
            else
            {
                // retractDistance never drops below zero. The state ends once it is within 0.4 m,
                // after 35% of the retry delay.
                retractDistance = Mathf.Max(0f, retractDistance - (ab.harpoonRetractSpeed * dt));

                if (retractDistance <= 0.4f && doneAt < 0f)
                {
                    doneAt = fixedAge + (hs.missRetryDelaySeconds * 0.35f);
                    Util.PlaySound("Play_item_goldgat_winddown", gameObject);
                }
            }

            if (isAuthority && doneAt >= 0f && fixedAge >= doneAt)
                outer.SetNextStateToMain();

            // Six seconds caps the whole cast even if the head never resolves.
            if (isAuthority && fixedAge > 6f)
                outer.SetNextStateToMain();  // hard stop: nothing hangs forever
        }

        void BeginRetract()
        {
            // Guarded so that a second call cannot reset the reel-in distance partway through.
            if (retracting) return;
            retracting = true;
            retractDistance = Vector3.Distance(MuzzlePosition, origin + (direction * travelled));

            if (isAuthority && SalvagerPlugin.VerboseLogging.Value)
                Log.Debug($"[Salvager] harpoon missed at {travelled:0.0} m: reeling in, no cooldown");
        }

        // One sweep of the head along this tick's step. The first eligible enemy or world surface
        // decides the outcome; live enemies that are not valid targets are passed through.
        HarpoonOutcome Sweep(
            Vector3 from,
            float step,
            HarpoonSettings hs,
            AbilitySettings ab,
            out CharacterBody hitBody,
            out Vector3 hitPoint)
        {
            HarpoonOutcome outcome = HarpoonOutcome.Miss;
            CharacterBody body = null;
            // With no hit the point is the end of this step. A zero or negative step sweeps
            // nothing and reports a miss.
            Vector3 point = from + (direction * step);
            if (step <= 0f)
            {
                hitBody = null;
                hitPoint = point;
                return outcome;
            }

            bool decided = false;
            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;

            new BulletAttack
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
                hitCallback = delegate (BulletAttack ba, ref BulletAttack.BulletHit hit)
                {
                    // Only the first deciding hit counts; later hits on the same sweep are ignored
                    // and stop the bullet.
                    if (decided) return false;
                    decided = true;
                    point = hit.point;

                    HurtBox hurtBox = hit.hitHurtBox;
                    if (hurtBox && hurtBox.healthComponent)
                    {
                        HealthComponent health = hurtBox.healthComponent;

                        // Friendly-fire rules and team decide whether this is an enemy hit.
                        bool eligible = FriendlyFireManager.ShouldDirectHitProceed(health, myTeam)
                                        && health.body && health.body.teamComponent
                                        && health.body.teamComponent.teamIndex != myTeam;

                        // A live enemy that is not a valid grapple target must not eat the line: let it
                        // through and keep sweeping for something behind it.
                        if (eligible && health.alive && !HarpoonTargeting.IsValidTarget(health.body))
                        {
                            // decided is reset and true returned so the bullet keeps going past
                            // this body to what lies behind it.
                            decided = false;
                            if (!loggedSkip && SalvagerPlugin.VerboseLogging.Value)
                            {
                                loggedSkip = true;
                                Log.Debug($"[Salvager] harpoon passed through {health.body.name} (not a valid target)");
                            }
                            return true;
                        }

                        if (eligible && health.alive)
                        {
                            outcome = HarpoonOutcome.Enemy;
                            body = health.body;
                            // Only an enemy or terrain hit deals the default hit; invalid blockers
                            // take no damage.
                            BulletAttack.defaultHitCallback(ba, ref hit);
                            return false;
                        }

                        // Allies, the dead and the like block the head without attaching.
                        outcome = HarpoonOutcome.InvalidTarget;
                        return false;
                    }

                    if (hit.collider && !hit.collider.isTrigger &&
                        (LayerIndex.world.mask.value & (1 << hit.collider.gameObject.layer)) != 0)
                    {
                        outcome = HarpoonOutcome.Terrain;
                        BulletAttack.defaultHitCallback(ba, ref hit);
                        return false;
                    }

                    // Any other collider blocks the head without attaching.
                    outcome = HarpoonOutcome.InvalidTarget;
                    return false;
                },
            }.Fire();

            hitBody = body;
            hitPoint = point;
            return outcome;
        }

        // The single decision point. Hands off to the latch or grapple state.
        void Attach(HarpoonOutcome outcome, CharacterBody hitBody, Vector3 hitPoint, HarpoonSettings hs)
        {
            // The head reached something: its cooldown starts now. A miss never reaches this.
            if (activatorSkillSlot) activatorSkillSlot.DeductStock(1);

            Log.Debug($"[Salvager] harpoon {outcome}{(hitBody ? " " + hitBody.name : "")} at {Vector3.Distance(origin, hitPoint):0.0} m: " +
                      $"cooldown started ({hs.cooldownSeconds:0.#} s)");

            if (outcome == HarpoonOutcome.Enemy && hitBody)
                outer.SetNextState(new ReclamationHarpoonLatch(hitBody.gameObject));
            else
                outer.SetNextState(new ReclamationHarpoonGrapple(hitPoint));
        }

        public override void Update()
        {
            base.Update();

            if (cable == null || !characterBody) return;

            // Drawn on every machine: the head flies out along the aim ray, then reels back toward
            // the muzzle on a miss.
            Vector3 muzzlePos = MuzzlePosition;
            Vector3 farEnd = origin + (direction * travelled); // where the projectile is right now
            if (!retracting)
            {
                // Over the first 8 m the drawn head blends from the moving muzzle onto the true
                // ray point; past that it sits on the ray.
                float fly = Mathf.Clamp01(travelled / 8f);
                headPosition = Vector3.Lerp(muzzlePos + (direction * travelled), farEnd, fly);
            }
            else
            {
                Vector3 back = headPosition - muzzlePos;
                // When the head sits on the muzzle the offset has no direction, so the aim
                // direction is used to avoid a zero normal.
                headPosition = muzzlePos + (back.sqrMagnitude > 0.0001f ? back.normalized : direction) * retractDistance;
            }

            cable.Update(muzzlePos, headPosition, characterBody.HasBuff(SalvagerBuffs.overdriveBuff));
        }

        public override void OnExit()
        {
            if (cable != null) cable.Destroy();
            base.OnExit();
        }

        // Remote machines need the aim ray to draw the cable.
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(origin);
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            origin = reader.ReadVector3();
            direction = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
