using System.Collections.Generic;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Rail Spike: a secondary hit from the equipped Rail Spike marks the target; the next direct primary hit by
    /// the same attacker from ANY primary core within the window detonates an AoE burst. The detonation hit carries
    /// no skill damage source, so it can never arm itself or each other (no chain reaction, by construction).
    /// Marks are cleared on detonation, expiry, stage start and run end.
    /// </summary>
    public static class RailSpikeImpale
    {
        public static BuffDef impaledBuff;
        public static SkillDef railSpikeDef;

        private struct Impale
        {
            public CharacterBody attacker;
            public float expiresAt;
        }

        /// <summary>
        /// Server-only state keyed by victim; holds at most one mark per victim, so a newer impale
        /// replaces the older attacker's mark.
        /// </summary>
        private static readonly Dictionary<HealthComponent, Impale> impaled = new Dictionary<HealthComponent, Impale>();
        private static bool installed;

        public static void Init()
        {
            if (installed) return;
            installed = true;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            PrimaryHits.onServerDirectPrimaryHit += OnDirectPrimaryHit;

            // Health components from the previous stage would otherwise linger as keys and could
            // match reused references.
            Stage.onServerStageBegin += stage =>
            {
                impaled.Clear();
                return;
            };
            Run.onRunDestroyGlobal += run =>
            {
                impaled.Clear();
                return;
            };
        }

        public static bool IsRailSpikeEquipped(CharacterBody body) =>
            (bool)(UnityEngine.Object)railSpikeDef && (bool)(UnityEngine.Object)body &&
            (bool)(UnityEngine.Object)body.skillLocator && (bool)(UnityEngine.Object)body.skillLocator.secondary &&
            (UnityEngine.Object)body.skillLocator.secondary.skillDef == (UnityEngine.Object)railSpikeDef;

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageInfo == null
                || !(bool)(UnityEngine.Object)report.victim || !(bool)(UnityEngine.Object)report.attackerBody)
            {
                return;
            }

            DamageInfo di = report.damageInfo;
            // Rejected hits (blocked or negated) do not mark; only secondary-sourced damage arms
            // an impale.
            if (di.damageType.damageSource != DamageSource.Secondary || di.rejected) return;
            CharacterBody attacker = report.attackerBody;
            if (!IsRailSpikeEquipped(attacker) || !report.victim.alive) return;

            // Friendly fire never marks a teammate.
            if ((bool)(UnityEngine.Object)report.victimBody && (bool)(UnityEngine.Object)attacker.teamComponent &&
                (bool)(UnityEngine.Object)report.victimBody.teamComponent &&
                report.victimBody.teamComponent.teamIndex == attacker.teamComponent.teamIndex)
            {
                return;
            }

            AbilitySettings settings = SalvagerConfig.Abilities;
            // Prune runs before insertion so the cleanup cost is paid only while marks are being
            // created.
            Prune();
            impaled[report.victim] = new Impale { attacker = attacker, expiresAt = Time.fixedTime + settings.impaleSeconds };
            if ((bool)(UnityEngine.Object)report.victimBody && (bool)(UnityEngine.Object)impaledBuff)
            {
                // Clearing first resets the buff timer instead of adding a second stack with its
                // own duration.
                report.victimBody.ClearTimedBuffs(impaledBuff);
                report.victimBody.AddTimedBuff(impaledBuff, settings.impaleSeconds);
            }
            if (SalvagerPlugin.VerboseLogging.Value)
            {
                Log.Debug($"[Salvager] rail spike impaled {report.victim.name} for {settings.impaleSeconds:0.#} s");
            }
        }

        private static void OnDirectPrimaryHit(PrimaryHits.DirectHit hit)
        {
            if (!NetworkServer.active || !(bool)(UnityEngine.Object)hit.victim || !(bool)(UnityEngine.Object)hit.attacker)
            {
                return;
            }
            if (!impaled.TryGetValue(hit.victim, out Impale mark)) return;
            // A mark from one attacker is never consumed by another attacker's primary hit.
            if (mark.attacker != hit.attacker) return;

            // The detonation itself is not a qualifying primary hit, so it cannot chain.
            impaled.Remove(hit.victim);
            CharacterBody victimBody = hit.victim.body;
            if ((bool)(UnityEngine.Object)victimBody && (bool)(UnityEngine.Object)impaledBuff)
            {
                victimBody.ClearTimedBuffs(impaledBuff);
            }
            if (Time.fixedTime > mark.expiresAt) return;

            AbilitySettings settings = SalvagerConfig.Abilities;
            // Falls back to the hit position when the victim body is already gone.
            Vector3 position = (bool)(UnityEngine.Object)victimBody ? victimBody.corePosition : hit.damageInfo.position;
            // The burst uses NoneSpecified as its source, so it can neither re-mark through the
            // secondary check nor detonate another mark.
            int hits = SalvagerAbilities.AreaDamage(hit.attacker, position, settings.impaleRadius,
                hit.attacker.damage * settings.impaleDamage, 0f, hit.damageInfo.crit,
                SalvagerAbilities.Typed(DamageSource.NoneSpecified), hit.damageInfo.procChainMask, 1500f);
            if ((bool)(UnityEngine.Object)SalvagerWeapons.IgnitionBlast)
            {
                EffectManager.SpawnEffect(SalvagerWeapons.IgnitionBlast, new EffectData
                {
                    origin = position,
                    scale = settings.impaleRadius
                }, true);
            }
            Log.Debug($"[Salvager] impale detonated on {hit.victim.name}: {hits} hit");
        }

        /// <summary>
        /// Bounds the dictionary against marks on victims that die or are never hit again.
        /// </summary>
        private static void Prune()
        {
            // Below 32 entries the scan is skipped; stale marks are then left until detonation or
            // the stage reset.
            if (impaled.Count < 32) return;
            float now = Time.fixedTime;
            List<HealthComponent> stale = null;
            foreach (var entry in impaled)
            {
                // Destroyed, dead or expired victims are collected first because the dictionary
                // cannot be modified while being enumerated.
                if (!(bool)(UnityEngine.Object)entry.Key || !entry.Key.alive || now > entry.Value.expiresAt)
                {
                    (stale ?? (stale = new List<HealthComponent>())).Add(entry.Key);
                }
            }
            if (stale != null) foreach (var key in stale) impaled.Remove(key);
        }
    }
}
