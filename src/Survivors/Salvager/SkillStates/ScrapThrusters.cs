/*
 * Runs a timed jet flight. OnEnter reads the burn limits, rolls crit, zeroes air control and lifts
 * off. Each authority tick reads aim pitch and move input, gets fly speed, climb target and a
 * velocity step from AbilityRules, and writes the result to the motor. Flight ends at the burn
 * cap, or once the minimum burn has passed and the utility is released. Jet flames refresh on
 * every instance, ram damage runs on the server, and OnExit restores air control and caps exit
 * speed.
 */
using System.Collections.Generic;
using EntityStates;
using EntityStates.Commando;
using RoR2;
using RoR2.Projectile;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates
{
    /// <summary>Jumpjet boost: forward travel at scaled run speed, climbing or sinking
    /// with aim pitch. Burns at least a minimum time, then until the utility is released
    /// or the burn cap runs out, ramming enemies along the way.</summary>
    public class ScrapThrusters : GenericCharacterMain
    {
        /// <summary>
        /// Respawns the jet flames every 0.12 s while burning.
        /// </summary>
        private const float JetFxInterval = 0.12f;

        private bool crit;
        /// <summary>
        /// Burn cap in seconds, compared against fixedAge.
        /// </summary>
        private float burn;
        /// <summary>
        /// Never above burn: a 0.5 s minimum with a 0.3 s cap becomes 0.3 s.
        /// </summary>
        private float minBurn;
        /// <summary>
        /// Starts at 0, so the first FixedUpdate spawns jets again right after OnEnter's set.
        /// </summary>
        private float fxTimer;
        private float previousAirControl;
        /// <summary>
        /// peakHeight and startHeight feed only the exit log.
        /// </summary>
        private float peakHeight;
        private float startHeight;
        /// <summary>
        /// One set for the whole burn, passed to every Ram call.
        /// </summary>
        private readonly HashSet<HealthComponent> rammed = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            var s = SalvagerConfig.Abilities;
            burn = s.thrusterBurnSeconds;
            minBurn = Mathf.Min(s.thrusterMinBurnSeconds, burn);
            // Rolled once on every instance; Ram reads it on the server.
            crit = characterBody && characterBody.RollCrit();

            Util.PlaySound(DodgeState.dodgeSoundString, gameObject);
            startHeight = peakHeight = transform.position.y;

            if (characterMotor)
            {
                previousAirControl = characterMotor.airControl;
                characterMotor.airControl = 0f;   // the flare gives the arc; stick can't spoil it
            }

            // Keep existing forward momentum and lift off with at least a small upward push.
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                // Vertical speed becomes at least 6 m/s. Standing still or falling at 10 m/s gives
                // 6, while rising at 12 m/s keeps 12.
                characterMotor.velocity = new Vector3(
                    characterMotor.velocity.x,
                    Mathf.Max(characterMotor.velocity.y, 6f),
                    characterMotor.velocity.z);
            }

            Jets();
        }

        // holding jump must not stack a second hop on top
        public override void ProcessJump() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            float dt = Time.fixedDeltaTime;

            fxTimer -= dt;
            // Resets to the full interval instead of carrying leftover time.
            if (fxTimer <= 0f) { fxTimer = JetFxInterval; Jets(); }

            peakHeight = Mathf.Max(peakHeight, transform.position.y);

            if (isAuthority && characterMotor)
            {
                var s = SalvagerConfig.Abilities;
                Vector3 aim = inputBank ? inputBank.aimDirection : transform.forward;
                // Turns aim into pitch degrees; aim.y of 0.5 gives 30°. The clamp keeps rounding
                // past ±1 away from Asin.
                float pitchDeg = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
                Vector3 wish = inputBank ? inputBank.moveVector : Vector3.zero;

                // Falls back to the static base speed when there is no body.
                float baseSpd = characterBody ? characterBody.baseMoveSpeed : SalvagerStaticValues.baseMoveSpeed;
                float flySpeed = AbilityRules.JetFlySpeed(moveSpeedStat, baseSpd, s, SalvagerStaticValues.thrustersMaxMoveSpeedScale);
                float climbTarget = AbilityRules.JetClimbTarget(pitchDeg, s);

                Vector3 v = characterMotor.velocity;
                float nx = v.x, ny = v.y, nz = v.z;
                // JetStep updates the three velocity parts in place. -Physics.gravity.y * dt is
                // the speed gravity adds in one tick, positive when gravity points down.
                AbilityRules.JetStep(
                    ref nx, ref ny, ref nz,
                    wish.x, wish.z,
                    flySpeed, climbTarget,
                    -Physics.gravity.y * dt, dt, s);

                // grounded with real lift: force the motor off the ground
                if (characterMotor.isGrounded && ny > 0.5f)
                    characterMotor.Motor.ForceUnground(0.1f);

                characterMotor.velocity = new Vector3(nx, ny, nz);

                // fly until the minimum burn is up, then hold through the burn until release (or the cap)
                bool utilityHeld = inputBank && inputBank.skill3.down;
                // With a 0.4 s minimum and a 2 s cap, releasing at 0.2 s still flies until 0.4 s,
                // and holding ends at 2 s.
                if (fixedAge >= burn || (fixedAge >= minBurn && !utilityHeld))
                    outer.SetNextStateToMain();
            }

            // Runs on the server every tick, whether or not this instance has authority.
            if (NetworkServer.active) Ram();
        }

        private void Jets()
        {
            GameObject fx = DodgeState.jetEffect;
            ChildLocator locator = GetModelChildLocator();
            if (!fx || !locator) return;

            // Checked once per call, then used for both sides.
            bool pooled = EffectManager.ShouldUsePooledEffect(fx);
            foreach (string jetName in new[] { "LeftJet", "RightJet" })
            {
                Transform jet = locator.FindChild(jetName);
                if (!jet) continue;
                if (pooled)
                    EffectManager.GetAndActivatePooledEffect(fx, jet, true);
                else
                    UnityEngine.Object.Instantiate(fx, jet);
            }
        }

        private void Ram()
        {
            var s = SalvagerConfig.Abilities;
            // Ramming is off when the damage setting is zero or negative.
            if (s.thrusterRamDamage <= 0f || !characterBody) return;

            Vector3 origin = characterBody.corePosition;
            // Any positive stun setting picks the fixed one-second stun type.
            DamageType type = s.thrusterRamStunSeconds > 0f ? DamageType.Stun1s : DamageType.Generic;
            SalvagerAbilities.AreaDamage(
                characterBody, origin, s.thrusterRamRadius,
                damageStat * s.thrusterRamDamage, s.thrusterRamProc, crit,
                SalvagerAbilities.Typed(DamageSource.Utility, type),
                default, s.thrusterRamForce, null,
                hc =>
                {
                    if (SalvagerWeapons.RamImpact && hc.body)
                        EffectManager.SimpleEffect(SalvagerWeapons.RamImpact, hc.body.corePosition, Quaternion.identity, true);
                    if (SalvagerPlugin.VerboseLogging.Value)
                        Log.Debug($"[Salvager] thruster ram hit {hc.name}");
                },
                rammed);
        }

        public override void OnExit()
        {
            if (characterMotor)
                characterMotor.airControl = previousAirControl;

            // Bleed the launch off toward a stop instead of exiting at peak speed.
            if (isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                Vector3 horizontal = new Vector3(v.x, 0f, v.z);
                // For example, move speed 7 and thrusterExitSpeed 1.5 give 10.5 m/s. The floor of
                // 1 m/s applies when the product is smaller. Vertical speed is left as is.
                float cap = Mathf.Max(moveSpeedStat * SalvagerConfig.Abilities.thrusterExitSpeed, 1f);
                if (horizontal.magnitude > cap) horizontal = horizontal.normalized * cap;
                characterMotor.velocity = new Vector3(horizontal.x, v.y, horizontal.z);
                // The logged speed is from before the cap.
                Log.Debug($"[Salvager] thrusters: burned {fixedAge:0.00} s, climbed {peakHeight - startHeight:0.0} m, leaving at {v.magnitude:0.0} m/s");
            }
            base.OnExit();
        }

        /// <summary>
        /// Only a Death-priority state can cut the burn short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
