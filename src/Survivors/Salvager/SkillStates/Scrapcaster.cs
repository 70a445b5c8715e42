/*
 * Fires one primary volley on entry and ends after a duration worked out from configured shots per
 * second and attack speed. The Overdrive buff raises that rate and has
 * CombatRules.ScrapcasterVolley return the Overdrive values. The volley rule fills bullet count,
 * per-bullet damage and proc coefficient. Sound, flash, recoil and bloom happen on every instance,
 * while the bullet attack fires only on the authority.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using UnityEngine;
using SalvagerMod.Progression;

namespace SalvagerMod.Survivors.Salvager.SkillStates
{
    /// <summary>Hold-to-fire scrap volley: shotgun pellets or Overdrive twin stream.</summary>
    public class Scrapcaster : BaseSkillState
    {
        public const string MuzzleName = "MuzzleRight";

        /// <summary>
        /// Public statics, readable from other code: bullet force and base recoil.
        /// </summary>
        public static float force = 150f;
        public static float recoilAmplitude = 0.6f;

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();

            bool overdrive = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);
            // The 0.01 floor keeps a zero attack speed from dividing by zero below.
            float atk = Mathf.Max(attackSpeedStat, 0.01f);
            if (overdrive)
                atk *= 1f + Mathf.Max(0f, SalvagerConfig.OverdriveGenericPrimaryFireRateBonus.Value);
            // Example: 4 shots per second with atk 1.5 gives 1/4/1.5 ≈ 0.167 s. The 0.1 floor caps
            // the duration at 10 s per unit of atk.
            duration = 1f / Mathf.Max(0.1f, SalvagerConfig.ScrapShotsPerSecond.Value) / atk;

            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f, false);
            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");

            Fire(aimRay, overdrive);
        }

        private void Fire(Ray aimRay, bool overdrive)
        {
            CombatRules.ScrapcasterVolley(
                overdrive,
                SalvagerConfig.ScrapOverdriveTwinPorts.Value,
                SalvagerConfig.ScrapDamage.Value,
                SalvagerConfig.ScrapProc.Value,
                SalvagerConfig.ScrapOverdriveShots.Value,
                SalvagerConfig.ScrapOverdriveDamage.Value,
                SalvagerConfig.ScrapOverdriveProc.Value,
                out int bulletCount,
                out float damagePerBullet,
                out float procCoefficient);

            Util.PlaySound(FirePistol2.firePistolSoundString, gameObject);

            if (FirePistol2.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(FirePistol2.muzzleEffectPrefab, gameObject, MuzzleName, false);

            // A volley with more than one bullet kicks 1.4 times as hard.
            float amp = recoilAmplitude * (bulletCount > 1 ? 1.4f : 1f);
            AddRecoil(-0.4f * amp, -0.8f * amp, -0.3f * amp, 0.3f * amp);

            // Only the authority fires bullets; the effects above run on every instance.
            if (isAuthority)
            {
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    minSpread = 0f,
                    maxSpread = characterBody.spreadBloomAngle + (bulletCount > 1 ? 1.2f : 0f),
                    bulletCount = (uint)bulletCount,
                    damage = damagePerBullet * damageStat,
                    procCoefficient = procCoefficient,
                    damageType = DamageTypeCombo.GenericPrimary,
                    damageColorIndex = DamageColorIndex.Default,
                    isCrit = RollCrit(),
                    force = force,
                    falloffModel = BulletAttack.FalloffModel.None,
                    maxDistance = Mathf.Max(5f, SalvagerConfig.ScrapRange.Value),
                    radius = 0.2f,
                    smartCollision = true,
                    hitMask = LayerIndex.CommonMasks.bullet,
                    muzzleName = MuzzleName,
                    tracerEffectPrefab = SalvagerAssets.scrapcasterTracer,
                    hitEffectPrefab = SalvagerAssets.scrapcasterImpact,
                }.Fire();
            }

            characterBody.AddSpreadBloom(SalvagerStaticValues.scrapcasterSpreadBloom);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends on the authority once one shot interval has passed.
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
