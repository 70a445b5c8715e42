/*
 * Static combat helpers for the Salvager survivor: they read the evolution choice installed at
 * each tier from a networker component on the body, derive the primary fire-rate multiplier from
 * those choices, and deal damage on the server. AreaDamage collects enemy hurtboxes in a sphere
 * into a shared buffer, filters them, and passes each victim to Hit, which builds the DamageInfo
 * and raises the global hit events.
 */
using System;
using System.Collections.Generic;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    public static class SalvagerAbilities
    {
        /// <summary>
        /// Shared by every AreaDamage call and cleared before the search and again after the loop.
        /// </summary>
        private static readonly List<HurtBox> buffer = new List<HurtBox>();

        public static SalvagerEvolutionNetworker Net(CharacterBody body) =>
            body ? body.GetComponent<SalvagerEvolutionNetworker>() : null;

        /// <summary>
        /// Gives -1 when there is no networker or the tier has not been reached, so a reachedTier
        /// of 3 asked about tier 4 yields -1; otherwise it gives the choice index stored for that
        /// tier.
        /// </summary>
        public static int Installed(SalvagerEvolutionNetworker net, int tier) =>
            !net || net.reachedTier < tier ? -1 : net.GetChoice(tier);

        public static int Installed(CharacterBody body, int tier) => Installed(Net(body), tier);

        public static bool Overdrive(CharacterBody body) =>
            body && SalvagerBuffs.overdriveBuff &&
            body.HasBuff(SalvagerBuffs.overdriveBuff);

        public static float PrimaryRateMultiplier(CharacterBody body)
        {
            SalvagerEvolutionNetworker net = Net(body);
            if (!net) return 1f;
            SalvagerWeaponFx fx = body.GetComponent<SalvagerWeaponFx>();
            // Choice 0 at tier 2 and choice 0 at tier 4 each switch on a rate effect; firing time
            // counts as zero when the body has no weapon FX component.
            return AbilityRules.PrimaryRateMultiplier(Installed(net, 2) == 0, fx ? fx.ContinuousFiringSeconds : 0f,
                Overdrive(body), Installed(net, 4) == 0, SalvagerConfig.Abilities);
        }

        /// <summary>Deals area damage and returns how many distinct victims were hit. No NetworkServer, no hits.</summary>
        public static int AreaDamage(CharacterBody attacker, Vector3 position, float radius, float damage,
            float proc, bool crit, DamageTypeCombo type, ProcChainMask chain, float force,
            HealthComponent exclude = null, Action<HealthComponent> onHit = null,
            ICollection<HealthComponent> alreadyHit = null)
        {
            // Damage is applied only on the server, and zero or negative damage hits nobody.
            if (!NetworkServer.active || !attacker || damage <= 0f) return 0;
            // An attacker with no team component is treated as Player, which decides which teams
            // count as enemies.
            TeamIndex team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;
            buffer.Clear();
            new SphereSearch { origin = position, radius = radius, mask = LayerIndex.entityPrecise.mask, queryTriggerInteraction = QueryTriggerInteraction.UseGlobal }
                .RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team)).FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(buffer);
            int count = 0;
            foreach (HurtBox box in buffer)
            {
                HealthComponent hc = box ? box.healthComponent : null;
                // Skips dead targets, the explicitly excluded one, and the attacker itself.
                if (!hc || !hc.alive || hc == exclude || hc.gameObject == attacker.gameObject) continue;
                // A caller can pass the same set to several blasts so that each victim is hit only
                // once; the set also gains every new victim.
                if (alreadyHit != null)
                {
                    if (alreadyHit.Contains(hc)) continue;
                    alreadyHit.Add(hc);
                }
                Vector3 direction = hc.body ? hc.body.corePosition - position : Vector3.up;
                // Raises the push so its upward part is at least 0.3 of its length: (10, -2, 0)
                // has length about 10.2, so y becomes about 3.06.
                direction.y = Mathf.Max(direction.y, 0.3f * direction.magnitude);
                // A near-zero direction falls back to a straight upward push.
                Hit(attacker, hc, box, box.transform.position, damage, proc, crit, type, chain, direction.sqrMagnitude > 0.0001f ? direction.normalized * force : Vector3.up * force);
                onHit?.Invoke(hc); count++;
            }
            buffer.Clear();
            return count;
        }

        public static void Hit(CharacterBody attacker, HealthComponent victim, HurtBox hurtBox, Vector3 position, float damage, float proc, bool crit, DamageTypeCombo type, ProcChainMask chain, Vector3 force)
        {
            if (!NetworkServer.active || !victim || !victim.alive) return;
            DamageInfo info = new DamageInfo
            {
                damage = damage,
                attacker = attacker ? attacker.gameObject : null,
                inflictor = attacker ? attacker.gameObject : null,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                procChainMask = chain,
                damageType = type,
                damageColorIndex = DamageColorIndex.Default,
                inflictedHurtbox = hurtBox
            };
            victim.TakeDamage(info);
            // On-hit item effects run only when the proc coefficient is positive, while OnHitAll
            // runs for every hit.
            if (proc > 0f) GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }

        /// <summary>
        /// Starts from the Generic combo and overwrites its damage type and source.
        /// </summary>
        public static DamageTypeCombo Typed(DamageSource source, DamageType extra = DamageType.Generic)
        {
            DamageTypeCombo combo = DamageTypeCombo.Generic;
            combo.damageType = extra;
            combo.damageSource = source;
            return combo;
        }
    }
}
