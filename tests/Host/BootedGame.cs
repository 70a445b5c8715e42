using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using SalvagerMod.Network;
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

    // What the tests of the booted game do as examples/Host does it: a run from a loadout, console lines, enemies, and what
    // the bodies and the log show.
    internal static class Host
    {
        // The loadout ("EvolutionCore=1,EvolutionMod=2"), as --loadout gives it, as the choices Game.StartRun takes.
        public static Dictionary<string, int> Loadout(string loadout)
        {
            var choices = new Dictionary<string, int>();
            foreach (string pair in (loadout ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                choices[pair.Split('=')[0]] = int.Parse(pair.Split('=')[1]);
            return choices;
        }

        // A run with the loadout, 0.2 s in; the log then holds what followed.
        public static CharacterBody Start(string loadout = "")
        {
            Game.StartRun(Loadout(loadout));
            Loop.Run(0.2f);
            LogOutput.Clear();
            return Game.playerBody;
        }

        // A console line the player types, which must not answer an error.
        public static string Play(string line)
        {
            string reply = PlayerCommands.Run(line);
            Assert.False(reply.StartsWith("error"), reply);
            return reply;
        }

        public static CharacterBody Spawn(string enemy, float distance)
        {
            var body = Game.SpawnEnemy(enemy, distance);
            Loop.Step();
            return body;
        }

        public static void Restore<T>(ConfigEntry<T> entry, T value)
        {
            if (!Equals(entry.Value, value)) entry.Value = value;
        }

        // The name of the state the body's machine ("Body", "Weapon", "Weapon2") is in.
        public static string State(CharacterBody body, string machine)
            => EntityStateMachine.FindByCustomName(body.gameObject, machine).state?.GetType().Name;

        public static string[] Log(string part) => LogOutput.Lines.Where(l => l.Contains(part)).ToArray();

        public static SalvagerEvolutionNetworker Networker => Game.playerBody.GetComponent<SalvagerEvolutionNetworker>();

        // The player kills it outright (what the skills' DamageInfo carries, with a damage no body survives).
        public static void Kill(CharacterBody victim)
            => victim.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = Game.playerBody.gameObject, position = victim.corePosition });

        public static float[] Gaps(IEnumerable<float> times) => times.Zip(times.Skip(1), (a, b) => b - a).ToArray();
    }

    // What a test of a run sets up and puts back: PlayerInput reset, the damage events handed to the recorder (if any) while
    // the test runs; then the recorder let go, PlayerInput reset, the run ended and the config entries back to their values.
    internal sealed class TestScope : IDisposable
    {
        private readonly Action<DamageReport> record;
        private readonly (ConfigEntryBase entry, object value)[] saved;

        public TestScope(Action<DamageReport> record = null, params ConfigEntryBase[] entries)
        {
            saved = entries.Select(e => (e, e.BoxedValue)).ToArray();
            PlayerInput.Reset();
            this.record = record;
            if (record != null) GlobalEventManager.onServerDamageDealt += record;
        }

        public void Dispose()
        {
            if (record != null) GlobalEventManager.onServerDamageDealt -= record;
            PlayerInput.Reset();
            Game.EndRun();
            foreach (var (entry, value) in saved)
                if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
        }
    }
}
