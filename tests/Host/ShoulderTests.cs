/*
 * Plays the tier 3 shoulder weapons, the tier 4 apex upgrades, the drone spawn command and the
 * turret aim through console lines and simulated input. It then judges the results from recorded
 * damage, networker shoulder state, bodies and log lines. The TestScope is given a callback that
 * records each damage report with the current Time.time, together with the config entries this
 * class changes. Helpers filter those records by victim, start time and a damage predicate.
 * Attacks are told apart by proc coefficient, damage source or damage amount, and hits that share
 * one fixed step's time are grouped as one volley.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Issue 10: the tier 3 shoulders and the tier 4 apex upgrades (J20, J21), salvager_spawn_drone (J25) and the turning
    // shoulder turrets (J30), played as from examples/Host: a loadout, salvager_set_tier, spawn, aim, hold, wait, and what
    // the damage events, the bodies, the networker and the log show.
    [Collection("Booted game")]
    public sealed class ShoulderTests : IDisposable
    {
        /// <summary>
        /// Each entry is stamped with Time.time when recorded, so all hits from one fixed step
        /// share a time; Volleys relies on this.
        /// </summary>
        private readonly List<(float time, DamageReport report)> hits = new List<(float, DamageReport)>();
        private readonly TestScope scope;

        public ShoulderTests()
        {
            // The three config entries listed here are the ones the tests below change: dev
            // commands, the drone limit and the drone lifetime.
            scope = new TestScope(r => hits.Add((Time.time, r)),
                SalvagerConfig.EnableDevCommands, SalvagerConfig.AbAssimilationMaxDrones, SalvagerConfig.AbAssimilationSeconds);
            SalvagerConfig.EnableDevCommands.Value = true;
        }

        public void Dispose() => scope.Dispose();

        private static AbilitySettings S => SalvagerConfig.Abilities;

        // A run with the loadout ("EvolutionShoulders=1,EvolutionApex=2"), as --loadout gives it, then the tier set by the
        // dev command; the log then holds what followed.
        private static CharacterBody Start(string loadout, int tier)
        {
            Host.Start(loadout);
            // Tier 0 skips the command and leaves the run at the loadout's starting tier.
            if (tier > 0) Play("salvager_set_tier " + tier);
            return Game.playerBody;
        }

        // An enemy that far along the level aim (set with "aim x y z" first), the player's aim then left where it was.
        private static CharacterBody Spawn(string enemy, float distance)
        {
            Loop.Step();
            return Host.Spawn(enemy, distance);
        }

        /// <summary>
        /// With from at its default of 0, every recorded hit on the victim passes the time filter.
        /// </summary>
        private (float time, DamageReport report)[] HitsOn(CharacterBody victim, Func<DamageInfo, bool> which, float from = 0f)
            => hits.Where(h => h.report.victimBody == victim && h.time >= from && which(h.report.damageInfo)).ToArray();

        /// <summary>
        /// Rotary rounds are recognised only by their proc coefficient matching rotaryProc.
        /// </summary>
        private static bool Rotary(DamageInfo d) => Mathf.Approximately(d.procCoefficient, S.rotaryProc);

        // The hits of one fixed step together: the rounds each step fired.
        private static (float time, int count)[] Volleys((float time, DamageReport report)[] of)
            => of.GroupBy(h => h.time).Select(g => (g.Key, g.Count())).ToArray();

        /// <summary>
        /// Drones are found by their ScrapDroneLifetime component. The b &amp;&amp; check drops
        /// destroyed bodies still listed.
        /// </summary>
        private static CharacterBody[] Drones()
            => CharacterBody.readOnlyInstancesList.Where(b => b && b.GetComponent<ScrapDroneLifetime>()).ToArray();

        [Fact]
        public void J20_TheRotaryTurrets_FireBurstsAtAnEnemyInTheirReach_AndHoldFireAtOneOverhead()
        {
            var player = Start("EvolutionShoulders=0", 3);
            // Straight overhead is past the turrets' highest pitch (ShoulderRules): no target, no rounds, lights off.
            var wisp = Spawn("Wisp", 1f);
            // The Wisp is moved 14 m straight above the player.
            wisp.transform.position = player.transform.position + new Vector3(0f, 14f, 0f);
            Play("wait 1");
            Assert.Empty(HitsOn(wisp, _ => true));
            // Both sides, 0 and 1, must report no target and the idle state.
            Assert.All(new[] { 0, 1 }, side => Assert.Equal((null, SalvagerEvolutionNetworker.ShoulderIdle),
                (Networker.GetShoulderTarget(side), Networker.GetShoulderState(side))));

            var golem = Spawn("Golem", 15f);
            Play("wait 0.5");
            // Within half a second of the golem spawning, both turrets target it and report
            // firing.
            Assert.All(new[] { 0, 1 }, side => Assert.Equal((golem.gameObject, SalvagerEvolutionNetworker.ShoulderFiring),
                (Networker.GetShoulderTarget(side), Networker.GetShoulderState(side))));
            Play("wait 1.5");
            Assert.All(new[] { 0, 1 }, side => Assert.Equal(SalvagerEvolutionNetworker.ShoulderTracking, Networker.GetShoulderState(side)));
            Play("wait 1.8");

            // Both turrets: a round each every rotaryInterval, rotaryBurstRounds to a burst, then rotaryBurstRecovery cooling.
            var rounds = HitsOn(golem, Rotary);
            // Each round deals rotaryDamagePerGun times the player's damage, to three decimal
            // places.
            Assert.All(rounds, h => Assert.Equal(S.rotaryDamagePerGun * player.damage, h.report.damageDealt, 3));
            var volleys = Volleys(rounds);
            // Every step that fired produced two hits, one from each turret.
            Assert.All(volleys, v => Assert.Equal(2, v.count));
            var gaps = Gaps(volleys.Select(v => v.time));
            // The largest gap is the cooling pause, so its index plus one is the burst length. For
            // example, with four rounds to a burst the gaps run interval, interval, interval, then
            // recovery, giving index 3.
            int cooling = Array.IndexOf(gaps, gaps.Max());
            Assert.Equal(S.rotaryBurstRounds, cooling + 1);
            // Gaps under 0.5 s are taken to be within a burst and must match rotaryInterval within
            // ±0.02 s.
            Assert.All(gaps.Where(g => g < 0.5f), g => Assert.InRange(g, S.rotaryInterval - 0.02f, S.rotaryInterval + 0.02f));
            Assert.InRange(gaps[cooling], S.rotaryBurstRecovery, S.rotaryBurstRecovery + 0.2f);
            // At least one gap follows the pause, so a second burst has started.
            Assert.True(gaps.Length > cooling + 1);
            Assert.Single(Log("rotary turrets: first round from"));
        }

        [Fact]
        public void J20_TheMissilePods_LockOnAnEnemyInTheirCone_ThenFireHomingMissilesThatHitIt()
        {
            var player = Start("EvolutionShoulders=1", 3);
            // The golem is spawned along an aim 45 degrees to the right, then the aim returns to
            // straight ahead, leaving the golem off the aim line.
            Play("aim 1 0 1");
            var golem = Spawn("Golem", 20f);
            Play("aim 0 0 1");
            float start = Time.time;
            // The pods mark it first, then launch the volley upward; the missiles steer down onto it.
            int marking = 0;
            // The loop steps until the first missile object appears or 1.5 s pass. marking counts
            // the steps in which side 0 reports firing on the golem, and dividing by 60 turns that
            // count into seconds.
            while (Time.time < start + 1.5f && Loop.SceneObjects().All(go => !go.name.StartsWith("SalvagerShoulderMissile")))
            {
                Loop.Step();
                if (Networker.GetShoulderTarget(0) == golem.gameObject && Networker.GetShoulderState(0) == SalvagerEvolutionNetworker.ShoulderFiring) marking++;
            }
            Assert.InRange(marking / 60f, S.missileLockSeconds - 0.05f, S.missileLockSeconds + 0.05f);
            var missiles = Loop.SceneObjects().Where(go => go.name.StartsWith("SalvagerShoulderMissile")).ToArray();
            Assert.Equal(S.missileCount, missiles.Length);
            // The missiles in the scene and the launch pulses from both sides must each add up to
            // missileCount.
            Assert.Equal(S.missileCount, Networker.GetShoulderPulse(0) + Networker.GetShoulderPulse(1));
            // During the launch, side 1 reports tracking the same golem.
            Assert.Equal((golem.gameObject, SalvagerEvolutionNetworker.ShoulderTracking), (Networker.GetShoulderTarget(1), Networker.GetShoulderState(1)));

            Play("wait 1.5");
            var struck = HitsOn(golem, d => Mathf.Approximately(d.procCoefficient, S.missileProc));
            // Tesla hits are matched by missileProc, and each missile strikes the golem once for
            // missileDamage times the player's damage.
            Assert.Equal(S.missileCount, struck.Length);
            Assert.All(struck, h => Assert.Equal(S.missileDamage * player.damage, h.report.damageDealt, 3));
            Assert.DoesNotContain(Loop.SceneObjects(), go => go.name.StartsWith("SalvagerShoulderMissile"));
        }

        [Fact]
        public void J20_TheTeslaCoils_StrikeTheNearestEnemiesInRange_UpToTheirTargetCount()
        {
            var player = Start("EvolutionShoulders=2", 3);
            // Five Lemurians stand within reach at 10 to 26 m, and a sixth stands 5 m past
            // teslaRange.
            var lemurians = new[] { 10f, 14f, 18f, 22f, 26f, S.teslaRange + 5f }.Select(d => Spawn("Lemurian", d)).ToArray();
            Play("wait 1.5");
            var struck = lemurians.Select(l => HitsOn(l, d => Mathf.Approximately(d.procCoefficient, S.teslaProc))).ToArray();
            // The nearest teslaTargets enemies are struck once each and the rest not at all. With
            // teslaTargets 3 the counts are 1, 1, 1, 0, 0, 0.
            Assert.Equal(lemurians.Select((_, i) => i < S.teslaTargets ? 1 : 0), struck.Select(s => s.Length));
            Assert.All(struck.Take(S.teslaTargets), s => Assert.Equal(S.teslaDamage * player.damage, s[0].report.damageDealt, 3));
            // The coil that struck the nearest lights up on it, with one discharge pulse.
            Assert.Contains(new[] { 0, 1 }, side => Networker.GetShoulderTarget(side) == lemurians[0].gameObject
                && Networker.GetShoulderState(side) == SalvagerEvolutionNetworker.ShoulderFiring && Networker.GetShoulderPulse(side) == 1);

            // The next discharge waits the interval.
            float first = struck[0][0].time;
            Play("wait " + S.teslaInterval);
            var next = HitsOn(lemurians[0], d => Mathf.Approximately(d.procCoefficient, S.teslaProc));
            Assert.Equal(2, next.Length);
            Assert.InRange(next[1].time - first, S.teslaInterval - 0.02f, S.teslaInterval + 0.05f);
            // The enemy beyond teslaRange is never hit by anything.
            Assert.Empty(HitsOn(lemurians[5], _ => true));
        }

        [Fact]
        public void J21_WeaponsFree_InOverdrive_RaisesThePrimaryRateAndTheShoulderFrequency_AndDoublesTheRotaryRounds()
        {
            var player = Start("EvolutionCore=2,EvolutionMod=1,EvolutionShoulders=0,EvolutionApex=0", 4);
            var titan = Spawn("Titan", 25f);
            // Aiming at the Titan sends the primary's shots into it.
            Play("aim Titan");
            Play("wait 0.5");
            float calm = Time.time;
            // A 1.5 s stretch of primary fire before Overdrive is the baseline, and the 2.5 s
            // stretch after it is the comparison.
            Play("hold skill1 1.5");
            Play("hold skill4 0.1");
            Assert.Single(Log("Overdrive ON"));
            float overdrive = Time.time;
            Play("hold skill1 2.5");

            bool Primary(DamageInfo d) => d.damageType.damageSource == DamageSource.Primary;
            // ArcGaps returns the gaps between primary hits on the Titan between from and to.
            float[] ArcGaps(float from, float to) => Gaps(HitsOn(titan, Primary, from).Where(h => h.time < to).Select(h => h.time));
            // The base gap is 1 / shotsPerSecond / attackSpeed. For example, 5 shots a second at
            // attack speed 1 gives 0.2 s, and a weaponsFreePrimaryRate of 0.5 shortens it to about
            // 0.133 s.
            float arcInterval = 1f / SalvagerConfig.Arc.shotsPerSecond / player.attackSpeed;
            Assert.InRange(ArcGaps(calm, overdrive).Average(), arcInterval - 0.02f, arcInterval + 0.02f);
            Assert.InRange(ArcGaps(overdrive, Time.time).Average(), arcInterval / (1f + S.weaponsFreePrimaryRate) - 0.02f, arcInterval / (1f + S.weaponsFreePrimaryRate) + 0.02f);

            // Outside Overdrive a round a turret; in it two (the Weapons Free heads), and more often.
            var before = Volleys(HitsOn(titan, Rotary, calm).Where(h => h.time < overdrive).ToArray());
            var during = Volleys(HitsOn(titan, Rotary, overdrive));
            // The most hits in one step goes from 2 before Overdrive to 4 during it.
            Assert.Equal(2, before.Max(v => v.count));
            Assert.Equal(4, during.Max(v => v.count));
            // The rotary gap shrinks by the combined multiplier: 1 plus the Overdrive and Weapons
            // Free auxiliary frequency bonuses.
            float frequency = 1f + S.overdriveAuxFrequencyBonus + S.weaponsFreeAuxFrequency;
            Assert.InRange(Gaps(during.Select(v => v.time)).Where(g => g < 0.5f).Average(), S.rotaryInterval / frequency - 0.01f, S.rotaryInterval / frequency + 0.01f);
        }

        [Fact]
        public void J21_SiegeProtocol_InOverdrive_AddsArmor_AndABlastOnDirectHits_OncePerInterval()
        {
            var player = Start("EvolutionCore=0,EvolutionMod=0,EvolutionShoulders=1,EvolutionApex=1", 4);
            var golem = Spawn("Golem", 15f);
            // A second golem stands 4 m further along the same line, behind the first.
            var behind = Spawn("Golem", 19f);
            Play("aim Golem");
            float armor = player.armor;
            Play("hold skill1 1");
            // A blast is recognised by a proc coefficient of 0 and damage equal to
            // siegeProtocolExplosionDamage times the player's damage.
            bool Blast(DamageInfo d) => d.procCoefficient == 0f && Mathf.Approximately(d.damage, S.siegeProtocolExplosionDamage * player.damage);
            // Direct hits outside Overdrive cause no blast.
            Assert.Empty(HitsOn(golem, Blast));

            Play("hold skill4 0.1");
            // Overdrive adds exactly siegeProtocolArmor to the player's armor.
            Assert.Equal(armor + S.siegeProtocolArmor, player.armor, 3);
            float overdrive = Time.time;
            Play("hold skill1 2");
            var blasts = HitsOn(golem, Blast, overdrive);
            Assert.Equal(2, blasts.Length);
            // Two seconds of fire yield exactly two blasts, spaced at least the explosion interval
            // apart.
            Assert.InRange(blasts[1].time - blasts[0].time, S.siegeProtocolExplosionInterval, S.siegeProtocolExplosionInterval + 0.2f);
            // The golem behind is hit at the same times, so each blast reaches both golems.
            Assert.Equal(blasts.Select(b => b.time), HitsOn(behind, Blast, overdrive).Select(b => b.time));
            Assert.Equal(2, Log("siege protocol explosion at GolemBody(Clone): 2 hit").Length);
        }

        [Fact]
        public void J21_Assimilation_EachKillInOverdriveSummonsAScrapDroneForItsLifetime_UpToTheLimit()
        {
            // The drone limit of 2 and lifetime of 2 s are set before the run starts.
            SalvagerConfig.AbAssimilationMaxDrones.Value = 2;
            SalvagerConfig.AbAssimilationSeconds.Value = 2f;
            var player = Start("EvolutionShoulders=2,EvolutionApex=2", 4);
            // The last one a golem, which the drones can't bring down before the player does.
            var enemies = new[] { 10f, 12f, 14f, 16f }.Select(d => Spawn("Lemurian", d)).Append(Spawn("Golem", 30f)).ToArray();
            Kill(enemies[0]);
            Loop.Step();
            // A kill before Overdrive summons no drone.
            Assert.Empty(Drones());

            Play("hold skill4 0.1");
            // Three kills in Overdrive against a limit of 2 give two drones. The "(2/2)" log line
            // appears only once.
            foreach (var e in enemies.Skip(1).Take(3)) Kill(e);
            Loop.Step();
            var drones = Drones();
            Assert.Equal(2, drones.Length);
            Assert.Equal(2, Log("rebuilt as a Scrap").Length);
            Assert.Single(Log("(2/2)"));
            foreach (var drone in drones)
            {
                // Each drone is on the player's team, owned by the player's master, built from one
                // of the ScrapDrones variants, and set to decay over 2 s.
                Assert.Equal(TeamIndex.Player, drone.teamComponent.teamIndex);
                Assert.Same(Game.playerMaster, drone.master.minionOwnership.ownerMaster);
                Assert.Contains(ScrapDrones.Variants, v => drone.name == v.Body.name + "(Clone)");
                Assert.Equal(2f, drone.GetComponent<ScrapDroneLifetime>().decaySeconds);
            }

            // Their life decays away; gone, they free their places for the next kill.
            Play("wait 2.1");
            // After 2.1 s each drone's Body machine is in ScrapDroneDeath, and the log records the
            // break.
            Assert.All(drones, d => Assert.Equal(nameof(ScrapDroneDeath), State(d, "Body")));
            Assert.Equal(2, Log("broke after 2.0 s (decays over 2 s)").Length);
            Play("wait 1");
            // One more second and the drones are gone entirely, which frees their places.
            Assert.Empty(Drones());
            LogOutput.Clear();
            Kill(enemies[4]);
            Loop.Step();
            Assert.Single(Drones());
            Assert.Single(Log("assimilation: GolemBody(Clone) rebuilt as a Scrap"));
            // The new kill counts from one again, shown as "(1/2)", because the expired drones no
            // longer take up places.
            Assert.Single(Log("(1/2)"));
        }

        [Fact]
        public void J25_SpawnDrone_SummonsThatScrapDroneBesideTheSalvager_ForTheSeconds()
        {
            // An empty loadout with tier 0 starts a plain run with no tier command.
            var player = Start("", 0);
            var golem = Spawn("Golem", 15f);
            LogOutput.Clear();
            // The command names the gunner variant and a lifetime of 4 s.
            Play("salvager_spawn_drone gunner 4");
            Assert.Single(Log("summoned a Scrap Gunner Drone for 4 s"));
            var drone = Assert.Single(Drones());
            Assert.Equal("SalvagerScrapGunnerDroneBody(Clone)", drone.name);
            Assert.Equal(TeamIndex.Player, drone.teamComponent.teamIndex);
            Assert.Same(Game.playerMaster, drone.master.minionOwnership.ownerMaster);

            // It keeps by the player and fights for it until its time is up.
            Play("wait 2");
            // Two seconds in, the drone stays within 1 to 5 m of the player and has already
            // damaged the golem.
            Assert.InRange(Vector3.Distance(drone.transform.position, player.transform.position), 1f, 5f);
            Assert.Contains(hits, h => h.report.victimBody == golem && h.report.attackerBody == drone);
            Play("wait 2.1");
            // After 4.1 s in total the drone is in its death state, and the log gives its 4 s
            // lifetime.
            Assert.Equal(nameof(ScrapDroneDeath), State(drone, "Body"));
            Assert.Single(Log("broke after 4.0 s (decays over 4 s)"));
        }

        [Fact]
        public void J30_WithTier3_TheRotaryTurretPivotsTurnTowardTheShoulderTarget()
        {
            var player = Start("EvolutionShoulders=0", 3);
            // Pivot finds the single child transform with that name. Single fails if it is missing
            // or appears twice.
            Transform Pivot(string id) => player.GetComponentsInChildren<Transform>().Single(t => t.name == "SalvagerModel_Pivot_" + id);
            // The aim (0.342, 0, 0.94) points about 20 degrees to the right, since sin 20° ≈ 0.342
            // and cos 20° ≈ 0.94. That is where the golem is spawned before the aim returns to
            // straight ahead.
            Play("aim 0.342 0 0.94");
            var golem = Spawn("Golem", 15f);
            Play("aim 0 0 1");
            Play("wait 1");
            foreach (string side in new[] { "L", "R" })
            {
                // Side L reads networker index 0 and side R index 1.
                Assert.Same(golem.gameObject, Networker.GetShoulderTarget(side == "L" ? 0 : 1));
                Vector3 pitch = Pivot("RotaryPitch" + side).position;
                Vector3 barrel = Pivot("RotaryMuzzle" + side).position - pitch;
                // The barrel, measured from the pitch pivot to the muzzle, must point within 1
                // degree of the golem's core.
                Assert.InRange(Vector3.Angle(barrel, golem.corePosition - pitch), 0f, 1f);
                Vector3 yawed = Pivot("RotaryYaw" + side).forward, facing = player.transform.forward;
                // Zeroing y compares only the horizontal turn, which must be near the golem's 20
                // degrees, between 15 and 25.
                yawed.y = facing.y = 0f;
                Assert.InRange(Vector3.Angle(yawed, facing), 15f, 25f);
            }
        }
    }
}
