/*
 * Turns a projectile's first impact on the server into damage plus an explosion effect, then
 * destroys the projectile. Awake caches the sibling ProjectileController and ProjectileDamage, and
 * OnProjectileImpact reads owner, team, damage and crit from them. A Breach Round does one sphere
 * splash. A Siege Shell first hits the enemy behind the struck collider, then splashes around the
 * impact while skipping that enemy. Both paths apply damage through Hit, and the static
 * hurtBoxBuffer is shared by every shell.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Scrapper secondary's projectile behaviour (Siege Shell / Breach Round). A Breach
    /// Round bursts at the impact with the breach radius and damage; a Siege Shell hits
    /// the struck enemy directly and splashes everything else around the impact.
    /// Numbers come from SiegeSettings.
    /// </summary>
    [RequireComponent(typeof(ProjectileController))]
    public class SiegeShell : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>Breach Round: same shell mechanics, heavy-species rules.</summary>
        public bool breach;

        /// <summary>
        /// ProjectileController is a required component, but ProjectileDamage is not; without
        /// ProjectileDamage the damage reads as 0 and every Splash returns early.
        /// </summary>
        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        /// <summary>
        /// Destroy only takes effect at the end of the frame, so this flag stops a second impact in
        /// the same frame from detonating again.
        /// </summary>
        private bool detonated;

        /// <summary>
        /// One list serves all shells; Splash clears it before and after each search, so no results
        /// from one call leak into the next.
        /// </summary>
        private static readonly List<HurtBox> hurtBoxBuffer = new List<HurtBox>();

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // Clients return here without setting detonated; only the server applies damage,
            // spawns the effect and destroys the shell.
            if (detonated || !NetworkServer.active) return;
            detonated = true;

            // The impact estimate, else the shell's own position.
            Vector3 point = impactInfo.estimatedPointOfImpact != Vector3.zero
                ? impactInfo.estimatedPointOfImpact
                : transform.position;

            var owner = controller ? controller.owner : null;
            // With no team filter the team is TeamIndex.None, and the friendly-fire filters below
            // then judge targets against that team.
            TeamIndex team = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None;
            float damage = projectileDamage ? projectileDamage.damage : 0f;
            bool crit = projectileDamage && projectileDamage.crit;
            var siege = SalvagerConfig.Siege;

            if (breach)
            {
                // The exclude argument is null, so every entity in the breach radius is hit once,
                // including the one the shell struck.
                Splash(point, siege.breachRadiusMeters, damage * siege.breachDamageCoefficient,
                    siege.breachProcCoefficient, crit, owner, team, null);
                Explode(SalvagerWeapons.BreachExplosion, point, siege.breachRadiusMeters);
            }
            else
            {
                Collider hitCollider = impactInfo.collider;
                HealthComponent direct = ResolveEnemy(hitCollider, team);
                if (direct)
                {
                    // The direct multiplier comes from WeaponRules, called with the direct flag
                    // true and 0f.
                    float damageGain = WeaponRules.SiegeDamageCoefficient(true, 0f, siege);
                    float proc = siege.directProcCoefficient;
                    DamageTypeCombo type = DamageTypeCombo.GenericPrimary;
                    // The direct hit carries the projectile's proc chain, while splash hits start
                    // from an empty mask.
                    ProcChainMask chain = controller ? controller.procChainMask : default(ProcChainMask);
                    HurtBox hurtBox = hitCollider ? hitCollider.GetComponent<HurtBox>() : null;
                    Hit(direct, point, damage * damageGain, proc, crit, owner,
                        type, chain, hurtBox, DamageColorIndex.Default);
                }

                // Passing the direct victim keeps it from being hit a second time by the splash;
                // after a terrain impact direct is null and the splash covers everyone.
                Splash(point, siege.splashRadiusMeters, damage * siege.splashDamageCoefficient,
                    siege.splashProcCoefficient, crit, owner, team, direct);
                Explode(SalvagerWeapons.SiegeExplosion, point, siege.splashRadiusMeters);

                if (SalvagerPlugin.VerboseLogging.Value)
                    Log.Debug(string.Format("[Salvager] siege shell: direct {0}, splash radius {1} m",
                        direct ? direct.name : "none (terrain)", siege.splashRadiusMeters));
            }

            Destroy(gameObject);
        }

        private static HealthComponent ResolveEnemy(Collider collider, TeamIndex team)
        {
            if (!collider) return null;
            var hb = collider.GetComponent<HurtBox>();
            // A collider with no hurt box, or a hurt box with a missing or dead health component,
            // counts as terrain.
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return null;
            if (!FriendlyFireManager.ShouldDirectHitProceed(hb.healthComponent, team)) return null;
            return hb.healthComponent;
        }

        private static void Splash(Vector3 position, float radius, float damage, float proc,
            bool crit, GameObject owner, TeamIndex team, HealthComponent exclude)
        {
            // Zero or negative damage skips the search entirely, for example when the shell has no
            // ProjectileDamage.
            if (damage <= 0f) return;
            hurtBoxBuffer.Clear();
            // The distinct-entities filter leaves one hurt box per entity, so a multi-part enemy
            // takes a single splash hit.
            new SphereSearch
            {
                origin = position,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            }.RefreshCandidates()
             .FilterCandidatesByFriendlyFireHitRule(team)
             .FilterCandidatesByDistinctHurtBoxEntities()
             .GetHurtBoxes(hurtBoxBuffer);

            var type = DamageTypeCombo.Generic;
            type.damageSource = DamageSource.NoneSpecified;
            foreach (var hb in hurtBoxBuffer)
            {
                var h = hb ? hb.healthComponent : null;
                if (!h || h == exclude || !h.alive) continue;
                // The owner is skipped even when the friendly-fire rule would let its own splash
                // reach it.
                if (owner && h.gameObject == owner) continue;
                Hit(h, hb.transform.position, damage, proc, crit, owner, type, default(ProcChainMask), hb, DamageColorIndex.Default);
            }
            hurtBoxBuffer.Clear();
        }

        private static void Hit(HealthComponent victim, Vector3 position, float damage, float proc,
            bool crit, GameObject owner, DamageTypeCombo type, ProcChainMask chain,
            HurtBox hurtBox, DamageColorIndex color)
        {
            // Knockback points from the hit position toward the victim's core at strength 600. It
            // falls back to straight up when the victim has no body or the two points are closer
            // than about 0.03 m (squared length 0.001).
            Vector3 away = victim.body ? victim.body.corePosition - position : Vector3.up;
            var info = new DamageInfo
            {
                damage = damage,
                attacker = owner,
                inflictor = owner,
                crit = crit,
                position = position,
                force = away.sqrMagnitude > 0.001f ? away.normalized * 600f : Vector3.up * 600f,
                procCoefficient = proc,
                procChainMask = chain,
                damageType = type,
                damageColorIndex = color,
                inflictedHurtbox = hurtBox
            };
            victim.TakeDamage(info);
            // Raising both global hit events after TakeDamage lets on-hit item effects trigger for
            // these manual hits.
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }

        private static void Explode(GameObject effect, Vector3 position, float radius)
        {
            if (!effect) return;
            // The effect's scale is set to the damage radius, and the transmit flag sends it to
            // clients as well.
            EffectManager.SpawnEffect(effect, new EffectData
            {
                origin = position,
                scale = radius
            }, true);
        }
    }
}
