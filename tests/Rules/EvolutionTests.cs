/*
 * Tests the progression rules and the per-player evolution state behind salvage-driven tier
 * upgrades. EvolutionRulesTests covers threshold parsing, tier lookup against a four-entry table,
 * kill rewards, victim filtering, option checks and the per-cycle refund ledger.
 * EvolutionStateTests drives one EvolutionState through adding salvage, choosing or planning
 * upgrades, resetting and restoring from a snapshot. Both classes use the table {70, 190, 390,
 * 640}, so tier N is reached at the Nth threshold and tier 4 is the apex. Every test builds fresh
 * objects, so tests need no order between them.
 */
using System.Collections.Generic;
using SalvagerMod.Progression;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class EvolutionRulesTests
    {
        /// <summary>
        /// The same values as EvolutionSettings.DefaultThresholds, which the first test checks.
        /// </summary>
        private static readonly int[] T = { 70, 190, 390, 640 };

        [Fact]
        public void TryParseThresholds_AcceptsFourRisingPositiveValues()
        {
            // Spaces around each comma-separated value are tolerated. On success the parsed array
            // equals T and the error is null.
            Assert.True(EvolutionSettings.TryParseThresholds(" 70, 190,390 ,640", out int[] t, out string error));
            Assert.Equal(T, t);
            Assert.Null(error);
            // Each settings instance owns a copy of the defaults.
            new EvolutionSettings().tierThresholds[0] = 1;
            Assert.Equal(T, EvolutionSettings.DefaultThresholds);
        }

        /// <summary>
        /// One case per rejection reason. Every rejection must return false, null out the array and
        /// give exactly this reason text. 190 followed by 190 fails because the values must rise
        /// strictly.
        /// </summary>
        [Theory]
        [InlineData("   ", "empty")]
        [InlineData("70,190,390", "need exactly 4 values")]
        [InlineData("70,abc,390,640", "'abc' is not an integer")]
        [InlineData("0,190,390,640", "values must be positive")]
        [InlineData("70,190,190,640", "values must be strictly increasing")]
        public void TryParseThresholds_RejectsWithReason(string text, string reason)
        {
            Assert.False(EvolutionSettings.TryParseThresholds(text, out int[] t, out string error));
            Assert.Null(t);
            Assert.Equal(reason, error);
        }

        [Fact]
        public void TierRules_TierForTotalThresholdForTierPointsAboveApex()
        {
            // TierForTotal counts the thresholds the total has met, inclusively. 69 meets none, 70
            // meets the first exactly, and 200 meets 70 and 190, giving tier 2.
            Assert.Equal(0, EvolutionRules.TierForTotal(69, T));
            Assert.Equal(1, EvolutionRules.TierForTotal(70, T));
            Assert.Equal(2, EvolutionRules.TierForTotal(200, T));
            Assert.Equal(4, EvolutionRules.TierForTotal(100000, T));
            // A short table confers less, never more; a long one never passes MaxTier.
            Assert.Equal(1, EvolutionRules.TierForTotal(100000, new[] { 70 }));
            Assert.Equal(4, EvolutionRules.TierForTotal(100000, new[] { 1, 2, 3, 4, 5 }));

            // ThresholdForTier clamps the tier. Below 1 gives 0, tier 3 gives the third entry
            // (390), and anything past 4 gives the apex 640.
            Assert.Equal(0, EvolutionRules.ThresholdForTier(-3, T));
            Assert.Equal(390, EvolutionRules.ThresholdForTier(3, T));
            Assert.Equal(640, EvolutionRules.ThresholdForTier(9, T));

            // Only the part of an award that lands past the apex 640 counts. 500→640 gives 0 and
            // 600→700 gives 700−640 = 60. 650→700 gives all 50, since it starts above the apex.
            Assert.Equal(0, EvolutionRules.PointsAboveApex(500, 640, T));
            Assert.Equal(60, EvolutionRules.PointsAboveApex(600, 700, T));
            Assert.Equal(50, EvolutionRules.PointsAboveApex(650, 700, T));
        }

        [Fact]
        public void ClassifyAndReward_BossBeatsChampionBeatsElite()
        {
            var s = new EvolutionSettings();
            // The highest flag set decides the class. With default settings that pays 20 for a
            // boss, 8 for a champion, 4 for an elite and 1 for anything else.
            int Pay(bool boss, bool champ, bool elite) => EvolutionRules.Reward(EvolutionRules.Classify(boss, champ, elite), s);
            Assert.Equal(20, Pay(true, true, true));
            Assert.Equal(8, Pay(false, true, true));
            Assert.Equal(4, Pay(false, false, true));
            Assert.Equal(1, Pay(false, false, false));
        }

        [Fact]
        public void IsSalvageableVictim_NeedsMasterAndNoProjectile()
        {
            // Only the first flag true with the second false qualifies, and a null name is
            // accepted. The "MiniGeodeBodyProjectile" body is refused even with the right flags.
            Assert.True(EvolutionRules.IsSalvageableVictim(true, false, "LemurianBody"));
            Assert.True(EvolutionRules.IsSalvageableVictim(true, false, null));
            Assert.False(EvolutionRules.IsSalvageableVictim(false, false, "LemurianBody"));
            Assert.False(EvolutionRules.IsSalvageableVictim(true, true, "LemurianBody"));
            Assert.False(EvolutionRules.IsSalvageableVictim(true, false, "MiniGeodeBodyProjectile"));
        }

        [Fact]
        public void OptionValidity_AndSavedLoadoutSanitizing()
        {
            // The first argument must be a tier in 1..4 and the second an option in 0..2. Tier 0
            // or 5 fails, and so does option 3 or -1.
            Assert.True(EvolutionRules.IsValidOption(4, 2));
            Assert.False(EvolutionRules.IsValidOption(0, 0));
            Assert.False(EvolutionRules.IsValidOption(5, 0));
            Assert.False(EvolutionRules.IsValidOption(2, 3));
            Assert.False(EvolutionRules.IsValidOption(2, -1));

            // The saved value arrives as a long. A valid option is returned as is; anything else
            // yields 0 with ok false.
            Assert.Equal(2, EvolutionRules.SanitizeLoadoutOption(2, out bool ok));
            Assert.True(ok);
            Assert.Equal(0, EvolutionRules.SanitizeLoadoutOption(-1, out ok));
            Assert.False(ok);
            // 2^32 + 1 would be 1 after a cast to int.
            Assert.Equal(0, EvolutionRules.SanitizeLoadoutOption((1L << 32) + 1, out ok));
            Assert.False(ok);
        }

        [Fact]
        public void RefundLedger_CappedPerCycle()
        {
            var s = new EvolutionSettings(); // 0.15 s per point, cap half the base
            var ledger = new OverdriveRefundLedger();
            // The cap is half the 2 s base, 1 s. The first 4 points pay 4 × 0.15 = 0.6 s, the
            // second grant is cut to the 0.4 s left, and the third pays nothing.
            Assert.Equal(0.6f, ledger.Grant(4, 2f, s), 4);
            Assert.Equal(0.4f, ledger.Grant(4, 2f, s), 4);
            Assert.Equal(0f, ledger.Grant(4, 2f, s), 4);
            // A zero base gives a zero cap, so nothing is paid.
            Assert.Equal(0f, ledger.Grant(3, 0f, s));
            // Starting a cycle restores the full cap, so one point pays its 0.15 s again.
            ledger.BeginCycle();
            Assert.Equal(0.15f, ledger.Grant(1, 2f, s), 4);
        }
    }

    /// <summary>
    /// GetChoice and GetPlanned take tiers 1..4 and read -1 for an empty slot.
    /// </summary>
    public class EvolutionStateTests
    {
        private static readonly int[] T = { 70, 190, 390, 640 };

        /// <summary>
        /// Index 0 of the result is tier 1.
        /// </summary>
        private static int[] Choices(EvolutionState st) => new[] { st.GetChoice(1), st.GetChoice(2), st.GetChoice(3), st.GetChoice(4) };

        private static int[] Plan(EvolutionState st) => new[] { st.GetPlanned(1), st.GetPlanned(2), st.GetPlanned(3), st.GetPlanned(4) };

        [Fact]
        public void AddSalvage_ReportsEveryTierCrossedAndNeverLowers()
        {
            var st = new EvolutionState();
            // 400 passes 70, 190 and 390, so one call reports every tier crossed. They queue as
            // pending with tier 1 the oldest.
            Assert.Equal(new List<int> { 1, 2, 3 }, st.AddSalvage(400, T));
            Assert.Equal((400, 3, 3, 1), (st.SalvageTotal, st.ReachedTier, st.PendingCount, st.OldestPendingTier));
            // A negative award is ignored: the total stays at 400 and no tier is reported.
            Assert.Empty(st.AddSalvage(-50, T));
            Assert.Equal(400, st.SalvageTotal);
            // A later, larger table cannot take a reached tier away.
            Assert.Empty(st.AddSalvage(1, new[] { 1000, 2000, 3000, 4000 }));
            Assert.Equal((401, 3), (st.SalvageTotal, st.ReachedTier));
            // 401 + 500 = 901 crosses 640, so only tier 4 is new.
            Assert.Equal(new List<int> { 4 }, st.AddSalvage(500, T));
            Assert.Empty(st.AddSalvage(500, T)); // past the apex awards just stack
            Assert.Equal((1401, 4), (st.SalvageTotal, st.ReachedTier));
            st.AddSalvage(int.MaxValue, T);
            Assert.Equal(int.MaxValue, st.SalvageTotal); // saturates, no wrap
        }

        [Fact]
        public void TryChoose_EachResult()
        {
            var st = new EvolutionState();
            // Tiers outside 1..4 are rejected as invalid, and tier 1 is not reached while salvage
            // is zero.
            Assert.Equal(ChoiceResult.InvalidTier, st.TryChoose(0, 0));
            Assert.Equal(ChoiceResult.InvalidTier, st.TryChoose(5, 0));
            Assert.Equal(ChoiceResult.TierNotReached, st.TryChoose(1, 0));
            st.AddSalvage(200, T);
            // With 200 salvage, tiers 1 and 2 are both pending. Tier 2 may not be chosen before
            // tier 1, and options 3 and -1 are rejected for tier 1.
            Assert.Equal(ChoiceResult.NotOldestPending, st.TryChoose(2, 0));
            Assert.Equal(ChoiceResult.InvalidOption, st.TryChoose(1, 3));
            Assert.Equal(ChoiceResult.InvalidOption, st.TryChoose(1, -1));
            Assert.Equal(new[] { -1, -1, -1, -1 }, Choices(st)); // rejections change nothing
            // Once tier 1 holds option 2, a second pick for it returns AlreadyChosen and the 2 is
            // kept.
            Assert.Equal(ChoiceResult.Accepted, st.TryChoose(1, 2));
            Assert.Equal(ChoiceResult.AlreadyChosen, st.TryChoose(1, 0));
            Assert.Equal(2, st.GetChoice(1));
            // Tier 2 is now the oldest. Choosing it empties the queue, and OldestPendingTier then
            // reports 0.
            Assert.Equal(ChoiceResult.Accepted, st.TryChoose(2, 0));
            Assert.Equal((0, 0), (st.PendingCount, st.OldestPendingTier));
        }

        [Fact]
        public void LockPlan_CorrectsBadAndMissingTiersAndLocksOnce()
        {
            var st = new EvolutionState();
            // Indexed by tier, slot 0 ignored: tier 2 out of range, tier 3 is -1, tier 4 missing.
            Assert.True(st.LockPlan(new[] { 7, 2, 9, -1 }, out int corrected));
            // Tier 2's 9, tier 3's -1 and the absent tier 4 each become option 0, giving three
            // corrections. Tier 1's 2 is kept, and slot 0's 7 is never read.
            Assert.Equal(3, corrected);
            Assert.Equal(new[] { 2, 0, 0, 0 }, Plan(st));
            // The plan locks only once. A second call returns false and leaves the plan unchanged.
            Assert.False(st.LockPlan(new[] { 0, 1, 1, 1, 1 }, out corrected));
            Assert.Equal(new[] { 2, 0, 0, 0 }, Plan(st));

            var empty = new EvolutionState();
            // A null plan corrects all four tiers to 0 and still locks.
            Assert.True(empty.LockPlan(null, out corrected));
            Assert.Equal(4, corrected);
        }

        [Fact]
        public void InstallPlanned_OldestFirstOnlyWhenLockedAndStopsAtRefusal()
        {
            var st = new EvolutionState();
            st.AddSalvage(400, T);
            Assert.Empty(st.InstallPlanned()); // no plan yet
            st.LockPlan(new[] { -1, 1, 2, 0, 1 }, out _);
            // With tiers 1 to 3 pending and the plan {1, 2, 0, 1}, pending tiers install oldest
            // first and the installed tiers are returned. Tier 4's planned 1 waits until a total
            // of 700 reaches 640.
            Assert.Equal(new List<int> { 1, 2, 3 }, st.InstallPlanned());
            Assert.Equal(new[] { 1, 2, 0, -1 }, Choices(st));
            st.AddSalvage(300, T);
            Assert.Equal(new List<int> { 4 }, st.InstallPlanned());

            // A restored plan with a hole at tier 2: tier 3 must not install past the gap.
            var gap = new EvolutionState();
            // The arguments are total, reached tier, choices and plan. Tier 2's planned -1 stops
            // installation after tier 1.
            gap.ApplySnapshot(400, 3, null, new[] { -1, 1, -1, 2, 0 });
            Assert.Equal(new List<int> { 1 }, gap.InstallPlanned());
            Assert.Equal(new[] { 1, -1, -1, -1 }, Choices(gap));
        }

        [Fact]
        public void DevReplaceChoice_IgnoresOrderButNotBounds()
        {
            var st = new EvolutionState();
            st.AddSalvage(200, T);
            // The dev path sets tier 2 while tier 1 is still pending, skipping the oldest-first
            // rule.
            Assert.True(st.DevReplaceChoice(2, 1)); // tier 1 still pending
            st.TryChoose(1, 0);
            Assert.True(st.DevReplaceChoice(1, 2));
            Assert.Equal(new[] { 2, 1, -1, -1 }, Choices(st));
            // Option -1 clears tier 1, which makes it pending again.
            Assert.True(st.DevReplaceChoice(1, -1));
            Assert.Equal(1, st.OldestPendingTier);
            // An unreached tier, tier 0, and options 3 or -2 are refused, and tier 2 keeps its 1.
            Assert.False(st.DevReplaceChoice(3, 0)); // not reached
            Assert.False(st.DevReplaceChoice(0, 0));
            Assert.False(st.DevReplaceChoice(2, 3));
            Assert.False(st.DevReplaceChoice(2, -2));
            Assert.Equal(1, st.GetChoice(2));
        }

        [Fact]
        public void Reset_ClearsProgressButKeepsThePlan()
        {
            var st = new EvolutionState();
            st.LockPlan(new[] { 0, 2, 1, 0, 2 }, out _);
            st.AddSalvage(400, T);
            st.InstallPlanned();
            // After reset, the total, tier and choices are back to empty, while the plan and its
            // lock survive.
            st.Reset();
            Assert.Equal((0, 0), (st.SalvageTotal, st.ReachedTier));
            Assert.Equal(new[] { -1, -1, -1, -1 }, Choices(st));
            Assert.True(st.PlanLocked);
            Assert.Equal(new[] { 2, 1, 0, 2 }, Plan(st));
        }

        [Fact]
        public void ApplySnapshot_ClampsAndDropsInvalidEntries()
        {
            var st = new EvolutionState();
            // The total -5 clamps to 0 and tier 9 clamps to 4. Choices 7 and -3 for tiers 2 and 3
            // drop to -1, while 1 and 2 survive and slot 0 is skipped. In the three-entry plan,
            // tier 1 gets 2, and tier 2's 5 and the missing tiers stay -1. That one valid entry
            // keeps the plan locked.
            st.ApplySnapshot(-5, 9, new[] { 0, 1, 7, -3, 2 }, new[] { 0, 2, 5 });
            Assert.Equal((0, 4), (st.SalvageTotal, st.ReachedTier));
            Assert.Equal(new[] { 1, -1, -1, 2 }, Choices(st));
            Assert.Equal(new[] { 2, -1, -1, -1 }, Plan(st));
            Assert.True(st.PlanLocked);

            // No valid plan entry: unlocked again so a new plan can be locked.
            st.ApplySnapshot(100, -2, null, new[] { 0, 3, -1, 9, 9 });
            // Tier -2 clamps to 0. Every plan entry is out of range or -1, so the lock is
            // released.
            Assert.Equal((100, 0, false), (st.SalvageTotal, st.ReachedTier, st.PlanLocked));
            Assert.True(st.LockPlan(new[] { 0, 1, 1, 1, 1 }, out _));
        }
    }
}
