/*
 * Checks the report and dev console commands in a booted run, and in a second namespace the
 * verbose warning trace. The report class clears the log before starting a run with the
 * EvolutionCore=2 loadout and skin 1, so the stage-start block written during StartRun is the only
 * one of its kind. Replies picks the command answers out of Unity log lines carrying the Salvager
 * prefix, and Block picks one whole report block by its reason. The trace class hooks a warning
 * into the progress record's change event so that a warning rises from inside the plugin's call
 * stack, then counts the trace lines that follow.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Issue 14: J28 (salvager_report and the SALVAGER REPORT block) and J25 (salvager_god, salvager_classify), driven as
    // examples/Host drives them: a run of its own, the console lines the player types, the log they write.
    [Collection("Booted game")]
    public sealed class ReportTests : IDisposable
    {
        /// <summary>
        /// The dev-command flag is recorded at construction; the J25 tests turn it on and Dispose
        /// writes it back.
        /// </summary>
        private readonly bool devCommands = SalvagerConfig.EnableDevCommands.Value;
        private readonly CharacterBody body;

        public ReportTests()
        {
            PlayerInput.Reset();
            // Clearing before StartRun keeps this run's stage-start block in the log, and only
            // that one.
            LogOutput.Clear();
            Game.StartRun(Loadout("EvolutionCore=2"), skin: 1);
            body = Game.playerBody;
            Assert.True(body);
        }

        public void Dispose()
        {
            PlayerInput.Reset();
            // The report test ends the run itself, so EndRun is called here only while a run is
            // still active.
            if (Run.instance) Game.EndRun();
            Restore(SalvagerConfig.EnableDevCommands, devCommands);
        }

        // What the console's commands replied (the plugin's Reply goes through Debug.Log), since the last Clear.
        private static string[] Replies() => LogOutput.Lines.Where(l => l.StartsWith("[Info   :Unity Log] [Salvager] "))
            .Select(l => l.Substring("[Info   :Unity Log] [Salvager] ".Length)).ToArray();

        /// <summary>
        /// A report is logged as one line with embedded newlines, so the checks below can use
        /// Contains and EndsWith on the whole block. Single fails if that reason's block is missing
        /// or written twice.
        /// </summary>
        private static string Block(string why) => LogOutput.Lines.Single(l => l.StartsWith("[Info   :Salvager] ==== SALVAGER REPORT ") && l.Contains("(" + why + ") ===="));

        [Fact]
        public void J28_SalvagerReport_WritesTheBlockAndSaysSo_AsDoTheStageStartAndTheRunEnd()
        {
            // The stage started before the body spawned, as in the game.
            string stage = Block("stage start: standin");
            // The stage block was written before the body existed, so the player line reports no
            // body.
            Assert.Contains("\n  mod 0.8.2, game build stand-in, this machine is HOST, players 1, stage 1\n", stage);
            Assert.Contains("\n  Player (this machine): no body (dead or between stages)\n", stage);
            Assert.EndsWith("\n==== END SALVAGER REPORT ====", stage);

            SalvagerConfig.EnableDevCommands.Value = true;
            // A dev command that succeeds here answers with an empty reply.
            Assert.Equal("", PlayerCommands.Run("salvager_give_scrap 200"));
            // Holding the special for 0.2 s turns Overdrive on, so the report has a live buff to
            // show.
            PlayerInput.Hold("skill4", true);
            Loop.Run(0.2f);
            PlayerInput.Hold("skill4", false);
            Assert.True(body.HasBuff(SalvagerBuffs.overdriveBuff));
            // The log is cleared so that the next block found is the one the command requested.
            LogOutput.Clear();

            PlayerCommands.Run("salvager_report");
            var hc = body.healthComponent;
            // Option ids are read from EvolutionRules.OptionIds rather than written out, so the
            // expectation follows that table. Health uses the "0" format, which rounds to whole
            // numbers: for example, 110.4 becomes "110".
            string expected = $"  Player (this machine): The Salvager, skin 1, scrap 200, tier 2, upgrades T1={EvolutionRules.OptionIds[1][2]} T2={EvolutionRules.OptionIds[2][0]} T3=- T4=-, "
                + $"overdrive ON, health {hc.health:0}/{hc.fullHealth:0} | host record: scrap 200, tier 2, pending 0\n";
            string requested = Block("requested with salvager_report");
            Assert.Contains("\n  mod 0.8.2, game build stand-in, this machine is HOST, players 1, stage 1\n", requested);
            Assert.Contains("\n" + expected, requested);
            Assert.Equal(new[] { "report written to BepInEx/LogOutput.log (search for SALVAGER REPORT)" }, Replies());
            // With its channel prefix stripped, the block must also appear in LogOutput.log on
            // disk, which shows it reached the log file and not only the in-memory listener.
            Assert.Contains(requested.Substring("[Info   :Salvager] ".Length), File.ReadAllText(Path.Combine(BootedGame.Dir, "BepInEx", "LogOutput.log")));

            // The run's end writes it once more while the run and the body are still there.
            LogOutput.Clear();
            Game.EndRun();
            // The run-end block repeats the same player line, because it is written while the run
            // and the body still exist.
            Assert.Contains("\n" + expected, Block("run end"));
        }

        [Fact]
        public void J25_SalvagerClassify_ListsEachEnemyInReachAsHeavyOrLight_ThenTheCount()
        {
            // Six enemies are spawned. The last one, at 90 m, is outside the default 60 m reach.
            // The variables are checked at the end to confirm they stayed alive.
            var light = Game.SpawnEnemy("Lemurian", 8f);
            var golem = Game.SpawnEnemy("Golem", 15f);
            var titan = Game.SpawnEnemy("Titan", 30f);
            var wisp = Game.SpawnEnemy("Wisp", 12f);
            var boss = Game.SpawnEnemy("Lemurian", 25f, boss: true);
            Game.SpawnEnemy("Lemurian", 90f);
            // One step lets the new bodies register before the command lists them.
            Loop.Step();
            LogOutput.Clear();

            // A dev command: refused while Debug.EnableDevCommands is off.
            PlayerCommands.Run("salvager_classify");
            Assert.Equal(new[] { "dev commands are disabled (config Debug.EnableDevCommands)" }, Replies());

            SalvagerConfig.EnableDevCommands.Value = true;
            LogOutput.Clear();
            PlayerCommands.Run("salvager_classify");
            var replies = Replies();
            // Five enemy lines and then a count. The lines follow spawn order rather than
            // distance: the enemies stand at 8, 15, 30, 12 and 25 m.
            Assert.Equal(6, replies.Length);
            // The ordinary Lemurian is light. The Golem is heavy with a Golem hull, the Titan is
            // heavy as a champion, and the boss Lemurian is heavy only through its boss flag.
            Assert.Matches(@"^  LemurianBody\(Clone\): LIGHT \(hull=Human mass=\d+ champion=False boss=False\)$", replies[0]);
            Assert.Matches(@"^  GolemBody\(Clone\): HEAVY \(hull=Golem mass=\d+ champion=False boss=False\)$", replies[1]);
            Assert.Matches(@"^  TitanBody\(Clone\): HEAVY \(hull=\w+ mass=\d+ champion=True boss=False\)$", replies[2]);
            Assert.Matches(@"^  WispBody\(Clone\): LIGHT \(hull=Human mass=\d+ champion=False boss=False\)$", replies[3]);
            Assert.Matches(@"^  LemurianBody\(Clone\): HEAVY \(hull=Human mass=\d+ champion=False boss=True\)$", replies[4]);
            Assert.Equal("5 enemies within 60 m", replies[5]);
            // Each classification also goes to the plugin's own log channel under a "classify"
            // prefix, with the same detail text as the reply.
            Assert.Contains("[Info   :Salvager] [Salvager] classify GolemBody(Clone): HEAVY" + replies[1].Substring("  GolemBody(Clone): HEAVY".Length), LogOutput.Lines);

            LogOutput.Clear();
            // A 20 m reach keeps only the enemies at 8, 15 and 12 m. The Substring removes the
            // two-space indent and the detail in parentheses before comparing.
            PlayerCommands.Run("salvager_classify 20");
            replies = Replies();
            Assert.Equal(new[] { "LemurianBody(Clone): LIGHT", "GolemBody(Clone): HEAVY", "WispBody(Clone): LIGHT" },
                replies.Take(3).Select(r => r.Substring(2, r.IndexOf(" (") - 2)));
            Assert.Equal("3 enemies within 20 m", replies[3]);
            Assert.True(light && golem && titan && wisp && boss);
        }

        [Fact]
        public void J25_SalvagerGod_StopsTheDamage_AndTheNextOneBringsItBack()
        {
            var enemy = Game.SpawnEnemy("Lemurian", 5f);
            var hc = body.healthComponent;
            // Hit deals 20 damage from the enemy and returns the combined loss of health and
            // barrier, so a hit soaked by barrier still counts as damage.
            float Hit()
            {
                float before = hc.health + hc.barrier;
                hc.TakeDamage(new DamageInfo { damage = 20f, attacker = enemy.gameObject, inflictor = enemy.gameObject, position = body.corePosition, procCoefficient = 1f });
                return before - (hc.health + hc.barrier);
            }

            SalvagerConfig.EnableDevCommands.Value = true;
            // This first hit proves the baseline: without god mode the same hit hurts.
            Assert.True(Hit() > 0f, "an enemy's hit hurts");
            LogOutput.Clear();
            PlayerCommands.Run("salvager_god");
            Assert.Equal(new[] { "god mode ON (this body only)" }, Replies());
            Assert.True(hc.godMode);
            Assert.Equal(0f, Hit());
            // God mode has to last through half a second of simulation, not just the next call.
            Loop.Run(0.5f);
            Assert.Equal(0f, Hit());
            Assert.True(hc.alive);

            LogOutput.Clear();
            PlayerCommands.Run("salvager_god");
            // The same command toggles, so running it again turns god mode off.
            Assert.Equal(new[] { "god mode off (this body only)" }, Replies());
            Assert.False(hc.godMode);
            Assert.True(Hit() > 0f, "the hit hurts again");
        }
    }
}

// Outside the SalvagerMod namespace on purpose: DevLogTrace counts any frame that names "SalvagerMod." as the plugin's, and
// in the game the code below the plugin's (the engine's loop) is not such a frame. So here only the plugin's own frames
// can make a warning "FROM SALVAGER".
namespace LogTraceProbe
{
    // Issue 14: J29, the dev log trace, on since the booted game's .cfg had Debug.VerboseLogging = true at the start.
    [Collection("Booted game")]
    public sealed class LogTraceTests : IDisposable
    {
        /// <summary>
        /// The dev-command flag is recorded here; Dispose writes it back only when it differs.
        /// </summary>
        private readonly bool devCommands = SalvagerConfig.EnableDevCommands.Value;
        /// <summary>
        /// An 8-character random tag makes this test's messages unique, so they can't match log
        /// lines left by earlier tests.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public LogTraceTests()
        {
            PlayerInput.Reset();
            Game.StartRun();
            // The log is cleared after the run starts, so the run's own startup lines aren't
            // counted.
            LogOutput.Clear();
        }

        public void Dispose()
        {
            if (Run.instance) Game.EndRun();
            if (SalvagerConfig.EnableDevCommands.Value != devCommands) SalvagerConfig.EnableDevCommands.Value = devCommands;
        }

        /// <summary>
        /// A trace is one Salvager warning line marked [Trace]. It starts with the given head, and
        /// the captured stack follows after the newline.
        /// </summary>
        private static string[] Traces(string head) => LogOutput.Lines.Where(l => l.StartsWith("[Warning:Salvager] [Salvager][Trace] " + head + "\n")).ToArray();

        [Fact]
        public void J29_APluginWarningIsRepeatedWithItsTrace_AtMostThreeTimes_AndAWatchedTextWhateverRaisedIt()
        {
            Assert.Contains("[Info   :Salvager] [Salvager] dev stack-trace capture enabled for warnings/errors (Debug.VerboseLogging)", SalvagerMod.Tests.Host.BootedGame.BootLog);
            // Both warnings and errors must be set to carry script-only stack traces.
            Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Warning));
            Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Error));

            // A warning raised while the plugin's code runs: its progress record tells a listener of each change.
            string fromPlugin = "scrap listener out of sync " + tag;
            var progress = Game.playerMaster.GetComponent<SalvagerMasterProgress>();
            Action warn = () => Debug.LogWarning(fromPlugin);
            // Hooking the warning to onChanged makes every award raise it from within the plugin's
            // own call stack.
            progress.onChanged += warn;
            try
            {
                SalvagerConfig.EnableDevCommands.Value = true;
                for (int i = 0; i < 5; i++) PlayerCommands.Run("salvager_give_scrap 1");
            }
            finally { progress.onChanged -= warn; }
            // All five warnings are still logged plainly, but the next check finds only three
            // traces, which is the cap.
            Assert.Equal(5, LogOutput.Lines.Count(l => l.StartsWith("[Warning:Unity Log] " + fromPlugin + "\n")));
            var traces = Traces("FROM SALVAGER Warning: " + fromPlugin);
            Assert.Equal(3, traces.Length);
            // Every trace has to include both the award and the console command frame that led to
            // it.
            Assert.All(traces, t => Assert.Contains("\nSalvagerMod.Progression.SalvagerMasterProgress:Award ()", t));
            Assert.All(traces, t => Assert.Contains("\nSalvagerMod.DevTools.SalvagerCommands:CCGiveScrap ()", t));

            // A watched text is caught whatever raised it (here this test's own code), and a plain one from outside isn't.
            LogOutput.Clear();
            string watched = "Invalid Layer Index '-1' " + tag, plain = "Layer index out of range " + tag;
            Debug.LogWarning(watched);
            Debug.LogError(plain);
            Assert.Single(Traces("watched Warning: " + watched));
            // The watched text is traced even though the test's own method raised it, and that
            // method shows in the trace frames.
            Assert.Contains("\nLogTraceProbe.LogTraceTests:J29_", Traces("watched Warning: " + watched)[0]);
            Assert.DoesNotContain(LogOutput.Lines, l => l.Contains("[Trace]") && l.Contains(plain));
            // The plain error raised from outside the plugin gets no trace but is still logged as
            // a normal error.
            Assert.Contains(LogOutput.Lines, l => l.StartsWith("[Error  :Unity Log] " + plain + "\n"));
        }
    }
}
