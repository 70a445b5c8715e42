using System.Collections.Generic;
using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using Log = SalvagerMod.Log;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Harpoon marks, per owner, on enemies the harpoon shot dragged in. Direct hits from the
    /// owner on a marked enemy deal bonus damage; under Overdrive one extra bonus hit lands per
    /// mark; killing a marked enemy awards the owner a bonus.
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
        /// Each victim holds one mark per owner master, so several players can mark the same enemy
        /// independently.
        /// </summary>
        private static readonly Dictionary<CharacterBody, List<Mark>> marks = new Dictionary<CharacterBody, List<Mark>>();

        public static BuffDef markBuff;

        /// <summary>Counter-reentry guard: our own follow-up bonus hit must not retrigger the bonus.</summary>
        [System.ThreadStatic]
        private static bool applyingBonusHit;

        private static bool installed;

        public static void Init()
        {
            if (installed) return;
            installed = true;
            PrimaryHits.Init();
            // Marks do not carry across stages or runs.
            Stage.onServerStageBegin += _ => marks.Clear();
            Run.onRunDestroyGlobal += _ => marks.Clear();
        }

        /// <summary>Direct primary hit recognition is shared with Rail Spike impale - see PrimaryHits.</summary>
        public static bool IsDirectPrimaryHit(DamageInfo di) => PrimaryHits.IsDirectPrimaryHit(di);

        /// <summary>Server: the harpoon shot dragged this body in.</summary>
        public static void ServerApplyMark(CharacterBody victim, CharacterBody owner)
        {
            if (!NetworkServer.active || !victim || !owner || !owner.master) return;
            HarpoonSettings s = SalvagerConfig.Harpoon;

            if (!marks.TryGetValue(victim, out List<Mark> list))
            {
                list = new List<Mark>(1);
                marks[victim] = list;
            }
            // A repeat harpoon from the same owner refreshes that owner's mark rather than adding
            // a duplicate.
            Mark mark = list.Find(m => m.ownerMaster == owner.master);
            if (mark == null)
            {
                mark = new Mark { ownerMaster = owner.master };
                list.Add(mark);
            }
            mark.expiresAt = Time.fixedTime + s.markDurationSeconds;
            mark.overdriveBonusUsed = false;   // a fresh mark gets a fresh Overdrive bonus

            if (markBuff) victim.AddTimedBuff(markBuff, s.markDurationSeconds);
            if (SalvagerPlugin.VerboseLogging.Value)
                Log.Debug($"[Salvager] mark applied to {victim.name} by {owner.master.name} ({list.Count} owner(s))");

            // Expired marks on already-dead bodies leak unless purged sometimes.
            if (marks.Count > 64) Purge();
        }

        private static Mark GetActiveMark(CharacterBody victim, CharacterMaster owner)
        {
            if (!victim || !owner) return null;
            if (!marks.TryGetValue(victim, out List<Mark> list)) return null;
            float now = Time.fixedTime;
            for (int i = 0; i < list.Count; i++)
                if (list[i].ownerMaster == owner && list[i].expiresAt >= now) return list[i];
            return null;
        }

        /// <summary>Server: was this body under a live mark? If so the owner earns a bounty bonus.</summary>
        public static void ServerOnVictimDeath(CharacterBody victim, SalvageCategory category)
        {
            if (!NetworkServer.active || !victim) return;
            if (!marks.TryGetValue(victim, out List<Mark> list)) return;
            // The row is removed before any award, so each death pays out at most once.
            marks.Remove(victim);

            float now = Time.fixedTime;
            int bonus = CombatRules.MarkKillBonus(category, SalvagerConfig.Harpoon);
            foreach (Mark mark in list)
            {
                // Every owner with a live mark gets the full bonus, e.g. two marking players each
                // receive it. A bonus of zero or less pays nobody.
                if (mark.expiresAt < now || !mark.ownerMaster || bonus <= 0) continue;
                SalvagerMasterProgress progress = SalvagerMasterProgress.GetOrCreate(mark.ownerMaster);
                if (progress) progress.Award(bonus, $"mark kill bonus ({category} {victim.name})");
            }
        }

        // Drops rows whose body died unseen (mark-then-die paths that skip ServerOnVictimDeath).
        private static void Purge()
        {
            float now = Time.fixedTime;
            List<CharacterBody> dead = new List<CharacterBody>();
            foreach (KeyValuePair<CharacterBody, List<Mark>> entry in marks)
            {
                // A destroyed body still has its C# reference as the key, so the row can be
                // removed by it.
                if (!entry.Key) { dead.Add(entry.Key); continue; }
                // Marks that have expired or whose owner master is gone are dropped.
                entry.Value.RemoveAll(m => m.expiresAt < now || !m.ownerMaster);
                if (entry.Value.Count == 0) dead.Add(entry.Key);
            }
            foreach (CharacterBody body in dead) marks.Remove(body);
        }

        // Called from the server-only HealthComponent.TakeDamage prefix.
        internal static object BeforeDirectHit(HealthComponent self, CharacterBody attacker, DamageInfo damageInfo)
        {
            // The reentry guard skips the Overdrive bonus hit itself, so that hit gets no damage
            // scaling and cannot chain.
            if (marks.Count == 0 || applyingBonusHit || !self) return null;
            Mark mark = GetActiveMark(self.body, attacker.master);
            if (mark == null) return null;

            // Scale the hit before it is computed.
            damageInfo.damage *= 1f + SalvagerConfig.Harpoon.markDirectPrimaryBonus;
            // The returned mark is passed through to the postfix, which uses it to decide on the
            // Overdrive bonus.
            return mark;
        }

        // Called from the TakeDamage postfix.
        internal static void AfterDirectHit(HealthComponent self, CharacterBody attacker, DamageInfo damageInfo, object markObject)
        {
            if (!(markObject is Mark mark)) return;
            HarpoonSettings s = SalvagerConfig.Harpoon;

            // Extra bonus hit only while Overdrive is up and only once per mark.
            if (!mark.overdriveBonusUsed && attacker.HasBuff(SalvagerBuffs.overdriveBuff) &&
                self.alive && s.overdriveMarkBonusDamageCoefficient > 0f)
            {
                // The flag is set before the nested hit, so the mark cannot spend its Overdrive
                // bonus twice.
                mark.overdriveBonusUsed = true;
                DamageInfo bonus = new DamageInfo
                {
                    damage = attacker.damage * s.overdriveMarkBonusDamageCoefficient,
                    attacker = attacker.gameObject,
                    inflictor = attacker.gameObject,
                    crit = damageInfo.crit,
                    position = damageInfo.position,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Item,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified)
                };
                try
                {
                    // The guard makes the prefix ignore the nested hit. The finally block resets
                    // it even if TakeDamage throws.
                    applyingBonusHit = true;
                    self.TakeDamage(bonus);
                }
                finally
                {
                    applyingBonusHit = false;
                }
                if (SalvagerPlugin.VerboseLogging.Value)
                    Log.Debug($"[Salvager] Overdrive mark bonus hit on {self.name}: {bonus.damage:0.0}");
            }
        }
    }
}
