/*
 * Fires one electric pistol shot per entry and ends after an interval from
 * WeaponRules.ArcInterval. That interval uses attack speed times the primary-rate multiplier. The
 * Overdrive buff switches the muzzle flash, the tracer and the direct damage coefficient.
 * SalvagerWeaponFx on the body, when present, is told about each shot. Effects, sound and recoil
 * play on every instance, while the bullet fires only on the authority.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using UnityEngine;
using SalvagerMod.Progression;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Weapons
{
    /// <summary>Hold-to-fire element pistol.</summary>
    public class ArcDischarge : BaseSkillState
    {
        public const string MuzzleName = "MuzzleRight";

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            SalvagerWeapons.LogEffectSourcesOnce();
            var s = SalvagerConfig.Arc;

            bool overdrive = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);
            // The primary-rate multiplier from SalvagerAbilities scales attack speed before the
            // interval rule sees it.
            duration = WeaponRules.ArcInterval(
                attackSpeedStat * SalvagerMod.Combat.SalvagerAbilities.PrimaryRateMultiplier(characterBody),
                s);

            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f, false);

            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");
            string arcSfx = SalvagerWeapons.ArcSound;
            // No sound plays when the configured arc sound is null or empty.
            if (!string.IsNullOrEmpty(arcSfx)) Util.PlaySound(arcSfx, gameObject);

            GameObject muzzle = overdrive ? SalvagerWeapons.ArcMuzzleLarge : SalvagerWeapons.ArcMuzzle;
            if (muzzle)
            {
                EffectManager.SimpleMuzzleFlash(muzzle, gameObject, MuzzleName, false);
            }

            AddRecoil(-0.35f, -0.6f, -0.15f, 0.15f);

            var weaponFx = GetComponent<SalvagerMod.Combat.SalvagerWeaponFx>();
            // Passes the Overdrive flag so the weapon effects component can react to this shot.
            if (weaponFx) weaponFx.NoteArcShot(overdrive);

            if (isAuthority)
            {
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    minSpread = 0f,
                    maxSpread = characterBody ? characterBody.spreadBloomAngle : 0f,
                    bulletCount = 1,
                    damage = WeaponRules.ArcDirectCoefficient(overdrive, s) * damageStat,
                    procCoefficient = s.procCoefficient,
                    damageType = DamageTypeCombo.GenericPrimary,
                    damageColorIndex = DamageColorIndex.Default,
                    isCrit = RollCrit(),
                    force = 200f,
                    falloffModel = BulletAttack.FalloffModel.None,
                    maxDistance = s.rangeMeters,
                    radius = 0.45f,
                    smartCollision = true,
                    hitMask = LayerIndex.CommonMasks.bullet,
                    muzzleName = MuzzleName,
                    tracerEffectPrefab = SalvagerWeapons.ArcBolt(overdrive),
                    hitEffectPrefab = SalvagerWeapons.ArcHit,
                }.Fire();
            }

            // Bloom is added after the shot, so it widens the next shot's spread.
            if (characterBody) characterBody.AddSpreadBloom(0.6f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends on the authority once the interval has passed.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
