/*
 * Plays the HUD and the manual evolution picker through PlayerCommands text lines (wait, press,
 * screen and the dev commands) and reads the drawn labels back from Gui.lastFrame in draw order.
 * Field initializers take a snapshot of four config values before the constructor enables dev
 * commands and before the tests change the picker, HUD visibility and scale. Dispose ends the run
 * and writes the snapshots back, so later classes in the same xUnit collection see the settings
 * they started with. Classes in one collection don't run in parallel, which lets these tests
 * change shared config.
 */
using System;
using System.Linq;
using RoR2.UI;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Issue 12: the HUD (J23) and the manual evolution picker with its input guards (J16), played as from examples/Host:
    // salvager_give_scrap, press, wait and the recorded screen.
    [Collection("Booted game")]
    public sealed class HudTests : IDisposable
    {
        /// <summary>
        /// These snapshots are taken when the test class is constructed, before any test changes
        /// the values; Dispose restores from them.
        /// </summary>
        private readonly bool devCommands = SalvagerConfig.EnableDevCommands.Value;
        private readonly bool manualPicker = SalvagerConfig.ManualEvolutionPicker.Value;
        private readonly bool showHud = SalvagerConfig.ShowHud.Value;
        private readonly float hudScale = SalvagerConfig.HudScale.Value;

        public HudTests()
        {
            PlayerInput.Reset();
            SalvagerConfig.EnableDevCommands.Value = true;
        }

        public void Dispose()
        {
            Game.EndRun();
            Restore(SalvagerConfig.EnableDevCommands, devCommands);
            Restore(SalvagerConfig.ManualEvolutionPicker, manualPicker);
            Restore(SalvagerConfig.ShowHud, showHud);
            Restore(SalvagerConfig.HudScale, hudScale);
        }

        /// <summary>
        /// This returns the command's text reply, which the screen check compares directly.
        /// </summary>
        private static string Play(string line) => PlayerCommands.Run(line);

        /// <summary>
        /// Labels come in the order they were drawn in the last frame, and the Take and Skip checks
        /// below depend on that order.
        /// </summary>
        private static string[] Labels() => Gui.lastFrame.Where(d => d.kind == GuiDrawKind.Label).Select(d => d.text).ToArray();

        /// <summary>
        /// First throws when no label has exactly this text, so a missing label fails the test.
        /// </summary>
        private static GuiDraw Label(string text) => Gui.lastFrame.First(d => d.kind == GuiDrawKind.Label && d.text == text);

        [Fact]
        public void J23_AfterAnAward_TheHudShowsScrapTierBarNext_AndTheInstalledBanner_ScaledOrHiddenByTheSettings()
        {
            Game.StartRun();
            Play("wait 0.2");
            // Before any award the HUD shows the scrap count against the first threshold, a
            // two-digit tier, the next upgrade, and the threshold on its own.
            Assert.Equal(new[] { "SCRAP 0 / 70", "TIER 00", "NEXT: Shredder Core", "70" }, Labels());

            // 80 scrap passes the first threshold of 70, so tier 1 is installed and the next
            // threshold becomes 190.
            Play("salvager_give_scrap 80");
            Play("wait 0.5");
            var labels = Labels();
            Assert.Equal(new[] { "SCRAP 80 / 190", "TIER 01", "NEXT: Accelerated Feed", "190" }, labels.Take(4));
            Assert.Equal(new[] { "UPGRADE INSTALLED", "TIER 01", "SHREDDER CORE" }, labels.Skip(4).Take(3));
            Assert.StartsWith("Six-barrel rotary cannon.", labels[7]);
            // The bar: a 408-wide track, filled (80 - 70) / (190 - 70) of it.
            var bars = Gui.lastFrame.Where(d => d.kind == GuiDrawKind.Texture && d.rect.height == 5f).ToArray();
            Assert.Equal(408f, bars[0].rect.width);
            Assert.InRange(bars[1].rect.width, 408f * 10f / 120f - 0.5f, 408f * 10f / 120f + 0.5f);

            // Twice the scale, twice the size; then the HUD off draws nothing.
            Rect scrap = Label("SCRAP 80 / 190").rect;
            SalvagerConfig.HudScale.Value = 2f;
            Play("wait 0.1");
            Assert.Equal(scrap.height * 2f, Label("SCRAP 80 / 190").rect.height, 3);
            SalvagerConfig.ShowHud.Value = false;
            Play("wait 0.1");
            Assert.Empty(Gui.lastFrame);
            // With the HUD off, the frame is empty and the screen command reports that nothing was
            // drawn.
            Assert.Equal("nothing drawn", Play("screen"));
            SalvagerConfig.ShowHud.Value = true;

            // The banner holds 8 s (it has a description), then goes; the apex shows MAX EVOLUTION.
            Play("wait 9");
            Assert.DoesNotContain("UPGRADE INSTALLED", Labels());
            Play("salvager_give_scrap 1000");
            Play("wait 0.5");
            Assert.Contains("MAX EVOLUTION", Labels());
            Assert.Contains("+2 MORE", Labels());
        }

        [Fact]
        public void J16_ThePicker_OpensHighlightsAndConfirmsThroughTheServer_AndSaysInstalled()
        {
            // The manual picker is switched on before the run starts.
            SalvagerConfig.ManualEvolutionPicker.Value = true;
            Game.StartRun();
            Play("wait 0.2");
            Play("press V");
            // Pressing V before any award shows only a not-ready message instead of opening cards.
            Assert.Contains("No evolution ready yet", Labels());

            Play("salvager_give_scrap 80");
            Play("wait 0.5");
            // The ready prompt takes the last three labels of the frame.
            Assert.Equal(new[] { "EVOLUTION READY", "TIER 01", "PRESS V TO CHOOSE" }, Labels().Skip(Labels().Length - 3));

            Play("press V");
            // Cards are recognised as labels that start with "[" and contain "] ".
            var cards = Labels().Where(t => t.StartsWith("[") && t.Contains("] ")).ToArray();
            Assert.Equal(new[] { "[1] Shredder Core", "[2] Siege Core", "[3] Arc Core" }, cards.Take(3));

            Play("press Return");
            // Confirming before anything is highlighted is refused with a hint.
            Assert.Contains("Highlight an upgrade first (1/2/3)", Labels());
            Play("press Alpha2");
            // Alpha2 highlights the second card, which is then drawn with a "> " marker.
            Assert.Contains("> [2] Siege Core", Labels());

            LogOutput.Clear();
            Play("press Return");
            Play("wait 0.2");
            // The server log reports option 1 for the card shown as [2], so choices are indexed
            // from zero; GetChoice for tier 1 returning 1 confirms the same stored index.
            Assert.Contains(LogOutput.Lines, l => l.Contains("choice request from body 'SalvagerR27Body(Clone)': tier 1 option 1 (PRIMARY_SIEGE) -> Accepted"));
            Assert.Equal(1, Networker.GetChoice(1));
            Assert.Contains("INSTALLED: Siege Core", Labels());
            Assert.DoesNotContain("[2] Siege Core", Labels());
            // After the install, the Evolution state machine is back to idle.
            Assert.IsType<EntityStates.Idle>(RoR2.EntityStateMachine.FindByCustomName(Game.playerBody.gameObject, "Evolution").state);
        }

        [Fact]
        public void J16_WhileTheSelectorIsOpen_ReturnOpensNoChat_AndEscapeClosesItWithoutPausing()
        {
            SalvagerConfig.ManualEvolutionPicker.Value = true;
            Game.StartRun();
            Play("salvager_give_scrap 80");
            Play("wait 0.5");

            // Without the selector, Return opens the chat and the HUD ignores V meanwhile.
            Play("press Return");
            Assert.True(ChatBox.IsActive);
            Play("press V");
            Assert.DoesNotContain("[1] Shredder Core", Labels());
            Play("press Return");
            Assert.False(ChatBox.IsActive);

            Play("press V");
            Assert.Contains("[1] Shredder Core", Labels());
            LogOutput.Clear();
            // While the selector is open, Return stays with the picker and opens no chat, and
            // Escape closes the picker without pausing. The log was cleared first so that any chat
            // or pause line would show.
            Play("press Return");
            Assert.False(ChatBox.IsActive);
            Play("press Escape");
            Assert.False(RoR2.PauseManager.isPaused);
            Assert.DoesNotContain("[1] Shredder Core", Labels());
            Assert.DoesNotContain(LogOutput.Lines, l => l.Contains("[chat]") || l.Contains("[pause]"));

            // Later, Escape pauses (the HUD hides) and again resumes.
            Play("wait 0.5");
            Play("press Escape");
            Assert.True(RoR2.PauseManager.isPaused);
            Assert.Empty(Gui.lastFrame);
            Play("press Escape");
            Assert.False(RoR2.PauseManager.isPaused);
        }
    }
}
