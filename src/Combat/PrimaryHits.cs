using System;
using RoR2;
using SalvagerMod.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Server-side direct primary-hit observer: the host's <see cref="HealthComponent.TakeDamageProcess"/>
    /// detour brackets the Salvager's own direct primary impact around the vanilla hit
    /// processing, so the reclamation-target bookkeeping and chain consumers run server-side in the
    /// same event as the damage while bodies without a <see cref="SalvagerEvolutionNetworker"/> -
    /// every other survivor and every enemy - pay no extra work.
    /// </summary>
    public static class PrimaryHits
    {
        private static bool installed;

        /// <summary>One direct primary hit as accepted by the victim's take-damage pipeline.</summary>
        public struct DirectHit
        {
            public CharacterBody attacker;
            public HealthComponent victim;
            public DamageInfo damageInfo;
            /// <summary>The direct hit's damage as it arrived, before the victim's damage processing.</summary>
            public float baseDamage;
        }

        /// <summary>Fires per completed direct hit, on the server, inside that very TakeDamageProcess.</summary>
        public static event Action<DirectHit> onServerDirectPrimaryHit;

        /// <summary>
        /// True for a damage event whose source is the primary skill and whose proc chain is still
        /// empty, i.e. the direct hit itself rather than anything it triggered.
        /// </summary>
        public static bool IsDirectPrimaryHit(DamageInfo di)
        {
            return di != null && di.damageType.damageSource == DamageSource.Primary && di.procChainMask.mask == 0;
        }

        /// <summary>Install the observer. Idempotent; the hook itself only acts on the server.</summary>
        public static void Init()
        {
            if (installed) return;
            installed = true;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
        }

        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Every other case runs the vanilla process unchanged.
            if (!NetworkServer.active || !self || !IsDirectPrimaryHit(damageInfo) || !damageInfo.attacker)
            {
                orig(self, damageInfo);
                return;
            }
            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            if (!attacker || !attacker.GetComponent<SalvagerEvolutionNetworker>())
            {
                orig(self, damageInfo);
                return;
            }
            // Captured before orig because damage processing can change the value.
            float baseDamage = damageInfo.damage;
            // Mark state is taken before and handed back after, so marks see the victim before and
            // after the same hit.
            object state = ReclamationMarks.BeforeDirectHit(self, attacker, damageInfo);
            orig(self, damageInfo);
            ReclamationMarks.AfterDirectHit(self, attacker, damageInfo, state);
            // Rejected hits, e.g. blocked ones, fire no chains.
            if (!damageInfo.rejected && onServerDirectPrimaryHit != null)
                onServerDirectPrimaryHit(new DirectHit
                {
                    attacker = attacker,
                    victim = self,
                    damageInfo = damageInfo,
                    baseDamage = baseDamage,
                });
        }
    }
}
