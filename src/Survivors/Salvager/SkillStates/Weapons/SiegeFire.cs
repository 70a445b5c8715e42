/*
 * Fire rate comes from attack speed times the primary rate multiplier. Sound, flashes, recoil,
 * spread bloom and the weapon-effects notice run on every side. Only the authority spawns
 * projectiles, and the main shell and any bomblets share one crit roll. The state returns to main
 * once the interval has passed.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Weapons
{
    // Fires a single shell. Under the overdrive buff, extra bomblets fan out to alternating
    // sides, each pair a little wider than the last.
    public class SiegeFire : BaseSkillState
    {
        public const string MuzzleName = "MuzzleRight";

        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            SalvagerWeapons.LogEffectSourcesOnce();

            SiegeSettings siege = SalvagerConfig.Siege;
            // The rate multiplier scales attack speed before the interval is computed, so a higher
            // multiplier means faster fire.
            duration = WeaponRules.SiegeInterval(attackSpeedStat * SalvagerAbilities.PrimaryRateMultiplier(characterBody), siege);

            // Reads only the overdrive buff on the body; with no body there are no bomblets.
            bool breaching = characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff);

            // Heavy kick and a large spread bloom per shot.
            Ray aim = GetAimRay();
            StartAimMode(aim, 2.5f, false);
            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");
            string siegeSound = SalvagerWeapons.SiegeSound;
            if (!string.IsNullOrEmpty(siegeSound)) Util.PlaySound(siegeSound, gameObject);
            if (SalvagerWeapons.SiegeMuzzle) EffectManager.SimpleMuzzleFlash(SalvagerWeapons.SiegeMuzzle, gameObject, MuzzleName, false);
            if (SalvagerWeapons.SmokeRing) EffectManager.SimpleMuzzleFlash(SalvagerWeapons.SmokeRing, gameObject, MuzzleName, false);
            AddRecoil(-2.4f, -3.2f, -0.6f, 0.6f);
            // Adds to the crosshair spread on every shot.
            if (characterBody) characterBody.AddSpreadBloom(1.5f);

            // Let the weapon effects know a siege shot just went off.
            SalvagerWeaponFx fx = GetComponent<SalvagerWeaponFx>();
            if (fx) fx.NoteSiegeShot();

            // Only the authority fires the shells.
            if (isAuthority)
            {
                // One roll is shared, so the shell and all bomblets either all crit or none do.
                bool crit = RollCrit();
                FireShell(SalvagerWeapons.siegeShellPrefab, aim.origin, aim.direction, crit);

                if (breaching && SalvagerWeapons.breachBombletPrefab)
                {
                    // angle = side × spread × (1 + i/2) with integer division. With a spread of 10
                    // and a count of 4 the angles are +10, −10, +20, −20. An odd count leaves the
                    // last bomblet on the positive side.
                    for (int i = 0; i < siege.breachCount; i++)
                    {
                        float side = i % 2 == 0 ? 1f : -1f;
                        float angle = side * siege.breachSpreadDegrees * (1 + i / 2);
                        // The rotation is about world up, so the fan spreads horizontally around
                        // the aim.
                        Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * aim.direction;
                        FireShell(SalvagerWeapons.breachBombletPrefab, aim.origin, direction, crit);
                    }
                }
            }
        }

        void FireShell(GameObject prefab, Vector3 origin, Vector3 direction, bool crit)
        {
            // A missing prefab is skipped, so the other shells still fire.
            if (!prefab) return;

            // Each shell gets the full damage stat and no force, facing along its direction.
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
                damageTypeOverride = DamageTypeCombo.GenericPrimary
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, after the siege interval.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
