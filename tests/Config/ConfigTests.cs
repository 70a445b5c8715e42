/*
 * Each test runs SalvagerConfig.Init against a .cfg in its own temporary directory, either from
 * scratch or on lines written first. It then checks the file text, the entry values, the derived
 * settings objects and the log. The Init helper clears the log before Init, so Logged sees only
 * what that run wrote. It also flips ShowHud and back, so settings cached by an earlier test are
 * rebuilt from this file. The tests cover writing and reading back every setting, stepping an old
 * file through the migrations it lacks, clamping and the threshold fallback, dropping cached
 * settings on any change, and a second Init on the same file.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using Xunit;

namespace SalvagerMod.Tests.Config
{
    // SalvagerConfig keeps its entries and caches in statics; tests that Init it share this collection.
    [Collection("SalvagerConfig statics")]
    public class SalvagerConfigTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "salvager-config-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every Init within one test reopens this same file inside the test's own directory.
        /// </summary>
        private string CfgPath => Path.Combine(dir, "com.zenlavex.salvager.cfg");

        public SalvagerConfigTests()
        {
            Directory.CreateDirectory(dir);
            LogOutput.ToConsole = false;
            Log.Init(new ManualLogSource("Salvager"));
        }

        public void Dispose() => Directory.Delete(dir, true);

        // A fresh ConfigFile on the given .cfg lines (none: no file yet), with SalvagerConfig.Init run on it.
        private ConfigFile Init(params string[] cfgLines)
        {
            // The lines are written before the ConfigFile opens, so Init reads them as a file that
            // already exists.
            if (cfgLines.Length > 0) File.WriteAllLines(CfgPath, cfgLines);
            // The log is cleared first, so Logged sees only what this Init writes.
            LogOutput.Clear();
            var cfg = new ConfigFile(CfgPath, false);
            SalvagerConfig.Init(cfg);
            // Init keeps settings cached from an earlier Init (the plugin runs it once); a change drops them.
            SalvagerConfig.ShowHud.Value = !SalvagerConfig.ShowHud.Value;
            // Two flips leave ShowHud at the value read from the file, but each one is a change,
            // so the caches are dropped without any setting being altered.
            SalvagerConfig.ShowHud.Value = !SalvagerConfig.ShowHud.Value;
            return cfg;
        }

        /// <summary>
        /// This matches a substring of any line logged since the last Clear.
        /// </summary>
        private static bool Logged(string text) => LogOutput.Lines.Any(l => l.Contains(text));

        [Fact]
        public void Init_WritesTheCfgWithEverySetting_AndReadsItBack()
        {
            Init();

            string text = File.ReadAllText(CfgPath);
            Assert.Contains("[Balance.ReclamationHarpoon]", text);
            // The newline endings are part of the match, so this pins the exact layout: type,
            // default 125, then the value.
            Assert.Contains("# Setting type: Single\n# Default value: 125\nRangeMeters = 125\n", text);
            Assert.Contains("ToggleSelector = V\n", text);
            Assert.Contains("# Acceptable value range: From 0 to 25\nPostureHunch = 10\n", text);
            Assert.Contains("# Acceptable values: ConceptModel, HandoffPreview, M1Preview, Blockout\nModelSource = HandoffPreview\n", text);
            Assert.Contains("ConfigVersion = 6\n", text);

            // Replace does nothing when the text is missing, so this edit takes hold only while
            // the written default is 70,190,390,640. The asserts that follow therefore also catch
            // a change to that default.
            File.WriteAllText(CfgPath, text.Replace("TierThresholds = 70,190,390,640", "TierThresholds = 10,20,30,40"));
            Init();
            Assert.Equal(new[] { 10, 20, 30, 40 }, SalvagerConfig.Evolution.tierThresholds);
            // The edit left RangeMeters alone, so it reads back as the default 125.
            Assert.Equal(125f, SalvagerConfig.HarpoonRange.Value);
        }

        [Fact]
        public void Init_MigratesUnchangedOldDefaults_FromTheFileVersionOn()
        {
            // As 0.6.x wrote it: migrations 1 and 2 done, harpoon range at its 0.6.0 default.
            Init("[Internal]", "ConfigVersion = 2",
                "[Balance.ReclamationHarpoon]", "RangeMeters = 75", "LightPullSpeed = 33",
                "[Balance.SiegeCore]", "DirectDamageCoefficient = 9",
                "[Balance.Abilities.Thrusters]", "Charges = 2");

            Assert.Equal(125f, SalvagerConfig.HarpoonRange.Value);       // migration 3: 75 -> 125
            Assert.Equal(33f, SalvagerConfig.PullSpeed.Value);           // the player's own value stays
            Assert.Equal(9f, SalvagerConfig.SiegeDirect.Value);          // migration 1 is behind this file
            Assert.Equal(1, SalvagerConfig.AbThrusterCharges.Value);     // migration 4: 2 charges -> 1
            // The version is raised to 6 both in the entry and in the saved file.
            Assert.Equal(6, SalvagerConfig.ConfigVersion.Value);
            Assert.Contains("ConfigVersion = 6\n", File.ReadAllText(CfgPath));
            Assert.True(Logged("config Balance.ReclamationHarpoon.RangeMeters: old default 75 -> new default 125"));
            Assert.False(Logged("config migration 2"), "a migration the file already had ran again");
        }

        [Fact]
        public void Settings_ClampOutOfRangeValues_AndFallBackOnBadThresholds()
        {
            Init("[Internal]", "ConfigVersion = 6",
                "[Balance.ReclamationHarpoon]", "RangeMeters = 9999",
                "[Balance.Abilities.Thrusters]", "Charges = 0",
                "[Evolution]", "TierThresholds = 90,40,300,600");

            // The entry keeps 9999 as read; only the Harpoon settings object clamps it, here to
            // 250.
            Assert.Equal(9999f, SalvagerConfig.HarpoonRange.Value);
            Assert.Equal(250f, SalvagerConfig.Harpoon.rangeMeters);
            // A charge count of 0 in the file comes out as 1 in the Abilities settings.
            Assert.Equal(1, SalvagerConfig.Abilities.thrusterCharges);
            // Because 90 then 40 is not strictly increasing, the whole list falls back to the
            // defaults rather than being partly kept.
            Assert.Equal(EvolutionSettings.DefaultThresholds, SalvagerConfig.Evolution.tierThresholds);
            Assert.True(Logged("Invalid Evolution.TierThresholds '90,40,300,600' (values must be strictly increasing)"));
        }

        [Fact]
        public void ChangingASetting_DropsEveryCachedSettingsObject()
        {
            Init();
            HarpoonSettings harpoon = SalvagerConfig.Harpoon;
            AbilitySettings abilities = SalvagerConfig.Abilities;
            EvolutionSettings evolution = SalvagerConfig.Evolution;
            // With no change in between, the property hands back the same cached object.
            Assert.Same(harpoon, SalvagerConfig.Harpoon);

            // Only one entry changes, yet all three settings objects below are rebuilt, not just
            // the harpoon's.
            SalvagerConfig.HarpoonRange.Value = 90f;

            Assert.NotSame(harpoon, SalvagerConfig.Harpoon);
            Assert.Equal(90f, SalvagerConfig.Harpoon.rangeMeters);
            Assert.NotSame(abilities, SalvagerConfig.Abilities);
            Assert.NotSame(evolution, SalvagerConfig.Evolution);
            // The new value is also saved to the .cfg at once.
            Assert.Contains("RangeMeters = 90\n", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void InitTwiceOnOneFile_KeepsTheEntriesAndRunsNoMigrationAgain()
        {
            // The helper is used here so caches from earlier tests are dropped before range is
            // taken.
            ConfigFile cfg = Init();
            ConfigEntry<float> range = SalvagerConfig.HarpoonRange;
            range.Value = 40f; // the 0.5.x default, which migration 2 would move
            // The log is cleared after the first Init, so only the second Init's lines are
            // checked.
            LogOutput.Clear();

            // This calls Init directly, not through the helper, so nothing flips ShowHud between
            // the two runs.
            SalvagerConfig.Init(cfg);

            // The second Init keeps the entry object bound by the first, and that entry still
            // holds 40.
            Assert.Same(range, SalvagerConfig.HarpoonRange);
            Assert.Equal(40f, SalvagerConfig.HarpoonRange.Value);
            Assert.False(Logged("config migration"));
        }
    }
}
