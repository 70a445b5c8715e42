/*
 * Impales victims on the server, shared by all attackers. A secondary-sourced hit from a body with
 * Rail Spike in its secondary slot stores a mark keyed by the victim's HealthComponent and
 * refreshes the impaled buff. A later direct primary hit reported by PrimaryHits from the same
 * attacker uses up the mark and, if it has not expired, deals area damage at the victim's core.
 * Init must run once to hook these events, and the map is cleared at each stage start and when the
 * run is destroyed.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using Log = SalvagerMod.Log;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Rail Spike impale: a Rail Spike hit on a victim marks them; a later DIRECT primary hit from
    /// the same attacker inside the window pops a small detonation on top.
    ///
    /// The mark is kept per victim, so it moves with them.
    /// </summary>
    public static class RailSpikeImpale
    {
        private struct Impale
        {
            public CharacterBody attacker;
            public float expiresAt;
        }

        public static BuffDef impaledBuff;
        public static SkillDef railSpikeDef;

        /// <summary>
        /// Guards Init so the events are subscribed only once.
        /// </summary>
        private static bool installed;

        private static readonly Dictionary<HealthComponent, Impale> impaled = new Dictionary<HealthComponent, Impale>();

        public static void Init()
        {
            if (installed) return;
            installed = true;
            // Marking rides on damage actually dealt, so a marked victim can be re-marked by later hits.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            PrimaryHits.onServerDirectPrimaryHit += OnDirectPrimaryHit;

            // Marks from the previous stage or run would point at bodies that no longer matter, so
            // the map is emptied.
            Stage.onServerStageBegin += _ => impaled.Clear();
            Run.onRunDestroyGlobal += _ => impaled.Clear();
        }

        /// <summary>Rail Spike must currently be assigned to this body's secondary slot.</summary>
        public static bool IsRailSpikeEquipped(CharacterBody body) =>
            railSpikeDef && body && body.skillLocator && body.skillLocator.secondary &&
            body.skillLocator.secondary.skillDef == railSpikeDef;

        // Secondary-sourced hits from a body with Rail Spike equipped mark the victim.
        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageInfo == null ||
                !report.victim || !report.attackerBody) return;
            // Only secondary-sourced damage marks a victim, and rejected hits do not.
            if (report.damageInfo.damageType.damageSource != DamageSource.Secondary ||
                report.damageInfo.rejected) return;
            if (!IsRailSpikeEquipped(report.attackerBody)) return;
            if (!report.victim.alive) return;

            // A victim is skipped as a teammate only when both sides have a team component and the
            // teams match.
            if (report.victimBody && report.attackerBody.teamComponent && report.victimBody.teamComponent &&
                report.victimBody.teamComponent.teamIndex == report.attackerBody.teamComponent.teamIndex) return;

            AbilitySettings s = SalvagerConfig.Abilities;
            // Prune runs before the insert so the map is trimmed as it grows.
            Prune();
            // Writing over an existing entry resets the timer and hands the mark to the newest
            // Rail Spike attacker.
            impaled[report.victim] = new Impale { attacker = report.attackerBody, expiresAt = Time.fixedTime + s.impaleSeconds };
            if (report.victimBody && impaledBuff)
            {
                // The old timed buff is cleared before the new one is added, so the buff shows the
                // new duration instead of stacking.
                report.victimBody.ClearTimedBuffs(impaledBuff);
                report.victimBody.AddTimedBuff(impaledBuff, s.impaleSeconds);
            }
            if (SalvagerPlugin.VerboseLogging.Value) Log.Debug($"[Salvager] rail spike impaled {report.victim.name} for {s.impaleSeconds:0.#} s");
        }

        private static void OnDirectPrimaryHit(PrimaryHits.DirectHit hit)
        {
            if (!NetworkServer.active || !hit.victim || !hit.attacker) return;
            if (!impaled.TryGetValue(hit.victim, out Impale mark)) return;
            // A primary hit from a different attacker leaves the mark in place for its owner.
            if (mark.attacker != hit.attacker) return;
            // The mark is removed before the expiry check, so a hit on an expired mark still uses
            // it up, with no blast.
            impaled.Remove(hit.victim);

            CharacterBody victim = hit.victim.body;
            if (victim && impaledBuff) victim.ClearTimedBuffs(impaledBuff);

            if (Time.fixedTime > mark.expiresAt) return;

            AbilitySettings s = SalvagerConfig.Abilities;
            // If the victim body is gone, the blast is centred on the hit position.
            Vector3 at = victim ? victim.corePosition : hit.damageInfo.position;

            // Blast damage is the attacker's damage times impaleDamage. Example: damage 12 and
            // impaleDamage 2 give 24. The primary hit's crit roll and proc chain mask are passed
            // on.
            int hurt = SalvagerAbilities.AreaDamage(hit.attacker, at, s.impaleRadius,
                                                    hit.attacker.damage * s.impaleDamage, 0f,
                                                    hit.damageInfo.crit,
                                                    SalvagerAbilities.Typed(DamageSource.NoneSpecified, DamageType.Generic),
                                                    hit.damageInfo.procChainMask, 1500f);
            if (SalvagerWeapons.IgnitionBlast)
                EffectManager.SpawnEffect(SalvagerWeapons.IgnitionBlast,
                                          new EffectData { origin = at, scale = s.impaleRadius }, transmit: true);
            Log.Debug($"[Salvager] impale detonated on {hit.victim.name}: {hurt} hit");
        }

        // Bounded map: expired marks and dead-or-stale victims go.
        private static void Prune()
        {
            // Pruning starts only at 32 or more entries. Below that, stale marks stay until they
            // are used up or a stage or run clears the map.
            if (impaled.Count < 32) return;
            float now = Time.fixedTime;
            List<HealthComponent> dead = null;
            // Entries are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. The list is created only when something
            // needs to go.
            foreach (KeyValuePair<HealthComponent, Impale> entry in impaled)
                if (!entry.Key || !entry.Key.alive || now > entry.Value.expiresAt) (dead ?? (dead = new List<HealthComponent>())).Add(entry.Key);
            if (dead != null) foreach (HealthComponent h in dead) impaled.Remove(h);
        }
    }
}
