using System;
using System.Collections.Generic;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Tunable rules for in-run Salvager evolution. Pure data; no Unity or BepInEx
    /// dependencies. Thresholds are salvage-point totals at each tier boundary.
    /// </summary>
    public sealed class EvolutionSettings
    {
        /// <summary>Salvage total needed for tier 1, 2, 3, and 4.</summary>
        public static readonly int[] DefaultThresholds = { 70, 190, 390, 640 };

        /// <summary>
        /// A copy, so editing one settings instance never changes the shared defaults.
        /// </summary>
        public int[] tierThresholds = (int[])DefaultThresholds.Clone();

        /// <summary>Salvage award by victim category.</summary>
        public int rewardNormal = 1;
        public int rewardElite = 4;
        public int rewardLarge = 8;
        public int rewardBoss = 20;
        public float radiusMeters = 70f;

        /// <summary>Seconds refunded per salvage point while Weapons Free is installed.</summary>
        public float refundSecondsPerPoint = 0.15f;
        /// <summary>Maximum fraction of a cooldown's base seconds one Weapons Free cycle may refund.</summary>
        public float refundCapFractionPerCycle = 0.5f;

        /// <summary>
        /// Parses the config string as four positive, strictly increasing integers. On failure
        /// thresholds is null and error says why.
        /// </summary>
        public static bool TryParseThresholds(string text, out int[] thresholds, out string error)
        {
            thresholds = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "empty";
                return false;
            }

            string[] parts = text.Split(',');
            // The count is tied to MaxTier, so the tier count and config format must change
            // together.
            if (parts.Length != EvolutionRules.MaxTier)
            {
                error = "need exactly " + EvolutionRules.MaxTier + " values";
                return false;
            }

            int[] parsed = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i].Trim(), out parsed[i]))
                {
                    error = "'" + parts[i].Trim() + "' is not an integer";
                    return false;
                }

                if (parsed[i] <= 0)
                {
                    error = "values must be positive";
                    return false;
                }

                // Strictly increasing thresholds keep TierForTotal monotonic, so a single award
                // can never skip a tier.
                if (i > 0 && parsed[i] <= parsed[i - 1])
                {
                    error = "values must be strictly increasing";
                    return false;
                }
            }

            thresholds = parsed;
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Pure evolution-threshold and offer-option classification. No Unity or BepInEx dependencies.
    /// </summary>
    public static class EvolutionRules
    {
        public const int MaxTier = 4;
        /// <summary>Alternate loadout variants offered at every tier.</summary>
        public const int OptionsPerTier = 3;

        /// <summary>
        /// Whether a death can award salvage at all: the victim needs a master, must not be a
        /// projectile, and its body name must not mark it as a body projectile. Players are
        /// excluded by the caller's team check.
        /// </summary>
        public static bool IsSalvageableVictim(bool hasMaster, bool isProjectile, string bodyName)
        {
            if (!hasMaster || isProjectile)
            {
                return false;
            }

            // A null body name is allowed; only the marker substring blocks a body.
            return bodyName == null || bodyName.IndexOf("BodyProjectile", StringComparison.Ordinal) < 0;
        }

        public static SalvageCategory Classify(bool isBoss, bool isChampion, bool isElite)
        {
            // Boss is checked first so a boss that is also champion or elite still counts as Boss.
            if (isBoss)
            {
                return SalvageCategory.Boss;
            }

            if (isChampion)
            {
                return SalvageCategory.Large;
            }

            if (isElite)
            {
                return SalvageCategory.Elite;
            }

            return SalvageCategory.Normal;
        }

        public static int Reward(SalvageCategory category, EvolutionSettings s)
        {
            switch (category)
            {
                case SalvageCategory.Boss:
                    return s.rewardBoss;
                case SalvageCategory.Large:
                    return s.rewardLarge;
                case SalvageCategory.Elite:
                    return s.rewardElite;
                default:
                    return s.rewardNormal;
            }
        }
        /// <summary>
        /// Option keys by tier and option index; tier 0 has none.
        /// </summary>
        public static readonly string[][] OptionIds =
        {
            new string[0],
            // Direct mods.
            new[] { "PRIMARY_SHREDDER", "PRIMARY_SIEGE", "PRIMARY_ARC" },
            // Strike modules.
            new[] { "MOD_ACCELERATED_FEED", "MOD_FRAGMENTATION", "MOD_OVERCHARGED" },
            // Shoulder ports.
            new[] { "SHOULDER_ROTARY", "SHOULDER_MISSILES", "SHOULDER_TESLA" },
            // Overdrive protocols.
            new[] { "OVERDRIVE_WEAPONS_FREE", "OVERDRIVE_SIEGE_PROTOCOL", "OVERDRIVE_ASSIMILATION" },
        };

        public static readonly string[] TierIds =
        {
            "SCAVENGER", "RETROFIT", "HEAVY_RETROFIT", "WARFRAME", "APEX_RECLAIMER",
        };

        public static int TierForTotal(int total, int[] thresholds)
        {
            int tier = 0;
            // The configured table, not MaxTier: a malformed one confers less, never more.
            for (int i = 0; i < thresholds.Length && i < MaxTier; i++)
            {
                if (total < thresholds[i])
                {
                    break;
                }

                // Stops at the first unmet threshold, e.g. a total of 200 with defaults gives tier
                // 2.
                tier = i + 1;
            }

            return tier;
        }
        public static int ThresholdForTier(int tier, int[] thresholds)
        {
            // Tier 0 and below need nothing; tiers above the last share its threshold.
            return tier <= 0 ? 0 : thresholds[Math.Min(tier, MaxTier) - 1];
        }

        /// <summary>
        /// Points of an award that land above the final tier's threshold; zero while the new
        /// total stays at or below it.
        /// </summary>
        public static int PointsAboveApex(int oldTotal, int newTotal, int[] thresholds)
        {
            int apex = thresholds[MaxTier - 1];
            // Counts only the part above the apex, e.g. 600 to 700 with apex 640 gives 60; a total
            // already above it counts the whole award.
            return newTotal <= apex ? 0 : newTotal - Math.Max(oldTotal, apex);
        }
        public static bool IsValidOption(int tier, int option)
        {
            return tier >= 1 && tier <= MaxTier && option >= 0 && option < OptionsPerTier;
        }

        /// <summary>
        /// A saved loadout option may be hand-edited, so a 9, -1, or garbage falls back to the
        /// standard variant instead of indexing OptionIds out of range.
        /// </summary>
        public static int SanitizeLoadoutOption(long rawVariantIndex, out bool wasValid)
        {
            // Taken as long so oversized saved values are rejected before casting to int.
            wasValid = rawVariantIndex >= 0 && rawVariantIndex < OptionsPerTier;
            return wasValid ? (int)rawVariantIndex : 0;
        }
    }

    /// <summary>
    /// Run evolution state: salvage total, reached tier, and chosen and planned options per tier.
    /// </summary>
    public sealed class EvolutionState
    {
        // Indexed by tier; slot 0 is unused.
        private readonly int[] choices = { -1, -1, -1, -1, -1 };
        private readonly int[] plan = { -1, -1, -1, -1, -1 };

        /// <summary>Chosen option for a tier, or -1 when none or out of range.</summary>
        public int GetChoice(int tier)
        {
            return tier >= 1 && tier <= EvolutionRules.MaxTier ? choices[tier] : -1;
        }

        /// <summary>Planned loadout option index (0..2) for a tier; -1 when none or out of range.</summary>
        public int GetPlanned(int tier)
        {
            return tier >= 1 && tier <= EvolutionRules.MaxTier ? plan[tier] : -1;
        }

        public int SalvageTotal { get; private set; }
        public int ReachedTier { get; private set; }

        /// <summary>
        /// True once a loadout plan has been locked or restored from a snapshot.
        /// </summary>
        public bool PlanLocked { get; private set; }
        /// <summary>
        /// Locks the loadout option for every tier, indexed by tier, so a reached tier can
        /// install right away without submitting its offer. Invalid (non-0..2) indices fall
        /// back to 0 and are counted in corrected. False when already locked.
        /// </summary>
        public bool LockPlan(int[] planByTier, out int corrected)
        {
            corrected = 0;
            if (PlanLocked)
            {
                return false;
            }

            for (int tier = 1; tier <= EvolutionRules.MaxTier; tier++)
            {
                // A missing or short plan counts every uncovered tier as corrected and falls back
                // to option 0.
                long raw = planByTier != null && tier < planByTier.Length ? planByTier[tier] : -1;
                plan[tier] = EvolutionRules.SanitizeLoadoutOption(raw, out bool valid);
                if (!valid)
                {
                    corrected++;
                }
            }

            PlanLocked = true;
            return true;
        }
        public List<int> InstallPlanned()
        {
            List<int> installed = new List<int>();
            if (!PlanLocked)
            {
                return installed;
            }

            // Installs tiers oldest first and stops at the first refusal, so installs never leave
            // gaps.
            for (int tier = OldestPendingTier; tier > 0; tier = OldestPendingTier)
            {
                // The same chooser path, so the one-per-tier, oldest-first,
                // bounds and already-chosen rules hold for planned installs.
                if (TryChoose(tier, plan[tier]) != ChoiceResult.Accepted)
                {
                    break;
                }

                installed.Add(tier);
            }

            return installed;
        }
        /// <summary>Reached tiers that still have no choice.</summary>
        public int PendingCount
        {
            get
            {
                int pending = 0;
                for (int tier = 1; tier <= ReachedTier; tier++)
                {
                    if (choices[tier] < 0)
                    {
                        pending++;
                    }
                }

                return pending;
            }
        }

        public int OldestPendingTier
        {
            get
            {
                for (int tier = 1; tier <= ReachedTier; tier++)
                {
                    if (choices[tier] < 0)
                    {
                        return tier;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Awarded salvage points and the tiers reached as a result. Tiers cannot be
        /// skipped (thresholds rise monotonically) and cannot be un-reached; extra
        /// awards above the final threshold simply stack against tier four.
        /// </summary>
        public List<int> AddSalvage(int amount, int[] thresholds)
        {
            List<int> gained = new List<int>();
            // Zero and negative awards never lower the total or tier.
            if (amount <= 0)
            {
                return gained;
            }

            // Clamped so the total cannot overflow.
            long total = (long)SalvageTotal + amount;
            // Saturates at int.MaxValue rather than wrapping to a negative total.
            SalvageTotal = total > int.MaxValue ? int.MaxValue : (int)total;
            int tier = EvolutionRules.TierForTotal(SalvageTotal, thresholds);
            for (int reached = ReachedTier + 1; reached <= tier; reached++)
            {
                gained.Add(reached);
            }

            // A smaller table passed later cannot lower the reached tier.
            if (tier > ReachedTier)
            {
                ReachedTier = tier;
            }

            return gained;
        }

        /// <summary>
        /// One choice per tier: only the oldest pending reached tier may be chosen, and a
        /// chosen tier cannot be replaced.
        /// </summary>
        public ChoiceResult CanChoose(int tier, int option)
        {
            if (tier < 1 || tier > EvolutionRules.MaxTier)
            {
                return ChoiceResult.InvalidTier;
            }

            if (tier > ReachedTier)
            {
                return ChoiceResult.TierNotReached;
            }

            if (choices[tier] >= 0)
            {
                return ChoiceResult.AlreadyChosen;
            }

            // Enforces oldest-first order: a later tier waits until every earlier reached tier is
            // chosen.
            if (tier != OldestPendingTier)
            {
                return ChoiceResult.NotOldestPending;
            }

            return option >= 0 && option < EvolutionRules.OptionsPerTier
                ? ChoiceResult.Accepted
                : ChoiceResult.InvalidOption;
        }

        /// <summary>Validates and records a choice atomically; rejected offers change nothing.</summary>
        public ChoiceResult TryChoose(int tier, int option)
        {
            ChoiceResult result = CanChoose(tier, option);
            if (result == ChoiceResult.Accepted)
            {
                choices[tier] = option;
            }

            return result;
        }

        /// <summary>
        /// Dev tool: rewrite any reached tier's choice without the choose-oldest-pending
        /// rule; -1 clears it.
        /// </summary>
        public bool DevReplaceChoice(int tier, int option)
        {
            if (tier < 1 || tier > ReachedTier || option < -1 || option >= EvolutionRules.OptionsPerTier)
            {
                return false;
            }

            choices[tier] = option;
            return true;
        }

        /// <summary>
        /// The plan and PlanLocked are kept; only progress and choices are cleared.
        /// </summary>
        public void Reset()
        {
            SalvageTotal = 0;
            ReachedTier = 0;
            for (int i = 0; i < choices.Length; i++)
            {
                choices[i] = -1;
            }
        }
        public void ApplySnapshot(int total, int reachedTier, int[] tierChoices, int[] plannedChoices = null)
        {
            // Totals are not checked against the thresholds, so a snapshot may carry a reached
            // tier its total would not give.
            SalvageTotal = Math.Max(0, total);
            ReachedTier = Math.Max(0, Math.Min(EvolutionRules.MaxTier, reachedTier));
            bool anyPlan = false;
            for (int tier = 1; tier <= EvolutionRules.MaxTier; tier++)
            {
                int choice = tierChoices != null && tier < tierChoices.Length ? tierChoices[tier] : -1;
                choices[tier] = choice >= 0 && choice < EvolutionRules.OptionsPerTier ? choice : -1;
                int raw = plannedChoices != null && tier < plannedChoices.Length ? plannedChoices[tier] : -1;
                plan[tier] = raw >= 0 && raw < EvolutionRules.OptionsPerTier ? raw : -1;
                anyPlan |= plan[tier] >= 0;
            }

            // A snapshot with no valid planned option leaves the plan unlocked so a new one can be
            // locked.
            PlanLocked = anyPlan;
        }
    }
}
