using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;
using Xunit.Abstractions;

namespace SalvagerMod.Tests.Host
{
    // The plugin booted once per test process as examples/Host boots it (StandIn.Game.Boot), in a temp game folder whose
    // .cfg a player edited before the start: Debug.VerboseLogging on (for J5) and Visuals.PostureHunch 12.
    public sealed class BootedGame
    {
        private static readonly object gate = new object();

        public static string Dir { get; private set; }
        public static string CfgPath => Path.Combine(Dir, "BepInEx", "config", "com.zenlavex.salvager.cfg");
        /// <summary>The log lines written by the boot (later tests may clear StandIn.LogOutput).</summary>
        public static string[] BootLog { get; private set; }

        public BootedGame() => Ensure();

        public static void Ensure()
        {
            lock (gate)
            {
                if (Game.booted) return;
                Dir = Path.Combine(Path.GetTempPath(), "salvager-host-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
                File.WriteAllLines(CfgPath, new[] { "[Debug]", "VerboseLogging = true", "[Visuals]", "PostureHunch = 12" });
                LogOutput.ToConsole = false;
                LogOutput.Clear();
                Game.Boot(Dir, typeof(SalvagerPlugin).Assembly.Location);
                BootLog = LogOutput.Lines;
            }
        }
    }

    [CollectionDefinition("Booted game")]
    public class BootedGameCollection : ICollectionFixture<BootedGame>
    {
    }

    // Runs the booted game's collection before every other one (the others may Init SalvagerConfig on their own files
    // or reset the loop, which would take the booted plugin's prefabs away).
    public sealed class BootedGameFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
            => testCollections.OrderBy(c => c.DisplayName == "Booted game" ? 0 : 1);
    }
}
