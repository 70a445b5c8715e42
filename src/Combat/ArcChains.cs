using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Arc Caster chain lightning. A fresh lightning orb starts at the victim struck by the primary
    /// and hops to the nearest valid target that has not been struck yet within the configured
    /// range, up to the chain-jump count from <see cref="WeaponRules.ArcChainJumps"/>, which also
    /// depends on overdrive. Server authoritative: orbs only deal damage on the host.
    /// </summary>
    public static class ArcChains
    {
        private static bool installed;

        public static void Init()
        {
            if (installed) return;
            installed = true;
            PrimaryHits.onServerDirectPrimaryHit += OnDirectPrimaryHit;
        }

        private static void OnDirectPrimaryHit(PrimaryHits.DirectHit hit)
        {
            // Server only, and only for the Salvager's own Arc Caster projectile.
            if (!NetworkServer.active || !hit.attacker || !hit.victim) return;
            SkillLocator loc = hit.attacker.skillLocator;
            // Filters out other primaries; a null arc skill also skips, even if the equality check
            // passed.
            if (!loc || !loc.primary || loc.primary.skillDef != SalvagerWeapons.arcSkill || !SalvagerWeapons.arcSkill) return;

            ArcSettings s = SalvagerConfig.Arc;
            bool overdrive = hit.attacker.HasBuff(SalvagerBuffs.overdriveBuff);
            int jumps = WeaponRules.ArcChainJumps(overdrive, s);
            // Zero jumps or zero falloff disables chaining entirely.
            if (jumps <= 0 || s.chainFalloff <= 0f) return;

            // The orb inherits the primary hit's proc chain plus one extra proc type.
            WeaponRules.ArcOrbParameters(hit.baseDamage, jumps, s.chainFalloff,
                out float orbDamage, out int bouncesRemaining);

            ProcChainMask chainMask = hit.damageInfo.procChainMask;
            // The extra proc type marks the orb's damage, so the primary-hit check never treats it
            // as a new direct hit, which would chain endlessly.
            chainMask.AddProc(ProcType.Missile);
            DamageTypeCombo orbDamageType = DamageTypeCombo.Generic;
            orbDamageType.damageSource = DamageSource.NoneSpecified;

            // Starts at the victim's core when it has a body, otherwise at the impact point.
            Vector3 origin = hit.victim.body ? hit.victim.body.corePosition : hit.damageInfo.position;
            LightningOrb orb = new LightningOrb
            {
                origin = origin,
                damageValue = orbDamage,
                isCrit = hit.damageInfo.crit,
                bouncesRemaining = bouncesRemaining,
                damageCoefficientPerBounce = s.chainFalloff,
                range = s.chainRangeMeters,
                teamIndex = hit.attacker.teamComponent ? hit.attacker.teamComponent.teamIndex : TeamIndex.Player,
                attacker = hit.attacker.gameObject,
                inflictor = hit.attacker.gameObject,
                bouncedObjects = new List<HealthComponent> { hit.victim },  // already struck, never retarget
                procChainMask = chainMask,
                procCoefficient = s.chainProcCoefficient,
                lightningType = overdrive ? LightningOrb.LightningType.Loader : LightningOrb.LightningType.MageLightning,
                damageColorIndex = DamageColorIndex.Default,
                damageType = orbDamageType
            };
            // No valid target in range means the orb is dropped rather than added without a
            // target.
            HurtBox first = orb.PickNextTarget(origin);
            if (!first) return;
            orb.target = first;
            OrbManager.instance.AddOrb(orb);
            if (SalvagerPlugin.VerboseLogging.Value)
            {
                Log.Debug($"[Salvager] arc chain from {hit.victim.name}: {jumps} jump(s) max, first {orbDamage:0.0} -> {first.healthComponent.name}" + (overdrive ? " [Storm Conductor]" : ""));
            }
        }
    }
}
