/*
 * Runs a hold-to-fire chaingun whose spin lives on the body's SalvagerWeaponFx component, so it
 * carries between activations. OnEnter reads the spin, forces it full under Overdrive, and primes
 * the shot accumulator. Each tick steps spin up, gets a fire rate from it, and turns accumulated
 * time into whole shots fired as one multi-bullet attack. On the authority each tick also stops
 * sprinting, sets a walk-speed penalty, refreshes aim mode and exits on release. OnExit plays the
 * spin-down sound and removes the penalty.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.TreeBot;
using RoR2;
using UnityEngine;
using SalvagerMod.Progression;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Weapons
{
    /// <summary>Hold-to-fire chaingun. Spin threads through <see cref="SalvagerMod.Combat.SalvagerWeaponFx"/>.</summary>
    public class ShredderFire : BaseSkillState
    {
        public const string MuzzleName = "MuzzleRight";
        private const float Force = 80f;

        /// <summary>
        /// May be null. The spin fallback is 0 in OnEnter but 1 in FixedUpdate.
        /// </summary>
        private SalvagerMod.Combat.SalvagerWeaponFx fx;
        /// <summary>
        /// Passed by ref to WeaponRules.ConsumeShots with the rate, tick length and a per-tick cap;
        /// the returned count is how many bullets fire this tick.
        /// </summary>
        private float shotAccumulator;
        /// <summary>
        /// Handle from the motor plus the amount it applies, so SetMovePenalty can tell when to
        /// swap it.
        /// </summary>
        private CharacterMotor.WalkSpeedPenaltyModifier movePenalty;
        private float appliedPenalty;
        /// <summary>
        /// Aim mode is refreshed whenever this runs out.
        /// </summary>
        private float aimTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            fx = GetComponent<SalvagerMod.Combat.SalvagerWeaponFx>();
            SalvagerWeapons.LogEffectSourcesOnce();

            var s = SalvagerConfig.Shredder;
            bool overdrive = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);
            float spin = fx ? fx.shredderSpin : 0f;
            // The spin-up sound plays only from below half spin and never under Overdrive.
            if (spin < 0.5f && !overdrive)
            {
                Util.PlaySound(SalvagerWeapons.ShredderSpinUpSound, gameObject);
            }
            if (overdrive) spin = 1f;
            if (fx) fx.shredderSpin = spin;

            float rate = WeaponRules.ShredderShotsPerSecond(
                spin,
                attackSpeedStat * SalvagerMod.Combat.SalvagerAbilities.PrimaryRateMultiplier(characterBody),
                overdrive, s);
            // Time since the last shot; 999 s when there is no fx component.
            float sinceShot = fx ? Time.time - fx.lastShredderShotTime : 999f;
            // If at least one shot interval has passed, the first tick fires at once; otherwise
            // the accumulator starts empty. Example: rate 10 gives 0.1 s, so 0.15 s since the last
            // shot primes 1.
            shotAccumulator = sinceShot >= 1f / Mathf.Max(0.1f, rate) ? 1f : 0f;

            StartAimMode(GetAimRay(), 2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var s = SalvagerConfig.Shredder;
            bool overdrive = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);
            float dt = GetDeltaTime();

            float spin = fx ? fx.shredderSpin : 1f;
            // The true argument means firing; the result is written back so spin persists between
            // activations.
            spin = WeaponRules.ShredderSpinStep(spin, true, 0f, dt, overdrive, s);
            if (fx)
            {
                fx.shredderSpin = spin;
                fx.NoteShredderFiring();
            }

            float rate = WeaponRules.ShredderShotsPerSecond(
                spin,
                attackSpeedStat * SalvagerMod.Combat.SalvagerAbilities.PrimaryRateMultiplier(characterBody),
                overdrive, s);

            int bullets = WeaponRules.ConsumeShots(ref shotAccumulator, rate, dt, s.maxBulletsPerTick);
            // Fire runs on every instance for effects and sound; only the authority sends bullets.
            if (bullets > 0) Fire(bullets, spin, s);

            if (isAuthority)
            {
                // Sprinting is forced off every tick while firing.
                if (characterBody) characterBody.isSprinting = false;
                SetMovePenalty(WeaponRules.ShredderMovePenalty(spin, s));
                aimTimer -= dt;
                // Aim mode (2 s) is refreshed every 0.5 s, so the aim pose holds through a long
                // burst.
                if (aimTimer <= 0f)
                {
                    aimTimer = 0.5f;
                    StartAimMode(GetAimRay(), 2f, false);
                }
                // Releasing the key ends the state on the next authority tick.
                if (!IsKeyDownAuthority()) outer.SetNextStateToMain();
            }
        }

        private void Fire(int bullets, float spin, ShredderSettings s)
        {
            if (fx) fx.NoteShredderShot();
            var fireSfx = SalvagerWeapons.ShredderSound;
            if (!string.IsNullOrEmpty(fireSfx)) Util.PlaySound(fireSfx, gameObject);
            var muzzle = SalvagerWeapons.ShredderMuzzle;
            if (muzzle)
                EffectManager.SimpleMuzzleFlash(muzzle, gameObject, MuzzleName, false);
            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");
            AddRecoil(-0.15f, -0.3f, -0.12f, 0.12f);

            if (!isAuthority) return;
            Ray aimRay = GetAimRay();
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = WeaponRules.ShredderSpread(spin, s),
                bulletCount = (uint)Mathf.Max(1, bullets),
                damage = s.damageCoefficient * damageStat,
                procCoefficient = s.procCoefficient,
                damageType = DamageTypeCombo.GenericPrimary,
                damageColorIndex = DamageColorIndex.Default,
                isCrit = RollCrit(),
                force = Force,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = s.rangeMeters,
                radius = 0.15f,
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                muzzleName = MuzzleName,
                tracerEffectPrefab = SalvagerWeapons.ShredderTracer,
                hitEffectPrefab = SalvagerWeapons.ShredderHit,
            }.Fire();
        }

        private void SetMovePenalty(float penalty)
        {
            // Skips when there is no motor or the amount hasn't changed, so the penalty isn't
            // removed and re-added every tick.
            if (!characterMotor || Mathf.Approximately(penalty, appliedPenalty)) return;
            // The old penalty is removed before a new one is added. A zero penalty leaves none in
            // place.
            if (movePenalty != null) { characterMotor.RemoveWalkSpeedPenalty(movePenalty); movePenalty = null; }
            if (penalty > 0f) movePenalty = characterMotor.AddWalkSpeedPenalty(penalty);
            appliedPenalty = penalty;
        }

        public override void OnExit()
        {
            // The spin-down sound plays only when the spin ends above half.
            if (fx && fx.shredderSpin > 0.5f)
            {
                Util.PlaySound(SalvagerWeapons.ShredderSpinDownSound, gameObject);
            }
            // Removes the walk penalty this state added, so it never outlives the state.
            if (characterMotor && movePenalty != null) characterMotor.RemoveWalkSpeedPenalty(movePenalty);
            movePenalty = null;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
