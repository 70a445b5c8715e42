using EntityStates;
using RoR2;
using RoR2.Projectile;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Weapons
{
    /// <summary>
    /// One heavy siege round: slower than the pistol, much harder hitting. Overdrive adds a fan of
    /// breach shells around the main shot.
    /// </summary>
    public class SiegeFire : BaseSkillState
    {
        public const string MuzzleName = "MuzzleRight";

        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            SalvagerWeapons.LogEffectSourcesOnce();
            SiegeSettings siege = SalvagerConfig.Siege;
            // The rate multiplier scales attack speed before the interval is worked out, so
            // overdrive or other rate effects shorten the time until the next shot.
            duration = WeaponRules.SiegeInterval(attackSpeedStat * SalvagerAbilities.PrimaryRateMultiplier(characterBody), siege);

            // Overdrive is read once, on entry: a buff gained or lost mid-shot does not change
            // this shot's shell count.
            bool overdrive = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);
            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2.5f, false);

            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");
            string sound = SalvagerWeapons.SiegeSound;
            if (!string.IsNullOrEmpty(sound)) Util.PlaySound(sound, gameObject);

            if (SalvagerWeapons.SiegeMuzzle) EffectManager.SimpleMuzzleFlash(SalvagerWeapons.SiegeMuzzle, gameObject, MuzzleName, false);
            if (SalvagerWeapons.SmokeRing) EffectManager.SimpleMuzzleFlash(SalvagerWeapons.SmokeRing, gameObject, MuzzleName, false);

            // A punchier kick than the pistol, with more spread bloom: deliberate shots.
            AddRecoil(-2.4f, -3.2f, -0.6f, 0.6f);
            if (characterBody) characterBody.AddSpreadBloom(1.5f);

            SalvagerWeaponFx fx = GetComponent<SalvagerWeaponFx>();
            if (fx) fx.NoteSiegeShot();

            // Only the authority spawns projectiles; other machines play the animation, sound and
            // flash only.
            if (isAuthority)
            {
                // One crit roll is shared by the main shell and every breach shell, so the whole
                // volley crits or none of it does.
                bool crit = RollCrit();
                FireShell(SalvagerWeapons.siegeShellPrefab, aimRay.origin, aimRay.direction, crit);
                if (overdrive && SalvagerWeapons.breachBombletPrefab)
                {
                    // A zero or negative breachCount fires no breach shells at all.
                    for (int i = 0; i < siege.breachCount; i++)
                    {
                        // Shells alternate sides and widen in pairs: with 10 degrees spread, i =
                        // 0..3 gives +10, -10, +20, -20 degrees about world up, so the fan stays
                        // level even when aiming up or down.
                        Vector3 spreadDirection = Quaternion.AngleAxis(
                            ((i % 2 == 0) ? 1f : -1f) * siege.breachSpreadDegrees * (1 + (i / 2)),
                            Vector3.up) * aimRay.direction;
                        FireShell(SalvagerWeapons.breachBombletPrefab, aimRay.origin, spreadDirection, crit);
                    }
                }
            }
        }

        void FireShell(GameObject prefab, Vector3 origin, Vector3 direction, bool crit)
        {
            // A missing prefab skips that shell without failing the rest of the volley.
            if (!prefab) return;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = damageStat,
                force = 0f,
                crit = crit,
                damageColorIndex = DamageColorIndex.Default,
                damageTypeOverride = DamageTypeCombo.GenericPrimary,
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other machines follow the networked state change.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
