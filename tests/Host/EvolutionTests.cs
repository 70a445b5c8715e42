/*
 * Plays the Salvager's evolution in a booted game. Each test starts a run with an evolution
 * loadout, raises salvage through the salvager_* console commands, and checks what installs, what
 * the evolved primaries and mods do to spawned enemies, what the server sends a client's networker
 * and what the dev commands answer. The class's own Start and Run clear the captured log first, so
 * the lines read afterwards come only from the step under test. Damage reports are kept twice, in
 * order in hits and with their game time in hitTimes, so bursts can be timed against the shots
 * that Fire records frame by frame. FreshRecord replaces the master's progress record, so locking
 * can be tested from an empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using SalvagerMod.Survivors.Salvager.SkillStates.Weapons;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;
using Object = UnityEngine.Object;

namespace SalvagerMod.Tests.Host
{
    // Issue 9: evolution (J15, J17, J18, J19, J24) played as from examples/Host: a loadout at the start, salvager_* commands,
    // spawn, aim, hold, wait, and what the log, the damage events and the bodies show. J17 mirrors the server's networker
    // into a client's copy as the wire would.
    [Collection("Booted game")]
    public sealed class EvolutionTests : IDisposable
    {
        /// <summary>
        /// Every damage report of the run, in arrival order.
        /// </summary>
        private readonly List<DamageReport> hits = new List<DamageReport>();
        /// <summary>
        /// The game time at which each report arrived, keyed by the report object itself; tests
        /// compare these with the shot times Fire returns.
        /// </summary>
        private readonly Dictionary<DamageReport, float> hitTimes = new Dictionary<DamageReport, float>();
        private readonly TestScope scope;

        public EvolutionTests()
        {
            // The scope gets the recording callback and both config entries the tests change: the
            // dev commands and the manual picker.
            scope = new TestScope(r =>
            {
                hits.Add(r);
                hitTimes[r] = Time.time;
            }, SalvagerConfig.EnableDevCommands, SalvagerConfig.ManualEvolutionPicker);
            // Dev commands are on for every test because most raise salvage with
            // salvager_give_scrap; the disabled-commands test turns them off again.
            SalvagerConfig.EnableDevCommands.Value = true;
        }

        public void Dispose() => scope.Dispose();

        // A run with the loadout ("EvolutionCore=1,EvolutionMod=2"), as --loadout gives it; the log then holds the run's lines.
        private static CharacterBody Start(string loadout = "")
        {
            // Declared here, this Start hides the Host helper of the same name in these tests.
            // Clearing the log before StartRun leaves only this run's lines, and the 0.2 s run
            // lets the body spawn and the plan lock before a test reads them.
            LogOutput.Clear();
            Game.StartRun(Loadout(loadout));
            Loop.Run(0.2f);
            return Game.playerBody;
        }

        // What a console command answered: its [Salvager] lines, without the prefix.
        private static string[] Run(string command)
        {
            LogOutput.Clear();
            Play(command);
            // Keeps only lines tagged "Unity Log] [Salvager] " and skips past "[Salvager] ", whose
            // length is 11. A line ending "[Salvager] result: Accepted" becomes "result:
            // Accepted".
            return LogOutput.Lines.Where(l => l.Contains("Unity Log] [Salvager] ")).Select(l => l.Substring(l.IndexOf("[Salvager] ") + 11)).ToArray();
        }

        private DamageReport[] HitsOn(CharacterBody victim, DamageSource source)
            => hits.Where(h => h.victimBody == victim && h.damageInfo.damageType.damageSource == source).ToArray();

        // Holds the primary for the seconds, one fixed step at a time, noting the game time of each direct primary hit on the victim.
        private List<float> Fire(CharacterBody victim, float seconds)
        {
            var times = new List<float>();
            // Hits already on the victim before the hold count as seen, so they get no time.
            int seen = HitsOn(victim, DamageSource.Primary).Length;
            PlayerInput.Hold("skill1", true);
            // One fixed step per 1/60 s, so 2 s becomes 120 steps.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
            {
                Loop.Step();
                int now = HitsOn(victim, DamageSource.Primary).Length;
                // Every new hit after a step gets that step's time, so two hits in the same step
                // share a time.
                for (; seen < now; seen++) times.Add(Time.time);
            }
            PlayerInput.Hold("skill1", false);
            return times;
        }

        // A fresh progress record for the player's master, as when the master has none yet; the networker binds it within 0.5 s.
        private static SalvagerMasterProgress FreshRecord()
        {
            // Removing the component makes the master look as if it never had progress. The 0.6 s
            // outlasts the networker's 0.5 s interval, so a new record has been bound by the time
            // it is read.
            Object.DestroyImmediate(Game.playerMaster.GetComponent<SalvagerMasterProgress>());
            Loop.Run(0.6f);
            var fresh = Networker.ServerProgress;
            // Unity's object truth test fails here if no record was bound.
            Assert.True(fresh);
            return fresh;
        }

        [Fact]
        public void J15_ThePlanLocksAtSpawn_AndEachMilestoneInstallsItsPlannedOption()
        {
            // Loadout values are zero-based options for each slot: Core 2 is PRIMARY_ARC, Mod 1
            // MOD_FRAGMENTATION, Shoulders 2 SHOULDER_TESLA and Apex 1 OVERDRIVE_SIEGE_PROTOCOL.
            Start("EvolutionCore=2,EvolutionMod=1,EvolutionShoulders=2,EvolutionApex=1");
            Assert.Single(Log("evolution loadout locked for 'Player' (PlayerMaster(Clone)) (loadout of 'PlayerMaster(Clone)'): PRIMARY_ARC, MOD_FRAGMENTATION, SHOULDER_TESLA, OVERDRIVE_SIEGE_PROTOCOL"));

            var installed = new List<string>();
            // The awards bring the total to 69, 70, 189, 190, 389, 390, 639 and 640, one short of
            // each milestone and then exactly on it. Each tier must therefore install on the +1
            // and never a scrap early.
            foreach (int award in new[] { 69, 1, 119, 1, 199, 1, 249, 1 })
            {
                LogOutput.Clear();
                Play("salvager_give_scrap " + award);
                installed.AddRange(Log("auto-installed tier ").Select(l => l.Substring(l.IndexOf("auto-installed"))));
            }
            Assert.Equal(new[]
            {
                "auto-installed tier 1 -> PRIMARY_ARC for 'Player' (PlayerMaster(Clone)) (milestone, 70 salvage)",
                "auto-installed tier 2 -> MOD_FRAGMENTATION for 'Player' (PlayerMaster(Clone)) (milestone, 190 salvage)",
                "auto-installed tier 3 -> SHOULDER_TESLA for 'Player' (PlayerMaster(Clone)) (milestone, 390 salvage)",
                "auto-installed tier 4 -> OVERDRIVE_SIEGE_PROTOCOL for 'Player' (PlayerMaster(Clone)) (milestone, 640 salvage)",
            }, installed);
            // GetChoice for tiers 1 to 4 returns the loadout's own option numbers.
            Assert.Equal(new[] { 2, 1, 2, 1 }, Enumerable.Range(1, 4).Select(Networker.GetChoice));
            Assert.Same(SalvagerWeapons.arcSkill, Game.playerBody.skillLocator.primary.skillDef);
        }

        [Fact]
        public void ThePlan_IsReadFromTheEvolutionSlotsByName_AndAnInvalidValueFallsBackToTheSlotDefault()
        {
            // Slots the loadout string leaves out keep option 0.
            var player = Start("EvolutionApex=2,EvolutionShoulders=1");
            Assert.True(SalvagerEvolutionLoadout.TryReadPlan(Game.playerMaster, player.bodyIndex, out int[] plan, out _));
            // The plan holds a leading -1 at index 0 and then one entry per tier, so plan[tier] is
            // that tier's option.
            Assert.Equal(new[] { -1, 0, 0, 1, 2 }, plan);
            // A body without the evolution slots fails to read, and the detail names the first
            // slot it missed.
            Assert.False(SalvagerEvolutionLoadout.TryReadPlan(Game.playerMaster, BodyCatalog.FindBodyIndex("CommandoBody"), out _, out string detail));
            Assert.Equal("slot 'EvolutionCore' not found on body CommandoBody", detail);

            // A plan with values the slots do not have (a saved loadout that no longer fits): each becomes the slot's first
            // option; a locked plan stays.
            Game.playerMaster.loadout = null;
            var record = FreshRecord();
            LogOutput.Clear();
            // Index 2 holds 7 and index 3 holds -1, neither an option of its slot, so both fall
            // back to option 0 (MOD_ACCELERATED_FEED, SHOULDER_ROTARY). The values 2 and 1 stay as
            // PRIMARY_ARC and OVERDRIVE_SIEGE_PROTOCOL.
            Assert.True(record.LockLoadout(new[] { -1, 2, 7, -1, 1 }, "saved loadout"));
            Assert.Single(Log("evolution loadout locked for 'Player' (PlayerMaster(Clone)) (saved loadout): PRIMARY_ARC, MOD_ACCELERATED_FEED, SHOULDER_ROTARY, OVERDRIVE_SIEGE_PROTOCOL"));
            Assert.Single(Log("2 invalid loadout value(s) for 'Player' (PlayerMaster(Clone)) replaced by the slot default"));
            // A second lock is refused, and tier 1 stays planned as 2.
            Assert.False(record.LockLoadout(new[] { -1, 0, 0, 0, 0 }, "again"));
            Assert.Equal(2, Networker.GetPlanned(1));
        }

        [Fact]
        public void ATierReachedBeforeTheLoadoutCanBeRead_WaitsAndInstallsWhenThePlanLocks()
        {
            Start("EvolutionCore=1");
            // The loadout is kept so it can be handed back later; nulling it before the fresh
            // record makes the first read fail.
            var loadout = Game.playerMaster.loadout;
            Game.playerMaster.loadout = null;
            LogOutput.Clear();
            FreshRecord();
            Assert.Single(Log("could not read the evolution loadout yet (no master/loadout/body index); retrying every 0.5 s"));

            // Tier 1 is reached while there is no plan, so it is held as pending rather than
            // installed, and the status shows it.
            var status = Run("salvager_give_scrap 70");
            Assert.Single(Log("tier reached before the loadout was locked; will install on lock"));
            Assert.Equal("salvage 70, tier 1 (RETROFIT), pending 1; T1=PENDING T2=not reached T3=not reached T4=not reached", status[0]);
            Assert.Equal("mode: loadout (automatic install); locked loadout: not locked yet", status[1]);

            // Restoring the loadout lets the next retry, within 0.6 s, lock the plan and install
            // the pending tier from Core 1, PRIMARY_SIEGE.
            Game.playerMaster.loadout = loadout;
            LogOutput.Clear();
            Play("wait 0.6");
            Assert.Single(Log("evolution loadout locked for 'Player'"));
            Assert.Single(Log("auto-installed tier 1 -> PRIMARY_SIEGE for 'Player' (PlayerMaster(Clone)) (loadout lock, 70 salvage)"));
            Assert.Same(SalvagerWeapons.siegeSkill, Game.playerBody.skillLocator.primary.skillDef);
        }

        [Fact]
        public void J17_WhatTheServerSerialises_GivesAClientsCopyTheSameProgressAndShoulders_AndRaisesTheSnapshotEvent()
        {
            Start("EvolutionCore=1,EvolutionMod=2,EvolutionShoulders=1,EvolutionApex=2");
            // The golem gives shoulder 0 something to track.
            var golem = Spawn("Golem", 30f);
            var server = Networker;
            // The client copy is created under the roles (false, true), and the roles go back to
            // (true, true) for the rest of the test.
            Net.SetRoles(false, true);
            var client = new GameObject("SalvagerR27Body (client copy)").AddComponent<SalvagerEvolutionNetworker>();
            Net.SetRoles(true, true);
            var previousTiers = new List<int>();
            // Each snapshot event passes the tier held before it, collected here to count
            // snapshots and see what each replaced.
            client.onSnapshotChanged += previousTiers.Add;

            // The initial mirror sends the whole state: a first snapshot from -1, zero salvage and
            // the locked plan 1, 2, 1, 2.
            Net.Mirror(server, client, true);
            Assert.Equal(new[] { -1 }, previousTiers);
            Assert.Equal((0, 0, true), (client.salvageTotal, client.reachedTier, client.hasSnapshot));
            Assert.Equal(new[] { 1, 2, 1, 2 }, Enumerable.Range(1, 4).Select(client.GetPlanned));

            // 200 salvage passes the 190 milestone. Tier 2 is reached, tiers 1 and 2 get their
            // planned choices, and tiers 3 and 4 stay at -1.
            Play("salvager_give_scrap 200");
            // Shoulder 0 tracks the golem, and shoulder 1 gets a pulse while it stays idle; both
            // must reach the client.
            server.ServerSetShoulder(0, golem.gameObject, SalvagerEvolutionNetworker.ShoulderTracking);
            server.ServerPulseShoulder(1);
            // Mirror returns true when there was dirty state to send.
            Assert.True(Net.Mirror(server, client, false));
            Assert.Equal(new[] { -1, 0 }, previousTiers);
            Assert.Equal((200, 2), (client.salvageTotal, client.reachedTier));
            Assert.Equal(server.thresholds, client.thresholds);
            Assert.Equal(new[] { 1, 2, -1, -1 }, Enumerable.Range(1, 4).Select(client.GetChoice));
            Assert.Equal(new[] { 1, 2, 1, 2 }, Enumerable.Range(1, 4).Select(client.GetPlanned));
            Assert.Equal((200, 2, true), (client.mirror.SalvageTotal, client.mirror.ReachedTier, client.mirror.PlanLocked));
            Assert.Same(golem.gameObject, client.GetShoulderTarget(0));
            Assert.Equal((SalvagerEvolutionNetworker.ShoulderTracking, (byte)0), (client.GetShoulderState(0), client.GetShoulderPulse(0)));
            Assert.Equal((SalvagerEvolutionNetworker.ShoulderIdle, (byte)1), (client.GetShoulderState(1), client.GetShoulderPulse(1)));

            // Only what changed goes over: a shoulder alone raises no snapshot, and nothing dirty sends nothing.
            server.ServerSetShoulder(0, null, SalvagerEvolutionNetworker.ShoulderIdle);
            // Clearing shoulder 0 is sent and shows as a null target. The mirror after it has
            // nothing to send and returns false, and the snapshot count stays at 2.
            Assert.True(Net.Mirror(server, client, false));
            Assert.Null(client.GetShoulderTarget(0));
            Assert.False(Net.Mirror(server, client, false));
            Assert.Equal(2, previousTiers.Count);
        }

        [Fact]
        public void J18_TheShredder_SpinsUpToAFasterRate_AndSlowsThePlayerAtFullSpin()
        {
            // Core 0 with 70 salvage installs the Shredder.
            var player = Start("EvolutionCore=0");
            Play("salvager_give_scrap 70");
            Assert.Same(SalvagerWeapons.shredderSkill, player.skillLocator.primary.skillDef);
            var golem = Spawn("Golem", 15f);
            Play("aim Golem");
            Play("move 0 1");
            // After half a second of moving forward the player runs at full speed, 7.
            Loop.Run(0.5f);
            Assert.Equal(7f, player.characterMotor.velocity.z, 2);

            var times = Fire(golem, 2f);
            Assert.Equal(nameof(ShredderFire), State(Game.playerBody, "Weapon"));
            var gaps = Gaps(times);
            // 7 shots a second from rest, 11 at full spin (1.2 s), each gap a whole number of 1/60 s steps.
            Assert.InRange(gaps[0], 0.13f, 0.151f);
            // 1/7 s ≈ 0.143 s rounds to 9 steps, or 0.15 s. 1/11 s ≈ 0.091 s lies between 5 and 6
            // steps, so the last six gaps average between 0.085 and 0.097 s.
            Assert.InRange(gaps.Skip(gaps.Length - 6).Average(), 0.085f, 0.097f);
            Assert.All(HitsOn(golem, DamageSource.Primary), h => Assert.Equal(0.65f * player.damage, h.damageDealt, 3));
            // At full spin the player moves at 90 % speed, 6.3, and 0.2 s after release the speed
            // is back to 7.
            Assert.Equal(7f * 0.9f, player.characterMotor.velocity.z, 2);
            Loop.Run(0.2f);
            Assert.Equal(7f, player.characterMotor.velocity.z, 2);
        }

        [Fact]
        public void J18_TheSiege_FiresAShellWhoseImpactHitsTheTargetAndSplashes_AndAddsBombletsInOverdrive()
        {
            var player = Start("EvolutionCore=1");
            Play("salvager_give_scrap 70");
            // The Lemurian stands 4 m behind the golem, inside the 7 m splash.
            var golem = Spawn("Golem", 19f);
            var lemurian = Spawn("Lemurian", 23f);
            Play("aim Golem");
            Play("hold skill1 0.1");
            Assert.Equal(nameof(SiegeFire), State(Game.playerBody, "Weapon"));
            Play("wait 0.4");
            // The direct hit is 5.5 × damage, and the splash, reported as NoneSpecified, is 3.3 ×,
            // which is 0.6 of the direct hit.
            Assert.Equal(5.5f * player.damage, Assert.Single(HitsOn(golem, DamageSource.Primary)).damageDealt, 3);
            Assert.Equal(3.3f * player.damage, Assert.Single(HitsOn(lemurian, DamageSource.NoneSpecified)).damageDealt, 3);
            Assert.Single(Log("siege shell: direct GolemBody(Clone), splash radius 7 m"));
            // Once it has hit, no shell object is left in the scene.
            Assert.DoesNotContain(Loop.SceneObjects(), go => go.name.StartsWith("SalvagerSiegeShell"));

            Play("wait 1");
            // After Overdrive starts, each shell's direct hit brings two bomblets of 1 × damage
            // onto the target.
            Play("hold skill4 0.1");
            hits.Clear();
            Play("aim Golem");
            Play("hold skill1 0.1");
            Play("wait 0.4");
            Assert.Single(HitsOn(golem, DamageSource.Primary));
            var bomblets = HitsOn(golem, DamageSource.NoneSpecified);
            Assert.Equal(2, bomblets.Length);
            Assert.All(bomblets, h => Assert.Equal(1f * player.damage, h.damageDealt, 3));
        }

        [Fact]
        public void J18_TheArc_StrikesItsTarget_AndChainsToTheNearestOthersWithFalloff()
        {
            var player = Start("EvolutionCore=2");
            Play("salvager_give_scrap 70");
            var golem = Spawn("Golem", 12f);
            var lemurian = Spawn("Lemurian", 16f);
            var wisp = Spawn("Wisp", 20f);
            Play("aim Golem");
            // Played is cleared so that only this shot's effects are counted.
            Played.Clear();
            Play("hold skill1 0.1");
            Assert.Equal(nameof(ArcDischarge), State(Game.playerBody, "Weapon"));
            // The bolt object with its art component exists while the shot is live, and it is gone
            // half a second later.
            Assert.Contains(Loop.SceneObjects(), go => go.name == "SalvagerArcBolt(Clone)" && go.GetComponent<SalvagerMod.Art.SalvagerLightningBolt>());
            Play("wait 0.5");

            float direct = Assert.Single(HitsOn(golem, DamageSource.Primary)).damageDealt;
            Assert.Equal(1.65f * player.damage, direct, 3);
            var first = Assert.Single(HitsOn(lemurian, DamageSource.NoneSpecified));
            var second = Assert.Single(HitsOn(wisp, DamageSource.NoneSpecified));
            // Each hop keeps 0.55 of the hit before it. With a direct hit of 1.65 × damage the
            // Lemurian takes 0.9075 × and the Wisp about 0.499 ×.
            Assert.Equal(direct * 0.55f, first.damageDealt, 2);
            Assert.Equal(direct * 0.55f * 0.55f, second.damageDealt, 2);
            // Chain hits carry only the Missile bit in their proc chain mask.
            Assert.Equal(1u << (int)ProcType.Missile, first.damageInfo.procChainMask.mask);
            // One lightning orb effect is played per chain hop, two in all.
            Assert.Equal(2, Played.Lines.Count(l => l.Contains("effect MageLightningOrbEffect")));
            Assert.DoesNotContain(Loop.SceneObjects(), go => go.name == "SalvagerArcBolt(Clone)");
        }

        [Fact]
        public void J19_AcceleratedFeed_RaisesTheFireRateAfterContinuousFire()
        {
            Start("EvolutionCore=2,EvolutionMod=0");
            // 190 salvage installs the Arc at tier 1 and Accelerated Feed at tier 2.
            Play("salvager_give_scrap 190");
            var golem = Spawn("Golem", 12f);
            Play("aim Golem");
            var gaps = Gaps(Fire(golem, 3f));
            // The first two gaps run at the base rate, 0.62 to 0.66 s; from the third gap on,
            // continuous fire holds 0.5 to 0.55 s.
            Assert.All(gaps.Take(2), g => Assert.InRange(g, 0.62f, 0.66f));
            Assert.All(gaps.Skip(2), g => Assert.InRange(g, 0.5f, 0.55f));

            // Two shots noted in one frame leave no rhythm behind once the streak restarts.
            var fx = Game.playerBody.GetComponent<SalvagerWeaponFx>();
            fx.NoteArcShot(false);
            fx.NoteArcShot(false);
            // A second without firing separates the two noted shots from the next streak.
            Loop.Run(1f);
            gaps = Gaps(Fire(golem, 3f));
            Assert.All(gaps.Skip(2), g => Assert.InRange(g, 0.5f, 0.55f));
        }

        [Fact]
        public void J19_Fragmentation_BurstsAroundTheFirstDirectPrimaryHit_AndAgainOnlyAfterItsTwoSecondCooldown()
        {
            // Shredder with Fragmentation; the Lemurian 4 m behind the golem catches the bursts.
            var player = Start("EvolutionCore=0,EvolutionMod=1");
            Play("salvager_give_scrap 190");
            var golem = Spawn("Golem", 15f);
            var lemurian = Spawn("Lemurian", 19f);
            Play("aim Golem");
            var shots = Fire(golem, 3f);
            var bursts = HitsOn(lemurian, DamageSource.NoneSpecified);
            Assert.Equal(2, bursts.Length);
            Assert.All(bursts, h => Assert.Equal(1.5f * player.damage, h.damageDealt, 3));
            // The first burst lands in the same step as the first shot. The next comes 2.0 to 2.1
            // s later, though more than 20 shots hit in between.
            Assert.Equal(shots[0], hitTimes[bursts[0]]);
            Assert.InRange(hitTimes[bursts[1]] - hitTimes[bursts[0]], 2f, 2.1f);
            Assert.True(shots.Count > 20);
        }

        [Fact]
        public void J19_Overcharged_BurstsWhenTheDirectHitsOnOneEnemyReachTheThreshold_AndSlows_OnItsCooldown()
        {
            var player = Start("EvolutionCore=1,EvolutionMod=2");
            Play("salvager_give_scrap 190");
            var golem = Spawn("Golem", 15f);
            var behind = Spawn("Golem", 20f);
            Play("aim Golem");
            // 5.5 a shell against a threshold of 7: the second shell bursts; the fourth reaches it within the 2.5 s
            // cooldown and waits, so the fifth bursts.
            var shells = Fire(golem, 5f);
            Assert.Equal(5, shells.Count);
            // Bursts are picked out by their 2.5 × damage, because the siege splash also reaches
            // the golem behind as NoneSpecified, at 3.3 ×.
            var bursts = HitsOn(behind, DamageSource.NoneSpecified).Where(h => h.damageDealt == 2.5f * player.damage).ToArray();
            Assert.Equal(new[] { shells[1], shells[4] }, bursts.Select(h => hitTimes[h]));
            // A burst leaves Slow50 on what it hits.
            Assert.True(behind.HasBuff(RoR2Content.Buffs.Slow50));
        }

        [Fact]
        public void J24_WithoutTheSetting_TheDevCommandsAnswerThatTheyAreDisabled()
        {
            Start();
            // The setting is turned off after Start, so the run itself is unchanged and only the
            // commands see it.
            SalvagerConfig.EnableDevCommands.Value = false;
            // Each of the seven commands, reset included, answers only with the disabled line, and
            // salvage stays at 0.
            foreach (string command in new[] { "salvager_give_scrap 70", "salvager_set_tier 2", "salvager_pick_upgrade 1 1", "salvager_set_core arc",
                         "salvager_set_shoulder tesla", "salvager_set_apex siege", "salvager_reset_progress" })
                Assert.Equal(new[] { "dev commands are disabled (config Debug.EnableDevCommands)" }, Run(command));
            Assert.Equal(0, Networker.salvageTotal);
        }

        [Fact]
        public void J24_TheDevCommands_ChangeTheProgressAsTheirHelpSays_AndPrintTheStatus()
        {
            Start("EvolutionCore=1,EvolutionMod=2,EvolutionShoulders=0,EvolutionApex=0");
            // The status's second line, the same for every command here because the plan never
            // changes.
            const string plan = "mode: loadout (automatic install); locked loadout: PRIMARY_SIEGE, MOD_OVERCHARGED, SHOULDER_ROTARY, OVERDRIVE_WEAPONS_FREE";
            Assert.Equal(new[] { "salvage 50, tier 0 (SCAVENGER), pending 0; T1=not reached T2=not reached T3=not reached T4=not reached", plan },
                Run("salvager_give_scrap 50"));
            // Zero is refused with the usage line and no status.
            Assert.Equal(new[] { "usage: salvager_give_scrap <positive amount>" }, Run("salvager_give_scrap 0"));
            // salvager_set_tier sets salvage to the tier's milestone, 190 for tier 2, and installs
            // the planned options. Going back to tier 1 lowers it to 70 and leaves tier 2 not
            // reached.
            Assert.Equal(new[] { "salvage 190, tier 2 (HEAVY_RETROFIT), pending 0; T1=PRIMARY_SIEGE T2=MOD_OVERCHARGED T3=not reached T4=not reached", plan },
                Run("salvager_set_tier 2"));
            Assert.Equal(new[] { "salvage 70, tier 1 (RETROFIT), pending 0; T1=PRIMARY_SIEGE T2=not reached T3=not reached T4=not reached", plan },
                Run("salvager_set_tier 1"));

            // salvager_set_core swaps the primary directly, "none" restores the Scrapcaster, and
            // an unknown name gets the usage line.
            Assert.Equal("primary core set to PRIMARY_ARC", Run("salvager_set_core arc")[0]);
            Assert.Same(SalvagerWeapons.arcSkill, Game.playerBody.skillLocator.primary.skillDef);
            Assert.Equal("primary core set to none (Scrapcaster)", Run("salvager_set_core none")[0]);
            Assert.Equal("SalvagerScrapcaster", Game.playerBody.skillLocator.primary.skillDef.skillName);
            Assert.Equal(new[] { "usage: salvager_set_core <shredder|siege|arc|none>" }, Run("salvager_set_core laser"));

            // Reaching tier 3 installs the pending tier 1 from the plan again, then tier 3 is replaced.
            Assert.Equal(new[] { "tier 3 set to SHOULDER_MISSILES",
                "salvage 390, tier 3 (WARFRAME), pending 0; T1=PRIMARY_SIEGE T2=MOD_OVERCHARGED T3=SHOULDER_MISSILES T4=not reached", plan },
                Run("salvager_set_shoulder missile"));
            Assert.Equal("tier 4 set to OVERDRIVE_ASSIMILATION", Run("salvager_set_apex assimilation")[0]);
            // Tier 1 is back on the planned Siege (1), and tiers 3 and 4 hold the options just
            // set, 1 and 2.
            Assert.Equal(new[] { 1, 2, 1, 2 }, Enumerable.Range(1, 4).Select(Networker.GetChoice));

            // Reset clears salvage, the tiers and the installed primary, but keeps the locked
            // plan.
            var reset = Run("salvager_reset_progress");
            Assert.Equal("salvage 0, tier 0 (SCAVENGER), pending 0; T1=not reached T2=not reached T3=not reached T4=not reached", reset[0]);
            Assert.Single(Log("progression reset for 'Player' (PlayerMaster(Clone)) (debug command); loadout plan kept: PRIMARY_SIEGE, MOD_OVERCHARGED, SHOULDER_ROTARY, OVERDRIVE_WEAPONS_FREE"));
            Assert.Equal("SalvagerScrapcaster", Game.playerBody.skillLocator.primary.skillDef.skillName);
        }

        [Fact]
        public void J24_PickUpgrade_IsRefusedInLoadoutMode_AndInstallsThroughTheServerInPickerMode()
        {
            Start("EvolutionCore=0");
            // 60 salvage stays below the 70 milestone.
            Play("salvager_give_scrap 60");
            Assert.Equal(new[] { "upgrades come from the pregame Loadout and install automatically; set Debug.ManualEvolutionPicker = true to pick in-run" },
                Run("salvager_pick_upgrade 1 3"));
            // The same refusal for a pick made in play, through the Evolution machine.
            Assert.True(Networker.RequestUpgrade(1, 2));
            Play("wait 0.1");
            Assert.Single(Log("in-run upgrade request from body 'SalvagerR27Body(Clone)' refused: upgrades come from the pregame loadout"));

            SalvagerConfig.ManualEvolutionPicker.Value = true;
            // In picker mode, the 10 more salvage reach 70 and tier 1.
            Play("salvager_give_scrap 10");
            // Tier 2 is not reached at 70 salvage.
            Assert.Equal(new[] { "result: TierNotReached" }, Run("salvager_pick_upgrade 2 1").Take(1));
            // Option 3 of tier 1 installs PRIMARY_ARC, the option the loadout numbers 2, while the
            // locked plan still lists the Shredder it held.
            var picked = Run("salvager_pick_upgrade 1 3");
            Assert.Equal("result: Accepted", picked[0]);
            Assert.Equal("salvage 70, tier 1 (RETROFIT), pending 0; T1=PRIMARY_ARC T2=not reached T3=not reached T4=not reached", picked[1]);
            Assert.Equal("mode: manual picker (debug); locked loadout: PRIMARY_SHREDDER, MOD_ACCELERATED_FEED, SHOULDER_ROTARY, OVERDRIVE_WEAPONS_FREE", picked[2]);
            // A tier that already has a choice refuses any further pick.
            Assert.Equal(new[] { "result: AlreadyChosen" }, Run("salvager_pick_upgrade 1 1").Take(1));
            Assert.Same(SalvagerWeapons.arcSkill, Game.playerBody.skillLocator.primary.skillDef);
        }
    }
}
