/*
 * Console commands that inspect and change a Salvager's evolution record, trigger combat tests and
 * capture visuals. Most commands run on the server and start by resolving the caller's
 * SalvagerEvolutionNetworker through GetCallerSalvager, which enforces the dev-command config flag
 * and host-only use and binds a progress record when none exists. Record changes go through
 * ServerAward, ResetProgress, TryChoose or DevReplaceChoice on ServerProgress, and ReplyStatus
 * then prints the resulting record. Commands flagged ConVarFlags.None skip GetCallerSalvager and
 * only touch local preview, report or capture state. All output goes through Reply to the Unity
 * log.
 */
using System;
using RoR2;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine.Networking;

namespace SalvagerMod.DevTools
{
    public static class SalvagerCommands
    {
        [ConCommand(commandName = "salvager_give_scrap", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_give_scrap <amount> : give yourself salvage (dev)")]
        private static void CCGiveScrap(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            // GetCallerSalvager has already logged why it returned null, so returning here is
            // enough.
            if (!n) return;
            int? amount = args.TryGetArgInt(0);
            if (!amount.HasValue || amount.Value <= 0)
            {
                Reply("usage: salvager_give_scrap <positive amount>");
                return;
            }
            n.ServerAward(amount.Value, "debug command");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_set_tier", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_set_tier <0-4> : jump to a tier's threshold; loadout upgrades install as normal (lowering resets installed upgrades) (dev)")]
        private static void CCSetTier(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            // ServerProgress is checked again because the zero award in GetCallerSalvager may not
            // have produced a record.
            if (!n || !n.ServerProgress) return;
            int? tier = args.TryGetArgInt(0);
            // Tiers 0 to 4 are accepted, matching the indices that ReplyStatus uses for TierIds.
            if (!tier.HasValue || tier.Value < 0 || tier.Value > 4)
            {
                Reply("usage: salvager_set_tier <0-4>");
                return;
            }
            var s = n.ServerProgress.state;
            int target = EvolutionRules.ThresholdForTier(tier.Value, SalvagerConfig.Evolution.tierThresholds);
            // Lowering wipes the record first, so the award below climbs from zero and installs
            // upgrades again up to the lower tier; raising keeps the current total and any
            // installed choices.
            if (tier.Value < s.ReachedTier) n.ServerProgress.ResetProgress("debug set_tier (lower)");
            // Example with made-up numbers: if the target threshold is 300 and the total is 120,
            // 180 is awarded. If the same tier is requested and the total is already past its
            // threshold, delta is zero or negative and nothing is awarded.
            int delta = target - s.SalvageTotal;
            if (delta > 0) n.ServerAward(delta, "debug set_tier");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_pick_upgrade", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_pick_upgrade <tier 1-4> <option 1-3> : picker mode only (Debug.ManualEvolutionPicker) - choose an upgrade through the normal server validation (dev)")]
        private static void CCPickUpgrade(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.ServerProgress) return;
            // Choosing by hand works only in picker mode; with AutoInstall the loadout decides.
            if (n.ServerProgress.AutoInstall)
            {
                Reply("upgrades come from the pregame Loadout and install automatically; set Debug.ManualEvolutionPicker = true to pick in-run");
                return;
            }
            int? tier = args.TryGetArgInt(0);
            int? option = args.TryGetArgInt(1);
            if (!tier.HasValue || !option.HasValue)
            {
                Reply("usage: salvager_pick_upgrade <tier 1-4> <option 1-3>");
                return;
            }
            // The option is converted from the 1-based console number to a 0-based index, and the
            // tier is passed unchanged. No range check happens here, so TryChoose's ChoiceResult
            // is what reports a bad value.
            ChoiceResult result = n.ServerProgress.TryChoose(tier.Value, option.Value - 1, "console");
            Reply(string.Format("result: {0}", result));
            ReplyStatus(n);
        }

        // Core/upgrade are choose-ONCE normally; these dev commands replace an installed choice mid-run
        // (and reach the required tier first). Option -1 = back to Scrapcaster on the Primary core.
        [ConCommand(commandName = "salvager_set_core", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_set_core <shredder|siege|arc|none> : DEV - swap the installed primary core mid-run (reaches tier 1 first if needed)")]
        private static void CCSetCore(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.ServerProgress) return;
            string w = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // Matching is by lowercase prefix, so "SHREDDER" or "shred" gives 0. "none" gives -1,
            // the Scrapcaster fallback, and anything else, including no argument, gives the -2
            // usage sentinel.
            int idx = w.StartsWith("shred") ? 0 : w.StartsWith("siege") ? 1 : w.StartsWith("arc") ? 2 : (w == "none" ? -1 : -2);
            if (idx == -2) { Reply("usage: salvager_set_core <shredder|siege|arc|none>"); return; }
            var s = n.ServerProgress.state;
            // Tops the total up to exactly the tier 1 threshold so that the tier exists before its
            // choice is replaced.
            if (s.ReachedTier < 1) n.ServerAward(EvolutionRules.ThresholdForTier(1, SalvagerConfig.Evolution.tierThresholds) - s.SalvageTotal, "debug set_core");
            // The idx < 0 branch keeps -1 from being used as an index into OptionIds.
            Reply(n.ServerProgress.DevReplaceChoice(1, idx, "console") ? "primary core set to " + (idx < 0 ? "none (Scrapcaster)" : EvolutionRules.OptionIds[1][idx]) : "could not set the core");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_set_shoulder", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_set_shoulder <rotary|missile|tesla> : DEV - swap the installed shoulder weapons mid-run (reaches tier 3 first if needed)")]
        private static void CCSetShoulder(ConCommandArgs args)
        {
            string w = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // Shoulder weapons have no "none" option, so only indices 0 to 2 or the -2 usage
            // sentinel come out.
            int idx = w.StartsWith("rot") ? 0 : w.StartsWith("mis") ? 1 : w.StartsWith("tes") ? 2 : -2;
            SetChoice(args, 3, idx, "usage: salvager_set_shoulder <rotary|missile|tesla>");
        }

        [ConCommand(commandName = "salvager_set_apex", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_set_apex <weaponsfree|siege|assimilation> : DEV - swap the installed Apex upgrade mid-run (reaches tier 4 first if needed)")]
        private static void CCSetApex(ConCommandArgs args)
        {
            string w = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            // The exact abbreviation "wf" is also accepted. "sie" here selects the tier 4 Siege
            // option, not the primary core of the same name.
            int idx = w.StartsWith("wea") || w == "wf" ? 0 : w.StartsWith("sie") ? 1 : w.StartsWith("ass") ? 2 : -2;
            SetChoice(args, 4, idx, "usage: salvager_set_apex <weaponsfree|siege|assimilation>");
        }

        /// <summary>
        /// Shared by the shoulder and apex commands. It resolves the caller first, so a
        /// disabled-commands or host-only message takes priority over the usage message for a bad
        /// word.
        /// </summary>
        private static void SetChoice(ConCommandArgs args, int tier, int option, string usage)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.ServerProgress) return;
            if (option == -2) { Reply(usage); return; }
            var s = n.ServerProgress.state;
            // Example: asking for tier 3 while at tier 1 awards the tier 3 threshold minus the
            // current total, which lands the total exactly on that threshold.
            if (s.ReachedTier < tier) n.ServerAward(EvolutionRules.ThresholdForTier(tier, SalvagerConfig.Evolution.tierThresholds) - s.SalvageTotal, "debug set choice");
            // The option id is only looked up on success; the callers pass 0 to 2 here because -2
            // has already returned.
            Reply(n.ServerProgress.DevReplaceChoice(tier, option, "console") ? string.Format("tier {0} set to {1}", tier, EvolutionRules.OptionIds[tier][option]) : "could not set it");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_reset_progress", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_reset_progress : clear your salvage, tiers and choices (dev)")]
        private static void CCReset(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.ServerProgress) return;
            // Clears salvage, tiers and choices, then prints the now-empty record.
            n.ServerProgress.ResetProgress("debug command");
            ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_god", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_god : DEV - toggle invulnerability for your Salvager until the next stage (host only, needs Debug.EnableDevCommands)")]
        private static void CCGod(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n) return;
            // The flag lives on this body's HealthComponent, so a body spawned later does not
            // inherit it. A dead caller has no body, so GetCallerSalvager already rejects them.
            var hc = n.body ? n.body.healthComponent : null;
            if (!hc) return;
            hc.godMode = !hc.godMode;
            Reply("god mode " + (hc.godMode ? "ON" : "off") + " (this body only)");
        }

        [ConCommand(commandName = "salvager_rail", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_rail [holdSeconds=1.2] [nearest] : DEV - charge and fire the Rail Spike as if the button were held that long; 'nearest' aims at the nearest enemy (host only)")]
        private static void CCRail(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.body) return;
            // The Rail Spike runs on the body's state machine named "Weapon2"; without it, nothing
            // can be queued.
            var machine = EntityStateMachine.FindByCustomName(n.body.gameObject, "Weapon2");
            if (!machine) { Reply("no Weapon2 state machine"); return; }
            // Missing or unparsable input defaults to 1.2 s.
            float hold = args.TryGetArgFloat(0) ?? 1.2f;
            // The hold is stored as an absolute Time.time deadline. A negative hold is clamped to
            // 0, which makes the deadline the current time.
            Survivors.Salvager.SkillStates.RailSpike.RailSpikeCharge.devHoldUntil = UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, hold);
            CharacterBody aim = null;
            if (args.Count > 1 && args.GetArgString(1) == "nearest")
            {
                // Only living Monster-team bodies strictly closer than 80 m are candidates; best
                // shrinks as closer ones are found.
                float best = 80f;
                foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Monster))
                {
                    var cb = tc ? tc.body : null;
                    if (!cb || !cb.healthComponent || !cb.healthComponent.alive) continue;
                    float d = UnityEngine.Vector3.Distance(cb.corePosition, n.body.corePosition);
                    if (d < best) { best = d; aim = cb; }
                }
                Reply(aim ? $"rail spike: aiming at {aim.name} ({best:0} m)" : "rail spike: no enemy within 80 m, firing at the crosshair");
            }
            // Written even when aim is null, which clears any target left by an earlier call, so
            // the shot falls back to the crosshair.
            Survivors.Salvager.SkillStates.RailSpike.RailSpikeCharge.devAimTarget = aim;
            machine.SetNextState(new Survivors.Salvager.SkillStates.RailSpike.RailSpikeCharge());
            Reply($"rail spike: charging, released after {hold:0.##} s");
        }

        [ConCommand(commandName = "salvager_spawn_drone", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_spawn_drone [gunner|rocket|torch|mender] [seconds=Assimilation time] : DEV - summon a Scrap Drone in front of you (host only)")]
        private static void CCSpawnDrone(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n || !n.body) return;
            // With no argument, the gunner variant is used.
            string which = args.Count > 0 ? args.GetArgString(0) : "gunner";
            float? seconds = args.TryGetArgFloat(1);
            Combat.ScrapDrones.Variant v = Combat.ScrapDrones.Find(which);
            // Rejects an unknown name and also a variant whose master failed to build.
            if (v == null || !v.Master) { Reply("usage: salvager_spawn_drone [gunner|rocket|torch|mender] [seconds] (or that drone failed to build; see the log)"); return; }
            UnityEngine.Vector3 fwd = n.body.inputBank ? n.body.inputBank.aimDirection : n.body.transform.forward;
            // Aim is flattened to horizontal. Looking straight up gives (0,0,0), whose
            // sqrMagnitude is under 0.01, so world forward is used instead of normalizing a zero
            // vector.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = UnityEngine.Vector3.forward;
            // The drone appears 4 m ahead of the body's core and 1.5 m above it.
            UnityEngine.Vector3 pos = n.body.corePosition + fwd.normalized * 4f + UnityEngine.Vector3.up * 1.5f;
            // Without a seconds argument, the drone lasts the configured Assimilation drone time.
            Reply(Combat.ScrapDrones.ServerSummon(v.Master, n.body, pos, seconds ?? SalvagerConfig.Abilities.assimilationDroneSeconds)
                ? string.Format("summoned a {0} for {1:0} s", v.DisplayName, seconds ?? SalvagerConfig.Abilities.assimilationDroneSeconds)
                : "summon failed");
        }

        [ConCommand(commandName = "salvager_status", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_status : print your evolution record")]
        private static void CCStatus(ConCommandArgs args)
        {
            // requireDev is false, so this works with dev commands disabled and for non-host
            // players too.
            var n = GetCallerSalvager(args, false);
            if (n) ReplyStatus(n);
        }

        [ConCommand(commandName = "salvager_classify", flags = ConVarFlags.ExecuteOnServer,
            helpText = "salvager_classify [radius=60] : list nearby enemies as LIGHT (pulled) or HEAVY (not moved) for the harpoon (dev)")]
        private static void CCClassify(ConCommandArgs args)
        {
            var n = GetCallerSalvager(args);
            if (!n) return;
            int? radius = args.TryGetArgInt(0);
            // The radius is read as an integer; a missing or non-positive value falls back to 60
            // m.
            float r = (radius.HasValue && radius.Value > 0) ? radius.Value : 60f;
            int shown = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == n.body) continue;
                // Bodies without a TeamComponent and Player-team bodies are skipped, so allies and
                // the caller are never listed.
                if (!body.teamComponent || body.teamComponent.teamIndex == TeamIndex.Player) continue;
                // Compares squared distances to avoid a square root; for r = 60 the limit is 3600.
                if ((body.corePosition - n.body.corePosition).sqrMagnitude > r * r) continue;
                // IsHeavy also returns a reason string, which is shown and logged alongside the
                // verdict.
                bool heavy = Combat.HarpoonTargeting.IsHeavy(body, SalvagerConfig.Harpoon, out var why);
                Reply($"  {body.name}: {(heavy ? "HEAVY" : "LIGHT")} ({why})");
                Log.Info($"[Salvager] classify {body.name}: {(heavy ? "HEAVY" : "LIGHT")} ({why})");
                shown++;
            }
            Reply($"{shown} enemies within {r:0} m");
        }

        [ConCommand(commandName = "salvager_visuals_report", flags = ConVarFlags.None,
            helpText = "salvager_visuals_report : log what the placeholder robot built, registered and actually drew (render evidence for TEST_LOG)")]
        private static void CCVisualsReport(ConCommandArgs args)
        {
            // Runs locally with no dev gate; an empty instance list means nothing is drawing
            // Salvager visuals.
            if (Art.SalvagerRobotVisuals.instances.Count == 0)
            {
                Reply("no Salvager visuals active (not playing The Salvager, or Debug.PlaceholderHardware = false)");
                return;
            }
            foreach (var v in Art.SalvagerRobotVisuals.instances) UnityEngine.Debug.Log(v.Report("salvager_visuals_report"));
        }

        [ConCommand(commandName = "salvager_preview_skin", flags = ConVarFlags.None,
            helpText = "salvager_preview_skin [index|name|off] : show a skin palette on every Salvager (visual only, local); no argument lists them")]
        private static void CCPreviewSkin(ConCommandArgs args)
        {
            var skins = Art.SalvagerSkins.Set.skins;
            string list = string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, skins.Length), i => $"{i} {skins[i].name}"));
            // With no argument, the command lists the skins and the current preview, where an
            // index below 0 means off.
            if (args.Count == 0) { Reply("skins: " + list + "; preview " + (Art.SalvagerRobotVisuals.Preview.skinIndex < 0 ? "off" : Art.SalvagerSkins.NameOf(Art.SalvagerRobotVisuals.Preview.skinIndex))); return; }
            string which = args[0].ToLowerInvariant();
            int idx = -1;
            if (which != "off" && !int.TryParse(which, out idx))
            {
                // A failed int.TryParse leaves idx at 0, so it is reset before the name search.
                idx = -1;
                // Matches on the id or on the lowercase name with spaces removed on both sides; if
                // several skins match, the last one wins.
                for (int i = 0; i < skins.Length; i++) if (skins[i].id == which || skins[i].name.ToLowerInvariant().Replace(" ", "") == which.Replace(" ", "")) idx = i;
            }
            // Also rejects numeric indices outside the skin array.
            if (which != "off" && (idx < 0 || idx >= skins.Length)) { Reply("unknown skin '" + args[0] + "'; skins: " + list); return; }
            // -1 turns the preview off, so each Salvager goes back to its loadout skin.
            Art.SalvagerRobotVisuals.Preview.skinIndex = which == "off" ? -1 : idx;
            Reply(which == "off" ? "skin preview off: each Salvager wears its loadout skin" : $"previewing skin {idx} {skins[idx].name} on every Salvager");
        }

        [ConCommand(commandName = "salvager_shot", flags = ConVarFlags.None,
            helpText = "salvager_shot [label] : save a screenshot of the game view to BepInEx/SalvagerShots")]
        private static void CCShot(ConCommandArgs args)
        {
            // The label defaults to "shot", and the reply echoes whatever Shot returns.
            Reply("saved " + SalvagerPhotoBooth.Shot(args.Count > 0 ? args[0] : "shot"));
        }

        [ConCommand(commandName = "salvager_photo_tour", flags = ConVarFlags.None,
            helpText = "salvager_photo_tour : screenshots of every tier, Overdrive and core from the gameplay camera + an orbit camera (visual-only preview; your real state is untouched)")]
        private static void CCPhotoTour(ConCommandArgs args)
        {
            Reply(SalvagerPhotoBooth.StartTour());
        }

        [ConCommand(commandName = "salvager_photo_burst", flags = ConVarFlags.None,
            helpText = "salvager_photo_burst [seconds=8] : a screenshot every 0.5 s while you move, jump and shoot")]
        private static void CCPhotoBurst(ConCommandArgs args)
        {
            // With no or an unparsable argument, the burst lasts 8 s.
            Reply(SalvagerPhotoBooth.StartBurst(args.TryGetArgFloat(0) ?? 8f));
        }

        [ConCommand(commandName = "salvager_perf", flags = ConVarFlags.None,
            helpText = "salvager_perf [seconds=10] : log average / 95th percentile / worst frame time while you play (no screenshots)")]
        private static void CCPerf(ConCommandArgs args)
        {
            // With no or an unparsable argument, the measurement lasts 10 s.
            Reply(SalvagerPhotoBooth.StartPerf(args.TryGetArgFloat(0) ?? 10f));
        }

        /// <summary>
        /// Checks run in order: dev config flag, host-only sender, caller body and networker, then
        /// record binding. With requireDev false, only the last two apply.
        /// </summary>
        private static SalvagerEvolutionNetworker GetCallerSalvager(ConCommandArgs args, bool requireDev = true)
        {
            if (requireDev && !SalvagerConfig.EnableDevCommands.Value)
            {
                Reply("dev commands are disabled (config Debug.EnableDevCommands)");
                return null;
            }
            // Host-only: console commands run server-side, so
            // sender.isLocalPlayer means the host player.
            if (requireDev && args.sender && !args.sender.isLocalPlayer)
            {
                Reply("dev commands are host-only");
                return null;
            }
            CharacterBody body = args.senderBody;
            // A missing sender body, such as a dead caller, or a body without the networker both
            // lead to the same message.
            var n = body ? body.GetComponent<SalvagerEvolutionNetworker>() : null;
            if (!n)
            {
                Reply("you must be playing The Salvager (and alive) to use this");
                return null;
            }
            // A zero award is used only to bind a record. Callers still check ServerProgress
            // afterwards because binding is not guaranteed.
            if (!n.ServerProgress) n.ServerAward(0, "bind");
            return n;
        }

        private static void ReplyStatus(SalvagerEvolutionNetworker n)
        {
            if (!n.ServerProgress)
            {
                Reply("no record bound yet");
                return;
            }
            EvolutionState s = n.ServerProgress.state;
            string summary = "";
            // For each tier 1 to 4, a reached tier with a choice below 0 shows as PENDING, and an
            // unreached tier shows "not reached".
            for (int t = 1; t <= 4; t++)
            {
                int c = s.GetChoice(t);
                summary += $" T{t}=" + (t <= s.ReachedTier
                    ? (c >= 0 ? EvolutionRules.OptionIds[t][c] : "PENDING")
                    : "not reached");
            }
            // ReachedTier also indexes TierIds, which is why tiers stay within 0 to 4.
            Reply($"salvage {s.SalvageTotal}, tier {s.ReachedTier} ({EvolutionRules.TierIds[s.ReachedTier]}), pending {s.PendingCount};{summary}");
            Reply("mode: " + (n.ServerProgress.AutoInstall ? "loadout (automatic install)" : "manual picker (debug)") + "; locked loadout: " + SalvagerEvolutionLoadout.Describe(s));
        }

        private static void Reply(string message)
        {
            // Writes only to the local Unity log with a "[Salvager]" prefix; nothing is sent back
            // to a remote sender.
            UnityEngine.Debug.Log("[Salvager] " + message);
        }
    }
}
