/*
 * Writes a diagnostic snapshot of every connected player's Salvager progression to the BepInEx
 * log, both on the salvager_report console command and automatically at each stage start and run
 * end. Write builds one block: a header with this machine's network role, the player count and the
 * stage. One line per player follows, giving body, Scrap, tier, per-tier upgrade choices,
 * overdrive and health, plus the host's own progression record where available. Any exception
 * while gathering is caught and logged as a warning.
 */
using System;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.DevTools
{
    /// <summary>
    /// Multiplayer diagnostics: writes one readable block per salvager_report run into
    /// BepInEx/LogOutput.log with every player's body, Scrap, tier, chosen upgrades and skin, plus
    /// one at each stage start and run end so a session can be lined up with the game's own log. The client
    /// log and the host's log are separate files; running salvager_report on each machine gives both
    /// sides' accounting side by side, which is what the multiplayer check needs.
    /// </summary>
    public static class SalvagerReport
    {
        private static bool installed;

        public static void Init()
        {
            // Idempotent, so the stage and run handlers are subscribed only once no matter how
            // often Init runs.
            if (installed) return;
            installed = true;
            Stage.onStageStartGlobal += stage =>
                Write("stage start: " + (stage && stage.sceneDef ? stage.sceneDef.cachedName : "?"));
            Run.onRunDestroyGlobal += run => Write("run end");
        }

        /// <summary>
        /// The ConCommand attribute registers this method as a console command; its arguments are
        /// ignored.
        /// </summary>
        [ConCommand(commandName = "salvager_report", flags = ConVarFlags.None, helpText = "salvager_report : write a multiplayer diagnostics snapshot (players, each Salvager's Scrap, tier, upgrades, skin) to LogOutput.log")]
        private static void CCReport(ConCommandArgs args)
        {
            Write("requested with salvager_report");
            Debug.Log("[Salvager] report written to BepInEx/LogOutput.log (search for SALVAGER REPORT)");
        }

        public static string PlayerName(NetworkUser user)
        {
            if (!user) return "?";
            string n = null;
            // A failing userName lookup is swallowed so the fallbacks below still produce a name.
            try { n = user.userName; } catch (Exception) { }
            if (string.IsNullOrEmpty(n) && user.localUser != null && user.localUser.userProfile != null) n = user.localUser.userProfile.name;
            // The last resort is the 1-based position in the user list, e.g. the third user
            // becomes "player 3"; a user not in the list would give "player 0".
            if (string.IsNullOrEmpty(n)) n = "player " + (NetworkUser.readOnlyInstancesList.IndexOf(user) + 1);
            return n;
        }

        /// <summary>One report: a header with the run and session state, then one line per player.</summary>
        public static void Write(string why)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Server and client both active means a hosting player, server alone a dedicated
                // server, and neither means no network session.
                string side = NetworkServer.active ? (NetworkClient.active ? "HOST" : "SERVER") : (NetworkClient.active ? "CLIENT" : "OFFLINE");
                sb.AppendLine($"==== SALVAGER REPORT {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({why}) ====");
                // Stage is stageClearCount + 1, so the first stage reports 1; 0 means no run is
                // active.
                sb.AppendLine("  mod " + SalvagerPlugin.MODVERSION + ", game build " + RoR2Application.GetBuildId() + ", this machine is " + side + ", " +
                              $"players {NetworkUser.readOnlyInstancesList.Count}, stage {(Run.instance ? Run.instance.stageClearCount + 1 : 0)}");

                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                {
                    CharacterMaster master = user ? user.master : null;
                    CharacterBody body = master ? master.GetBody() : null;
                    string who = PlayerName(user) + (user && user.isLocalPlayer ? " (this machine)" : "");
                    // Players without a body get a short reason line and no Salvager details.
                    if (!body)
                    {
                        sb.AppendLine("  " + who + ": " + (master ? "no body (dead or between stages)" : "no master"));
                        continue;
                    }

                    Network.SalvagerEvolutionNetworker net = body.GetComponent<Network.SalvagerEvolutionNetworker>();
                    // A body without the evolution networker belongs to another survivor, so only
                    // its display and object names are listed.
                    if (!net)
                    {
                        sb.AppendLine("  " + who + ": " + body.GetDisplayName() + " (" + body.name + ")");
                        continue;
                    }

                    StringBuilder line = new StringBuilder();
                    line.Append($"  {who}: The Salvager, skin {body.skinIndex}, scrap {net.salvageTotal}, tier {net.reachedTier}, upgrades");
                    for (int t = 1; t <= 4; t++)
                    {
                        int choice = net.GetChoice(t);
                        // Tiers above reachedTier print "-", reached tiers with a negative choice
                        // print PENDING, and the rest print the option id; e.g. reachedTier 2 with
                        // choices 0 and -1 gives T1=option 0's id, T2=PENDING, T3=-, T4=-.
                        line.Append($" T{t}=" + (t > net.reachedTier ? "-" : (choice < 0 ? "PENDING" : Progression.EvolutionRules.OptionIds[t][choice])));
                    }
                    line.Append(", overdrive " + (body.HasBuff(Survivors.Salvager.SalvagerBuffs.overdriveBuff) ? "ON" : "off"));
                    // The fullHealth check leaves out the health figure for bodies without a
                    // positive maximum health.
                    if (body.healthComponent && body.healthComponent.fullHealth > 0f)
                        line.Append($", health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}");
                    // The host record is printed only when the networker has a server progress
                    // object, so it can be compared with the synced Scrap and tier on the same
                    // line.
                    if (net.ServerProgress)
                    {
                        Progression.EvolutionState s = net.ServerProgress.state;
                        line.Append($" | host record: scrap {s.SalvageTotal}, tier {s.ReachedTier}, pending {s.PendingCount}");
                    }
                    sb.AppendLine(line.ToString());
                }
                sb.Append("==== END SALVAGER REPORT ====");
                Log.Info(sb.ToString());
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, so a report never breaks the stage-start
                // or run-end callbacks or the console command.
                Log.Warning("[Salvager] report failed: " + e.Message);
            }
        }
    }
}
