using System;
using RoR2;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;

namespace SalvagerMod.DevTools
{
    // Dev console commands for testing the evolution state machine. The gameplay commands run on
    // the server for the sending player's body and, except salvager_status, need
    // Debug.EnableDevCommands and are host-only. The visual and screenshot commands run locally.
    // Host usage: turn on "Debug.EnableDevCommands" in the pack config, start a run as Salvager,
    // then e.g.
    //   salvager_classify          (list nearby enemies, LIGHT = pulled, HEAVY = not moved)
    //   salvager_give_scrap 10
    //   salvager_set_tier 2
    //   salvager_pick_upgrade 3 3    (only works in picker mode: Debug.ManualEvolutionPicker = true)
    //   salvager_status
    public static class SalvagerCommands
    {
        [ConCommand(commandName = "salvager_give_scrap", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_give_scrap <amount> : give yourself salvage (dev)")]
        private static void CCGiveScrap(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args);
            if (n == null) return;
            int? amount = args.TryGetArgInt(0);
            if (!amount.HasValue || amount.Value <= 0)
            {
                Reply("usage: salvager_give_scrap <positive amount>");
                return;
            }
            n.ServerAward(amount.Value, "debug command");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_set_tier", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_set_tier <0-4> : jump to a tier's threshold; loadout upgrades install as normal (lowering resets installed upgrades) (dev)")]
        private static void CCSetTier(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args);
            if (n == null || n.ServerProgress == null) return;
            int? tier = args.TryGetArgInt(0);
            if (!tier.HasValue || tier.Value < 0 || tier.Value > 4)
            {
                Reply("usage: salvager_set_tier <0-4>");
                return;
            }
            EvolutionState s = n.ServerProgress.state;
            int target = EvolutionRules.ThresholdForTier(tier.Value, SalvagerConfig.Evolution.tierThresholds);
            // Only a lower tier triggers a reset. Asking for the current tier or a higher one
            // keeps existing choices and just tops salvage up to the threshold.
            if (tier.Value < s.ReachedTier)
            {
                // Replay from a clean slate: fresh choices.
                n.ServerProgress.ResetProgress("debug set_tier (lower)");
            }
            // Lowering first resets the record, so the delta is measured from the post-reset
            // total. When the current total already meets or exceeds the target the delta is zero
            // or negative and nothing is awarded, so raising never removes salvage.
            int delta = target - s.SalvageTotal;
            if (delta > 0) n.ServerAward(delta, "debug set_tier");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_pick_upgrade", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_pick_upgrade <tier 1-4> <option 1-3> : picker mode only (Debug.ManualEvolutionPicker) - choose an upgrade through the normal server validation (dev)")]
        private static void CCPickUpgrade(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args);
            if (n == null || n.ServerProgress == null) return;
            // In automatic mode choices come from the loadout. Picking by hand is refused here,
            // not left to TryChoose.
            if (n.ServerProgress.AutoInstall)
            {
                Reply("upgrades come from the pregame Loadout and install automatically; "
                    + "set Debug.ManualEvolutionPicker = true to pick in-run");
                return;
            }
            int? tier = args.TryGetArgInt(0);
            int? option = args.TryGetArgInt(1);
            if (!tier.HasValue || !option.HasValue)
            {
                Reply("usage: salvager_pick_upgrade <tier 1-4> <option 1-3>");
                return;
            }
            // Options are typed 1-3 and stored zero-based, so "3 3" asks TryChoose for tier 3,
            // index 2. Out-of-range tier or option values are not checked here and go straight to
            // TryChoose, whose result is echoed.
            ChoiceResult r = n.ServerProgress.TryChoose(tier.Value, option.Value - 1, "console");
            Reply("result: " + r);
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_set_core", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_set_core <shredder|siege|arc|none> : DEV - swap the installed primary core mid-run (reaches 35 Scrap first if needed)")]
        private static void CCSetCore(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args); if (n == null || n.ServerProgress == null) return;
            var who = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // -1 means "none" (no core, reported as Scrapcaster) and is passed on to
            // DevReplaceChoice. -2 is the unrecognized-argument sentinel. Matching is by prefix,
            // so "arcane" selects arc.
            int opt = who.StartsWith("shred") ? 0 : who.StartsWith("siege") ? 1 : who.StartsWith("arc") ? 2 : who == "none" ? -1 : -2;
            if (opt == -2) { Reply("usage: salvager_set_core <shredder|siege|arc|none>"); return; }
            EvolutionState s = n.ServerProgress.state;
            // The core lives on tier 1. If the tier is not reached yet, the player is topped up to
            // exactly the tier 1 threshold before the choice is replaced.
            if (s.ReachedTier < 1)
                n.ServerAward(EvolutionRules.ThresholdForTier(1, SalvagerConfig.Evolution.tierThresholds) - s.SalvageTotal, "debug set_core");
            Reply(n.ServerProgress.DevReplaceChoice(1, opt, "console")
                ? "primary core set to " + (opt < 0 ? "none (Scrapcaster)" : EvolutionRules.OptionIds[1][opt])
                : "could not set the core");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_set_shoulder", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_set_shoulder <rotary|missile|tesla> : DEV - swap the installed shoulder weapons mid-run (reaches tier 3 first if needed)")]
        private static void CCSetShoulder(ConCommandArgs args)
        {
            var who = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // -2 marks an unknown name and is caught in SetChoice. No "none" value exists here, so
            // these tiers always get a real option index.
            int opt = who.StartsWith("rot") ? 0 : who.StartsWith("mis") ? 1 : who.StartsWith("tes") ? 2 : -2;
            SetChoice(args, 3, opt, "usage: salvager_set_shoulder <rotary|missile|tesla>");
        }

        [ConCommand(commandName = "salvager_set_apex", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_set_apex <weaponsfree|siege|assimilation> : DEV - swap the installed Apex upgrade mid-run (reaches tier 4 first if needed)")]
        private static void CCSetApex(ConCommandArgs args)
        {
            var who = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // "wf" is accepted as a short form of weaponsfree, alongside the "wea" prefix.
            int opt = who.StartsWith("wea") || who == "wf" ? 0 : who.StartsWith("sie") ? 1 : who.StartsWith("ass") ? 2 : -2;
            SetChoice(args, 4, opt, "usage: salvager_set_apex <weaponsfree|siege|assimilation>");
        }

        // Sets one tier's choice directly (overriding whatever was installed there), escalating the
        // run to that tier first if needed. Lets you respec on demand without reaching the tier as
        // a brand-new decision.
        private static void SetChoice(ConCommandArgs args, int tier, int option, string usage)
        {
            var n = GetCallerSalvager(args); if (n == null || n.ServerProgress == null) return;
            if (option == -2) { Reply(usage); return; }
            EvolutionState s = n.ServerProgress.state;
            // The award is threshold minus current total. It runs only when the tier isn't
            // reached, and then the total is below the threshold, so the amount is positive.
            if (s.ReachedTier < tier)
                n.ServerAward(EvolutionRules.ThresholdForTier(tier, SalvagerConfig.Evolution.tierThresholds) - s.SalvageTotal, "debug set choice");
            // option is never -1 on this path, so OptionIds[tier][option] always gets a valid
            // non-negative index when the replace succeeds.
            Reply(n.ServerProgress.DevReplaceChoice(tier, option, "console")
                ? "tier " + tier + " set to " + EvolutionRules.OptionIds[tier][option]
                : "could not set it");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_reset_progress", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_reset_progress : clear your salvage, tiers and choices (dev)")]
        private static void CCReset(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args);
            if (n == null || n.ServerProgress == null) return;
            n.ServerProgress.ResetProgress("debug command");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_god", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_god : DEV - toggle invulnerability for your Salvager until the next stage (host only, needs Debug.EnableDevCommands)")]
        private static void CCGod(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args); if (n == null) return;
            var hc = n.body != null ? n.body.healthComponent : null;
            if (hc == null) return;
            // The flag lives on this body's HealthComponent, so it lasts only while this body
            // exists.
            hc.godMode = !hc.godMode;
            Reply("god mode " + (hc.godMode ? "ON" : "off") + " (this body only)");
        }

        [ConCommand(commandName = "salvager_spawn_drone", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_spawn_drone [gunner|rocket|torch|mender] [seconds=Assimilation time] : DEV - summon a Scrap Drone in front of you (host only)")]
        private static void CCSpawnDrone(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (n == null || n.body == null) return;
            string which = args.Count > 0 ? args.GetArgString(0) : "gunner";
            float? seconds = args.TryGetArgFloat(1);
            ScrapDrones.Variant v = ScrapDrones.Find(which);
            if (v == null || v.Master == null)
            { Reply("usage: salvager_spawn_drone [gunner|rocket|torch|mender] [seconds] (or that drone failed to build; see the log)"); return; }
            Vector3 dir = n.body.inputBank != null ? n.body.inputBank.aimDirection : n.body.transform.forward;
            // The spawn direction is flattened to the horizontal plane. Aiming straight up or down
            // leaves a near-zero vector, so the check below falls back to world forward to avoid
            // normalizing nothing.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            // Example: aiming along +x, the drone appears 4 m ahead of the core position and 1.5 m
            // above it.
            Vector3 at = n.body.corePosition + dir.normalized * 4f + Vector3.up * 1.5f;
            // With no seconds argument the drone lives for the configured Assimilation time. The
            // same fallback is repeated in the reply text.
            Reply(ScrapDrones.ServerSummon(v.Master, n.body, at, seconds ?? SalvagerConfig.Abilities.assimilationDroneSeconds)
                ? "summoned a " + v.DisplayName + " for " + (seconds ?? SalvagerConfig.Abilities.assimilationDroneSeconds).ToString("0") + " s"
                : "summon failed");
        }

        [ConCommand(commandName = "salvager_status", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_status : print your evolution record")]
        private static void CCStatus(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args, requireDev: false);
            if (n != null) ReplyStatus(n);
        }

        // Dev aid for authoring the harpoon's LIGHT/HEAVY classification: lists nearby enemies
        // and whether the classifier pulls (LIGHT) or anchors (HEAVY) them.
        [ConCommand(commandName = "salvager_classify", flags = ConVarFlags.ExecuteOnServer, helpText = "salvager_classify [radius=60] : list nearby enemies as LIGHT (pulled) or HEAVY (not moved) for the harpoon (dev)")]
        private static void CCClassify(ConCommandArgs args)
        {
            SalvagerEvolutionNetworker n = GetCallerSalvager(args);
            if (n == null) return;
            int? rArg = args.TryGetArgInt(0);
            // The radius comes from an integer argument. Zero, negative or missing values use 60
            // m.
            float radius = rArg.HasValue && rArg.Value > 0 ? rArg.Value : 60f;
            int found = 0;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (other == null || other == n.body || other.teamComponent == null) continue;
                // Player-team bodies, including allies and drones, are skipped. Only other teams
                // are classified.
                if (other.teamComponent.teamIndex == TeamIndex.Player) continue;
                // Squared distances avoid a square root. With the default radius the cutoff is
                // 3600.
                if ((other.corePosition - n.body.corePosition).sqrMagnitude > radius * radius) continue;
                string reason;
                bool heavy = HarpoonTargeting.IsHeavy(other, SalvagerConfig.Harpoon, out reason);
                string line = "  " + other.name + ": " + (heavy ? "HEAVY" : "LIGHT") + " (" + reason + ")";
                Reply(line);
                Log.Info("[Salvager] classify " + other.name + ": " + (heavy ? "HEAVY" : "LIGHT") + " (" + reason + ")");
                found++;
            }
            Reply(found + " enemies within " + radius.ToString("0") + " m");
        }

        // Render-evidence helpers. salvager_visuals_report logs what the placeholder robot built,
        // registered and actually rendered; the rest are visual-only.
        [ConCommand(commandName = "salvager_visuals_report", flags = ConVarFlags.None, helpText = "salvager_visuals_report : log what the placeholder robot built, registered and actually drew (render evidence for TEST_LOG)")]
        private static void CCVisualsReport(ConCommandArgs args)
        {
            if (SalvagerRobotVisuals.instances.Count == 0)
            { Reply("no Salvager visuals active (not playing The Salvager, or Debug.PlaceholderHardware = false)"); return; }
            foreach (SalvagerRobotVisuals sv in SalvagerRobotVisuals.instances) Debug.Log(sv.Report("salvager_visuals_report"));
        }

        [ConCommand(commandName = "salvager_preview_skin", flags = ConVarFlags.None, helpText = "salvager_preview_skin [index|name|off] : show a skin palette on every Salvager (visual only, local); no argument lists them")]
        private static void CCPreviewSkin(ConCommandArgs args)
        {
            SkinPalette[] skins = SalvagerSkins.Set.skins;
            string list = string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, skins.Length), (int i) => i + " " + skins[i].name));
            if (args.Count == 0)
            { Reply("skins: " + list + "; preview " + (SalvagerRobotVisuals.Preview.skinIndex < 0 ? "off" : SalvagerSkins.NameOf(SalvagerRobotVisuals.Preview.skinIndex))); return; }
            string arg = args[0].ToLowerInvariant();
            int idx = -1;
            // A numeric argument is taken as an index directly. Otherwise the argument is matched
            // against each skin's id or its space-stripped lowercase name, and the last match
            // wins.
            if (arg != "off" && !int.TryParse(arg, out idx))
                for (int i = 0; i < skins.Length; i++)
                    if (skins[i].id == arg || skins[i].name.ToLowerInvariant().Replace(" ", "") == arg.Replace(" ", "")) idx = i;
            // Both parse failures and out-of-range numbers end up here, because idx stays -1 or
            // falls outside the array.
            if (arg != "off" && (idx < 0 || idx >= skins.Length)) { Reply("unknown skin '" + args[0] + "'; skins: " + list); return; }
            // -1 in Preview.skinIndex means no preview, and each Salvager shows its loadout skin.
            SalvagerRobotVisuals.Preview.skinIndex = arg == "off" ? -1 : idx;
            Reply(arg == "off" ? "skin preview off: each Salvager wears its loadout skin" : "previewing skin " + idx + " " + skins[idx].name + " on every Salvager");
        }

        // Photo booth: game-view screenshots (see SalvagerPhotoBooth). Local commands - they only
        // capture the local machine's view.
        [ConCommand(commandName = "salvager_shot", flags = ConVarFlags.None, helpText = "salvager_shot [label] : save a screenshot of the game view to BepInEx/SalvagerShots")]
        private static void CCShot(ConCommandArgs args)
        {
            Reply("saved " + SalvagerPhotoBooth.Shot(args.Count > 0 ? args[0] : "shot"));
        }

        [ConCommand(commandName = "salvager_photo_tour", flags = ConVarFlags.None, helpText = "salvager_photo_tour : screenshots of every tier, Overdrive and core from the gameplay camera + an orbit camera (visual-only preview; your real state is untouched)")]
        private static void CCPhotoTour(ConCommandArgs args)
        {
            Reply(SalvagerPhotoBooth.StartTour());
        }

        [ConCommand(commandName = "salvager_photo_burst", flags = ConVarFlags.None, helpText = "salvager_photo_burst [seconds=8] : a screenshot every 0.5 s while you move, jump and shoot")]
        private static void CCPhotoBurst(ConCommandArgs args)
        {
            Reply(SalvagerPhotoBooth.StartBurst(args.TryGetArgFloat(0) ?? 8f));
        }

        [ConCommand(commandName = "salvager_perf", flags = ConVarFlags.None, helpText = "salvager_perf [seconds=10] : log average / 95th percentile / worst frame time while you play (no screenshots)")]
        private static void CCPerf(ConCommandArgs args)
        {
            Reply(SalvagerPhotoBooth.StartPerf(args.TryGetArgFloat(0) ?? 10f));
        }

        private static SalvagerEvolutionNetworker GetCallerSalvager(ConCommandArgs args, bool requireDev = true)
        {
            // salvager_status passes requireDev: false and skips both this check and the host-only
            // check below, so any player can read their own record.
            if (requireDev && !SalvagerConfig.EnableDevCommands.Value)
            {
                Reply("dev commands are disabled (config Debug.EnableDevCommands)");
                return null;
            }
            // A null sender passes this check, so commands issued without a network user (e.g.
            // from the host's own console) are accepted. Any remote client is refused.
            if (requireDev && args.sender != null && !args.sender.isLocalPlayer)
            {
                Reply("dev commands are host-only");
                return null;
            }
            var body = args.senderBody;
            var n = body != null ? body.GetComponent<SalvagerEvolutionNetworker>() : null;
            if (n == null)
            {
                Reply("you must be playing The Salvager (and alive) to use this");
                return null;
            }
            // A Salvager body may not have a progress record yet. A zero-amount award is used only
            // to make the networker bind one, so callers that check ServerProgress afterwards
            // usually find it set.
            if (n.ServerProgress == null) n.ServerAward(0, "bind");
            return n;
        }

        private static void ReplyStatus(SalvagerEvolutionNetworker n)
        {
            if (n.ServerProgress == null) { Reply("no record bound yet"); return; }
            EvolutionState s = n.ServerProgress.state;
            string choices = "";
            // Tiers 1-4 are listed. A reached tier with a negative choice is reported as PENDING,
            // and an unreached tier never indexes OptionIds.
            for (int t = 1; t <= 4; t++)
            {
                int c = s.GetChoice(t);
                choices += " T" + t + "=" + (t > s.ReachedTier ? "not reached"
                    : c < 0 ? "PENDING" : EvolutionRules.OptionIds[t][c]);
            }
            // TierIds is indexed by ReachedTier, which runs 0-4, so tier 0 has its own name.
            Reply("salvage " + s.SalvageTotal + ", tier " + s.ReachedTier + " (" + EvolutionRules.TierIds[s.ReachedTier]
                + "), pending " + s.PendingCount + ";" + choices);
            Reply("mode: " + (n.ServerProgress.AutoInstall ? "loadout (automatic install)" : "manual picker (debug)")
                + "; locked loadout: " + SalvagerEvolutionLoadout.Describe(s));
        }

        private static void Reply(string message)
        {
            // Replies only go to the Unity log of the machine running the command. For
            // server-executed commands that is the host, not the remote sender.
            Debug.Log("[Salvager] " + message);
        }
    }
}
