/*
 * Runs a two-phase leap skill. On entry it saves the motor's air control and sets it to 0.4. It
 * sets a crouch delay only when the caster is grounded, and on the authority it rolls crit and
 * cuts horizontal speed. FixedUpdate does all movement on the authority: it waits out the crouch,
 * calls Launch once, then watches for a second utility press that turns the fall into a slam. It
 * also tracks the fastest fall seen. A landing after the minimum air time fires a blast whose
 * damage comes from that speed, and the state returns to main. OnExit puts the saved air control
 * back.
 */
using EntityStates;
using EntityStates.Commando;
using EntityStates.Croco;
using EntityStates.Loader;
using HGCSharpUtils;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates
{
    /// <summary>Crouch-then-spring leap from the ground, or an immediate launch in the air.
    /// Pressing the utility again while airborne drives straight down into a slam.
    /// Landing sets off a shockwave scaled by fall speed.</summary>
    public class PistonLeap : GenericCharacterMain
    {
        /// <summary>
        /// Measured from launch, not from entry. Grounded checks during this window are ignored, so
        /// the ground still under the feet in the first ticks after takeoff can't end the leap.
        /// </summary>
        private const float MinAirSeconds = 0.2f;
        /// <summary>
        /// Compared against fixedAge, which counts from state entry, so crouch time uses up part of
        /// this limit.
        /// </summary>
        private const float MaxSeconds = 6f; // failsafe: never stranded in the air

        /// <summary>
        /// Set only in OnEnter. Zero means the first authority FixedUpdate launches at once.
        /// </summary>
        private float crouchSeconds;      // >0 while waiting the crouch out
        private bool launched;
        private bool slamming;
        /// <summary>
        /// Rolled once on entry and reused by the landing blast.
        /// </summary>
        private bool crit;
        /// <summary>
        /// fixedAge at launch. The slam window and minimum air time both count from here, so the
        /// crouch doesn't shorten them.
        /// </summary>
        private float launchedAt;
        /// <summary>
        /// Fall speed counts as positive here. It starts at 0 and stays 0 while rising, so a hop
        /// that never falls fast lands with zero speed.
        /// </summary>
        private float peakDownSpeed;      // fastest real fall speed seen, for the landing hit
        /// <summary>
        /// Restored in OnExit.
        /// </summary>
        private float previousAirControl;

        public override void OnEnter()
        {
            base.OnEnter();
            var s = SalvagerConfig.Abilities;
            if (characterMotor)
            {
                previousAirControl = characterMotor.airControl;
                characterMotor.airControl = 0.4f;
            }

            // Crouch-jump only from the ground; a mid-air cast launches right away.
            crouchSeconds = characterMotor && characterMotor.isGrounded ? s.pistonCrouchSeconds : 0f;
            // Plays on every instance, while crit and speed changes below happen only on the
            // authority.
            Util.PlaySound(PreGroundSlam.enterSoundString, gameObject);
            if (isAuthority)
            {
                crit = RollCrit();
                if (characterMotor && crouchSeconds > 0f)
                {
                    // kill most of the run before the squat, so the jump starts from near a stop
                    Vector3 v = characterMotor.velocity;
                    // Only x and z are scaled. For example, a 10 m/s run drops to 3 m/s while
                    // vertical speed is kept.
                    characterMotor.velocity = new Vector3(v.x * 0.3f, v.y, v.z * 0.3f);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Non-authority instances only run the base update. Launch, slam and the landing blast
            // all come from the authority.
            if (!isAuthority || !characterMotor) return;

            if (!launched)
            {
                // wait out the crouch, then spring
                if (fixedAge >= crouchSeconds) Launch();
                return;
            }

            var s = SalvagerConfig.Abilities;
            float sinceLaunch = fixedAge - launchedAt;

            // Listen for the slam shortly after the launch.
            if (!slamming && sinceLaunch > 0.25f && inputBank && inputBank.skill3.justPressed)
            {
                slamming = true;
                Util.PlaySound(GroundSlam.enterSoundString, gameObject);
                Log.Debug("[Salvager] piston leap: slam");
            }

            if (slamming)
            {
                // drive down at slam speed, damping horizontal motion
                Vector3 v = characterMotor.velocity;
                // Vertical speed is overwritten every tick, so the slam falls at a constant
                // pistonSlamSpeed. Horizontal speed loses 15% per tick: 10 becomes 8.5, then 7.2.
                characterMotor.velocity = new Vector3(v.x * 0.85f, -s.pistonSlamSpeed, v.z * 0.85f);
            }
            // Sampled after the slam override, so a slam always records at least the slam speed.
            peakDownSpeed = Mathf.Max(peakDownSpeed, -characterMotor.velocity.y);

            // Uses the kinematic motor's stable-ground status, so steep slopes that aren't stable
            // ground don't end the leap.
            bool grounded = characterMotor.Motor.GroundingStatus.IsStableOnGround;
            if (sinceLaunch >= MinAirSeconds && grounded)
            {
                LandAuthority(s);
                outer.SetNextStateToMain();
            }
            else if (fixedAge > MaxSeconds)
            {
                // Leaves without any blast once 6 s of state age pass without a counted landing.
                outer.SetNextStateToMain();   // landing missed / a wall ate us
            }
        }

        void Launch()
        {
            var s = SalvagerConfig.Abilities;
            launched = true;
            launchedAt = fixedAge;

            Vector3 v = characterMotor.velocity;
            // Only the horizontal part of the move input steers the leap, so y is zeroed next.
            Vector3 leap = inputBank ? inputBank.moveVector : Vector3.zero;   // you steer the arc
            leap.y = 0f;
            // Full tilt gives 1 and half tilt gives 0.5. The stick scales forward speed linearly.
            float stick = Mathf.Clamp01(leap.magnitude);
            // Ratio of current to base move speed, clamped to 0.5–1.5. For example, 10.5/7 gives
            // 1.5 and 14/7 is clamped to 1.5. A zero base speed falls back to 1 instead of
            // dividing by zero.
            float speedScale = characterBody && characterBody.baseMoveSpeed > 0f
                ? Mathf.Clamp(moveSpeedStat / characterBody.baseMoveSpeed, 0.5f, 1.5f) : 1f;
            // Example: full stick, horizontal speed 20 and scale 1.2 give 24 m/s along the stick.
            // A stick under 0.01 leaps straight up.
            Vector3 forward = stick > 0.01f ? leap.normalized * (stick * s.pistonHorizontalSpeed * speedScale) : Vector3.zero;

            // Ungrounds before the velocity is set so the motor doesn't snap back to the floor on
            // the launch tick.
            characterMotor.Motor.ForceUnground(0.1f);
            // Keeps 30% of current horizontal speed plus the steer. Launch speed is added to any
            // upward speed, while a downward speed is dropped: falling at 8 m/s launches at
            // exactly pistonLaunchSpeed.
            characterMotor.velocity = new Vector3(v.x * 0.3f + forward.x, Mathf.Max(v.y, 0f) + s.pistonLaunchSpeed, v.z * 0.3f + forward.z);

            Util.PlaySound(DodgeState.dodgeSoundString, gameObject);
            if (SalvagerWeapons.RamImpact && characterBody)
                EffectManager.SpawnEffect(SalvagerWeapons.RamImpact, new EffectData
                {
                    origin = characterBody.footPosition,
                    scale = 2f,
                }, true);
            SpawnJets();

            Log.Debug($"[Salvager] piston leap: launch {s.pistonLaunchSpeed:0} m/s up, {forward.magnitude:0.0} m/s forward");
        }

        // Left and right jet flames, pooled where the effect allows it.
        void SpawnJets()
        {
            // Without the jet prefab or a model child locator nothing spawns. A missing child only
            // skips that side.
            GameObject fx = DodgeState.jetEffect;
            ChildLocator locator = GetModelChildLocator();
            if (!fx || !locator) return;
            foreach (string jetName in new[] { "LeftJet", "RightJet" })
            {
                Transform jet = locator.FindChild(jetName);
                if (!jet) continue;
                if (EffectManager.ShouldUsePooledEffect(fx))
                    EffectManager.GetAndActivatePooledEffect(fx, jet, true);
                else
                    UnityEngine.Object.Instantiate(fx, jet);
            }
        }

        /// <summary>
        /// A slam always uses pistonMaxDamage. A plain landing asks AbilityRules for a damage
        /// fraction based on the recorded fall speed. The fraction is multiplied by damageStat.
        /// </summary>
        void LandAuthority(AbilitySettings s)
        {
            if (!characterBody) return;
            // For a slam the speed is at least pistonSlamSpeed; this value feeds the damage rule
            // and the log.
            float speed = slamming ? Mathf.Max(peakDownSpeed, s.pistonSlamSpeed) : peakDownSpeed;
            float pct = slamming ? s.pistonMaxDamage : AbilityRules.PistonLandingDamage(speed, s);

            Vector3 pos = characterBody.footPosition;
            // The true argument sends the effect to other clients as well. The sound below is sent
            // the same way.
            if (GroundSlam.blastEffectPrefab)
                EffectManager.SpawnEffect(GroundSlam.blastEffectPrefab, new EffectData
                {
                    origin = pos,
                    scale = s.pistonRadius,
                }, true);
            if (BaseLeap.landingSound)
                EffectManager.SimpleSoundEffect(BaseLeap.landingSound.index, pos, true);

            // No falloff, so every target in radius takes full damage. Only a slam adds a
            // one-second stun. Without a team component the blast counts as Player team.
            var blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                baseDamage = damageStat * pct,
                baseForce = s.pistonForce,
                bonusForce = Vector3.up * 1200f,
                crit = crit,
                damageType = slamming ? SalvagerAbilities.Typed(DamageSource.Utility, DamageType.Stun1s) : DamageTypeCombo.GenericUtility,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = s.pistonProc,
                radius = s.pistonRadius,
                position = pos,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                impactEffect = GroundSlam.blastImpactEffectPrefab
                    ? EffectCatalog.FindEffectIndexFromPrefab(GroundSlam.blastImpactEffectPrefab) : EffectIndex.Invalid,
                teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Player,
            };
            var result = blast.Fire();
            Log.Debug($"[Salvager] piston leap landed at {speed:0} m/s{(slamming ? " (slam)" : "")}: {pct * 100f:0}% shockwave, {result.hitCount} hit");
        }

        public override void OnExit()
        {
            // Puts back the value saved in OnEnter.
            if (characterMotor) characterMotor.airControl = previousAirControl;
            base.OnExit();
        }

        /// <summary>
        /// Only a Death-priority state can interrupt the leap, so other skills can't cut it short
        /// mid-air.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
