/*
 * Tests the view models that turn progression numbers into HUD text and drive the upgrade picker.
 * EvolutionHudModel.Build formats the scrap, tier, fill and next-upgrade rows. InstalledBanner,
 * ReadyBanner and HoldSeconds shape the banners. EvolutionSelectorModel is a small state machine
 * that opens the picker, holds a highlight, sends one request at a time, and resolves it from
 * server snapshots or a timeout.
 */
using SalvagerMod.UI;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class EvolutionHudModelTests
    {
        private static readonly int[] T = { 70, 190, 390, 640 };

        [Fact]
        public void Build_ProgressRowsBetweenTierThresholds()
        {
            // Fill runs from the current tier's threshold to the next one: 35 of 0..70 is 0.5, and
            // 500 at tier 3 is (500−390)/(640−390) = 110/250. An empty name shows "waiting for
            // loadout...".
            var r = EvolutionHudModel.Build(35, 0, T, true, "Shredder", null);
            Assert.Equal((false, "SCRAP 35 / 70", "TIER 00", 0.5f), (r.isMax, r.topLeft, r.topRight, r.fill));
            Assert.Equal(("NEXT:", "Shredder", "70"), (r.bottomLabel, r.bottomValue, r.bottomRight));
            r = EvolutionHudModel.Build(500, 3, T, true, "", null);
            Assert.Equal(("SCRAP 500 / 640", "TIER 03", "waiting for loadout..."), (r.topLeft, r.topRight, r.bottomValue));
            Assert.Equal(110f / 250f, r.fill, 4);
            // (290−190)/(390−190) = 0.5. With the fourth argument false, the next-upgrade row is
            // null.
            r = EvolutionHudModel.Build(290, 2, T, false, "X", null);
            Assert.Equal(0.5f, r.fill, 4);
            Assert.Null(r.bottomLabel);
            Assert.Null(r.bottomValue);
        }

        [Fact]
        public void Build_ClampsInputsFillAndMaxTier()
        {
            // A total below the tier's threshold gives 0, and equal thresholds leave no span,
            // giving 1.
            Assert.Equal(0f, EvolutionHudModel.Build(10, 2, T, false, null, null).fill); // below the tier's threshold
            Assert.Equal(1f, EvolutionHudModel.Build(80, 2, new[] { 70, 80, 80, 90 }, false, null, null).fill); // no span
            // Negative inputs clamp to 0 and tier 0, and a null table still shows 70 as the
            // target. With the two-entry table {5, 6} at tier 1, the target shown is 190.
            var r = EvolutionHudModel.Build(-5, -2, null, false, null, null);
            Assert.Equal(("SCRAP 0 / 70", "TIER 00", 0f), (r.topLeft, r.topRight, r.fill));
            Assert.Equal("SCRAP 100 / 190", EvolutionHudModel.Build(100, 1, new[] { 5, 6 }, false, null, null).topLeft);

            // Tier 7 clamps to the apex. The rows become fixed text and the name is ignored, while
            // the last argument, when given, replaces the top-left title.
            r = EvolutionHudModel.Build(900, 7, T, true, "ignored", null);
            Assert.Equal((true, "APEX RECLAIMER", "900 SCRAP", 1f, "MAX EVOLUTION"), (r.isMax, r.topLeft, r.topRight, r.fill, r.bottomLabel));
            Assert.Null(r.bottomValue);
            Assert.Equal("Prime", EvolutionHudModel.Build(640, 4, T, false, null, "Prime").topLeft);
        }

        [Fact]
        public void Banners_NameMoreDescriptionAndHold()
        {
            // The name is upper-cased, and three installs show "+2 MORE". The description loses
            // its tags and its runs of whitespace.
            var b = EvolutionHudModel.InstalledBanner(3, "Shoulder Tesla", 3, "<color=#f80>Chains</color>\n  to  <b>4</b> foes");
            Assert.Equal(("UPGRADE INSTALLED", "TIER 03", "SHOULDER TESLA", "+2 MORE", true), (b.header, b.tierLabel, b.name, b.more, b.showCheck));
            Assert.Equal("Chains to 4 foes", b.description);
            Assert.Equal(8f, EvolutionHudModel.HoldSeconds(b));

            // Tier -1 shows as 00 and a null name becomes UNKNOWN UPGRADE. A count of 1 adds no
            // "MORE", and markup with nothing visible leaves no description, with a shorter hold
            // of 3.6 s against 8 s.
            b = EvolutionHudModel.InstalledBanner(-1, null, 1, "<b> </b>\n");
            Assert.Equal(("TIER 00", "UNKNOWN UPGRADE", (string)null, (string)null), (b.tierLabel, b.name, b.more, b.description));
            Assert.Equal(3.6f, EvolutionHudModel.HoldSeconds(b));
            Assert.Null(EvolutionHudModel.InstalledBanner(1, "A", 0).more);

            // The key name is upper-cased into the prompt, and no check mark is shown.
            b = EvolutionHudModel.ReadyBanner(2, "F2");
            Assert.Equal(("EVOLUTION READY", "TIER 02", "PRESS F2 TO CHOOSE", false), (b.header, b.tierLabel, b.name, b.showCheck));
        }
    }

    public class EvolutionSelectorModelTests
    {
        [Fact]
        public void ToggleHighlightAndConfirm_Guards()
        {
            var m = new EvolutionSelectorModel();
            // With no pending tier, Toggle refuses to open, and Close and Confirm do nothing. Once
            // open, a highlight outside 0..2 is ignored and Confirm needs a highlight first.
            Assert.Equal(SelectorEvent.NothingPending, m.Toggle(0));
            Assert.Equal(SelectorEvent.None, m.Close());
            Assert.Equal(SelectorEvent.None, m.Confirm(0f));
            Assert.Equal(SelectorEvent.Opened, m.Toggle(1));
            Assert.Equal(SelectorEvent.None, m.SetHighlight(3));
            Assert.Equal(SelectorEvent.NeedHighlight, m.Confirm(0f));
            Assert.Equal(SelectorEvent.Highlighted, m.SetHighlight(2));
            // The time passed to Confirm starts the wait. The awaited tier and option are stored,
            // and a second Confirm reports Busy.
            Assert.Equal(SelectorEvent.RequestSent, m.Confirm(10f));
            Assert.Equal((true, 1, 2), (m.AwaitingServer, m.AwaitTier, m.AwaitOption));
            Assert.Equal(SelectorEvent.None, m.SetHighlight(0)); // locked while awaiting
            Assert.Equal(SelectorEvent.Busy, m.Confirm(11f));

            // Closing clears the highlight, but the request stays outstanding.
            Assert.Equal(SelectorEvent.Closed, m.Toggle(1));
            Assert.Equal((false, -1, true), (m.IsOpen, m.Highlight, m.AwaitingServer)); // request stays outstanding
            Assert.Equal(SelectorEvent.None, m.SetHighlight(1));

            // The request was sent at 10 with a 5 s timeout. 15 is not yet past and 15.01 is,
            // which clears the wait. Later ticks report nothing.
            Assert.Equal(SelectorEvent.None, m.Tick(15f, 5f));
            Assert.Equal(SelectorEvent.NoConfirmation, m.Tick(15.01f, 5f)); // strictly after the timeout
            Assert.False(m.AwaitingServer);
            Assert.Equal(SelectorEvent.None, m.Tick(30f, 5f));
        }

        [Fact]
        public void OnSnapshot_InstalledAdvancedAndAllResolved()
        {
            var m = new EvolutionSelectorModel();
            m.Toggle(1);
            m.SetHighlight(1);
            m.Confirm(0f);
            // The arguments are the oldest pending tier and the awaited tier's choice. -1 means
            // not yet chosen.
            Assert.Equal(SelectorEvent.None, m.OnSnapshot(1, -1)); // not chosen yet
            // Installed wins over the tier change, which still moves the view on.
            Assert.Equal(SelectorEvent.Installed, m.OnSnapshot(2, 0));
            Assert.Equal((false, 2, -1), (m.AwaitingServer, m.ShownTier, m.Highlight));

            m.SetHighlight(2);
            // With no request outstanding, a new oldest tier reports Advanced and clears the
            // highlight. The same tier again reports nothing, and tier 0 closes the picker with
            // AllResolved.
            Assert.Equal(SelectorEvent.Advanced, m.OnSnapshot(3, -1));
            Assert.Equal(-1, m.Highlight);
            Assert.Equal(SelectorEvent.None, m.OnSnapshot(3, -1));
            Assert.Equal(SelectorEvent.AllResolved, m.OnSnapshot(0, -1));
            Assert.Equal((false, 0), (m.IsOpen, m.ShownTier));
            // Closed: the shown tier is tracked but Advanced is not reported.
            Assert.Equal(SelectorEvent.None, m.OnSnapshot(2, -1));
            Assert.Equal(2, m.ShownTier);

            // An install that also resolves everything reports Installed and closes.
            m.Toggle(4);
            m.SetHighlight(0);
            m.Confirm(0f);
            Assert.Equal(SelectorEvent.Installed, m.OnSnapshot(0, 2));
            Assert.Equal((false, false), (m.IsOpen, m.AwaitingServer));
        }
    }
}
