using System.Collections.Generic;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Reclamation Harpoon mark bookkeeping: per-victim marks by owner, the direct-primary damage bonus,
    /// the Overdrive bonus hit and the mark kill bonus.
    /// </summary>
    public static class ReclamationMarks
    {
        private class Mark
        {
            public CharacterMaster ownerMaster;
            public float expiresAt;
            public bool overdriveBonusUsed;
        }

        /// <summary>
        /// Each victim keeps one mark per owner master, so several players can mark the same target
        /// independently.
        /// </summary>
        private static readonly Dictionary<CharacterBody, List<Mark>> marks = new Dictionary<CharacterBody, List<Mark>>();
        private static bool installed;
        /// <summary>
        /// Set while the Overdrive bonus hit is inside TakeDamage so the re-entrant direct-hit hook
        /// does not amplify or re-trigger.
        /// </summary>
        [System.ThreadStatic]
        private static bool applyingBonusHit;

        /// <summary>
        /// The expiring mark debuff applied together with each mark.
        /// </summary>
        public static BuffDef markBuff;

        public static void Init()
        {
            if (installed) return;
            installed = true;
            PrimaryHits.Init();

            Stage.onServerStageBegin += stage => { marks.Clear(); };
            Run.onRunDestroyGlobal += run => { marks.Clear(); };
        }

        /// <summary>
        /// Whether the damage counts as a direct primary hit.
        /// </summary>
        public static bool IsDirectPrimaryHit(DamageInfo di)
        {
            return PrimaryHits.IsDirectPrimaryHit(di);
        }

        public static void ServerApplyMark(CharacterBody victim, CharacterBody owner)
        {
            if (!NetworkServer.active || !(bool)(UnityEngine.Object)victim || !(bool)(UnityEngine.Object)owner || !(bool)(UnityEngine.Object)owner.master)
            {
                return;
            }
            HarpoonSettings settings = SalvagerConfig.Harpoon;
            if (!marks.TryGetValue(victim, out List<Mark> list))
            {
                list = new List<Mark>(1);
                marks[victim] = list;
            }
            // Marks are matched by master rather than body, so a respawned owner body still owns
            // its earlier marks.
            Mark mark = list.Find(m => m.ownerMaster == owner.master);
            if (mark == null)
            {
                mark = new Mark { ownerMaster = owner.master };
                list.Add(mark);
            }
            mark.expiresAt = Time.fixedTime + settings.markDurationSeconds;
            // Re-marking re-arms the one-time Overdrive bonus hit.
            mark.overdriveBonusUsed = false;
            if ((bool)(UnityEngine.Object)markBuff)
            {
                victim.AddTimedBuff(markBuff, settings.markDurationSeconds);
            }
            if (SalvagerPlugin.VerboseLogging.Value)
            {
                Log.Debug($"[Salvager] mark applied to {victim.name} by {owner.master.name} ({list.Count} owner(s))");
            }
            // Purge runs only after more than 64 victims are tracked, keeping the common path
            // allocation-free.
            if (marks.Count > 64)
            {
                Purge();
            }
        }

        private static Mark GetActiveMark(CharacterBody victim, CharacterMaster owner)
        {
            if (!(bool)(UnityEngine.Object)victim || !(bool)(UnityEngine.Object)owner)
            {
                return null;
            }
            if (!marks.TryGetValue(victim, out List<Mark> list))
            {
                return null;
            }
            float now = Time.fixedTime;
            for (int i = 0; i < list.Count; i++)
            {
                // A mark is still active at exactly its expiry time; Purge and the kill bonus drop
                // it only once strictly past.
                if (list[i].ownerMaster == owner && list[i].expiresAt >= now) return list[i];
            }
            return null;
        }

        /// <summary>
        /// Mark/category kill bonus: the owner of each still-valid mark on the victim is awarded the bonus.
        /// </summary>
        public static void ServerOnVictimDeath(CharacterBody victim, SalvageCategory category)
        {
            if (!NetworkServer.active || !(bool)(UnityEngine.Object)victim)
            {
                return;
            }
            if (!marks.TryGetValue(victim, out List<Mark> list))
            {
                return;
            }
            // Removed before awarding so the victim cannot pay out twice if death is reported
            // again.
            marks.Remove(victim);
            float now = Time.fixedTime;
            int bonus = CombatRules.MarkKillBonus(category, SalvagerConfig.Harpoon);
            foreach (Mark mark in list)
            {
                // With a zero or negative bonus from the rules nothing is awarded, but the marks
                // are still discarded.
                if (mark.expiresAt < now || !(bool)(UnityEngine.Object)mark.ownerMaster || bonus <= 0) continue;
                SalvagerMasterProgress progress = SalvagerMasterProgress.GetOrCreate(mark.ownerMaster);
                if ((bool)(UnityEngine.Object)progress) progress.Award(bonus, $"mark kill bonus ({category} {victim.name})");
            }
        }

        private static void Purge()
        {
            float now = Time.fixedTime;
            List<CharacterBody> dead = new List<CharacterBody>();
            foreach (var pair in marks)
            {
                if (!(bool)(UnityEngine.Object)pair.Key)
                {
                    dead.Add(pair.Key);
                    continue;
                }
                // Marks whose owner master was destroyed can never pay out, so they are dropped
                // with the expired ones.
                pair.Value.RemoveAll(m => m.expiresAt < now || !(bool)(UnityEngine.Object)m.ownerMaster);
                if (pair.Value.Count == 0) dead.Add(pair.Key);
            }
            foreach (CharacterBody body in dead) marks.Remove(body);
        }

        /// <summary>
        /// Server direct-hit hooks.
        /// BeforeDirectHit amplifies damage and returns the mark handle, or null when there is nothing to do.
        /// </summary>
        internal static object BeforeDirectHit(HealthComponent self, CharacterBody attacker, DamageInfo damageInfo)
        {
            // The empty-dictionary check is the cheap early exit for every direct hit when no
            // marks exist.
            if (marks.Count == 0 || applyingBonusHit || !(bool)(UnityEngine.Object)self)
            {
                return null;
            }
            Mark mark = GetActiveMark(self.body, attacker.master);
            if (mark == null) return null;

            // Bonus is multiplicative: with markDirectPrimaryBonus 0.25 a 100-damage hit becomes
            // 125.
            damageInfo.damage *= 1f + SalvagerConfig.Harpoon.markDirectPrimaryBonus;
            return mark;
        }

        internal static void AfterDirectHit(HealthComponent self, CharacterBody attacker, DamageInfo damageInfo, object markObject)
        {
            // A null handle from BeforeDirectHit means there was no active mark, so nothing
            // follows.
            if (!(markObject is Mark mark)) return;
            HarpoonSettings settings = SalvagerConfig.Harpoon;
            // At most one bonus hit per mark application, and only while the target survived the
            // triggering hit.
            if (!mark.overdriveBonusUsed &&
                attacker.HasBuff(SalvagerBuffs.overdriveBuff) &&
                self.alive &&
                settings.overdriveMarkBonusDamageCoefficient > 0f)
            {
                mark.overdriveBonusUsed = true;
                // Zero proc coefficient keeps the bonus hit from triggering on-hit items.
                DamageInfo bonus = new DamageInfo
                {
                    damage = attacker.damage * settings.overdriveMarkBonusDamageCoefficient,
                    attacker = attacker.gameObject,
                    inflictor = attacker.gameObject,
                    crit = damageInfo.crit,
                    position = damageInfo.position,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.WeakPoint,
                    damageType = DamageTypeCombo.Generic
                };
                // finally guarantees the flag resets even if TakeDamage throws, or every later
                // mark amplification would stay disabled.
                try
                {
                    applyingBonusHit = true;
                    self.TakeDamage(bonus);
                }
                finally
                {
                    applyingBonusHit = false;
                }
                if (SalvagerPlugin.VerboseLogging.Value)
                {
                    Log.Debug($"[Salvager] Overdrive mark bonus hit on {self.name}: {bonus.damage:0.0}");
                }
            }
        }
    }
}
