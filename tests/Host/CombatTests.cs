/*
 * Plays the Salvager's base skills and kill rewards in a booted game, one scenario per test. Each
 * test starts a run through the shared Host helpers and spawns enemies at set distances along z.
 * It drives input with Play commands, direct holds or fixed steps, then checks the damage reports,
 * the bodies, the log and the networker's salvage total. Every damage report reaches the hits list
 * through the TestScope callback, so a test clears the list before any phase whose hits it wants
 * to count alone. The "Booted game" collection makes these tests share one game and run one after
 * another with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;
using Object = UnityEngine.Object;

namespace SalvagerMod.Tests.Host
{
    // Issue 8: the base skills hit and kills award scrap (J6, J7, J9, J10, J11, J13, J14, J22), played as from
    // examples/Host: spawn, aim, move, hold, wait, and what the damage events, the bodies and the log show.
    [Collection("Booted game")]
    public sealed class CombatTests : IDisposable
    {
        /// <summary>
        /// Filled by the scope's callback with every damage report of the run, in arrival order;
        /// entries leave only through the explicit Clear calls in the tests.
        /// </summary>
        private readonly List<DamageReport> hits = new List<DamageReport>();
        private readonly TestScope scope;

        /// <summary>
        /// The scope gets the recording callback and the EnableDevCommands entry, the config value
        /// the armor test switches on.
        /// </summary>
        public CombatTests() => scope = new TestScope(hits.Add, SalvagerConfig.EnableDevCommands);

        public void Dispose() => scope.Dispose();

        /// <summary>
        /// The salvage total of the player's networker; the kill tests read it after each award to
        /// see the running sum.
        /// </summary>
        private static int Scrap => Networker.salvageTotal;

        /// <summary>
        /// Splits the recorded hits by victim and damage source, so a skill's own hits (Primary,
        /// Secondary, Utility, Special) are told apart from extra effects, which arrive as
        /// NoneSpecified.
        /// </summary>
        private DamageReport[] HitsOn(CharacterBody victim, DamageSource source)
            => hits.Where(h => h.victimBody == victim && h.damageInfo.damageType.damageSource == source).ToArray();

        [Fact]
        public void J6_EachScrapcasterVolley_HitsWhatItAimsAt_AndOverdriveDoublesTheVolley()
        {
            var player = Start();
            var golem = Spawn("Golem", 10f);
            Play("aim Golem");
            Play("hold skill1 1");
            var volleys = HitsOn(golem, DamageSource.Primary);
            // Holding the primary for one second yields exactly three volleys on the golem.
            Assert.Equal(3, volleys.Length);
            Assert.All(volleys, h => Assert.Equal(1.2f * player.damage, h.damageDealt, 3));
            // Every volley is the player's own and carries an empty proc chain mask.
            Assert.All(volleys, h => Assert.True(h.attackerBody == player && h.damageInfo.procChainMask.mask == 0));
            // Each volley is 1.2 × damage = 14.4, which puts player damage at 12. Three volleys
            // take the golem from 480 to 480 − 43.2 = 436.8, and the upper bound allows 1.5 of
            // slack above that.
            Assert.InRange(golem.healthComponent.health, 480f - 3 * 14.4f, 480f - 3 * 14.4f + 1.5f);

            // A short press of the special starts Overdrive. The half-second wait lets it settle
            // before aiming again, and clearing the hits keeps only the Overdrive volleys.
            Play("hold skill4 0.1");
            Play("wait 0.5");
            Play("aim Golem");
            hits.Clear();
            Play("hold skill1 1");
            volleys = HitsOn(golem, DamageSource.Primary);
            // In Overdrive the same one-second hold gives twice the volleys, six, each at 0.9 ×
            // damage instead of 1.2.
            Assert.Equal(6, volleys.Length);
            Assert.All(volleys, h => Assert.Equal(0.9f * player.damage, h.damageDealt, 3));
        }

        [Fact]
        public void J7_HarpoonOnALightEnemy_MarksItPullsItInAndStunsIt_AndStartsTheCooldown()
        {
            var player = Start();
            var lemurian = Spawn("Lemurian", 20f);
            Play("aim Lemurian");
            // A 0.1 s press fires the harpoon, and the next 0.1 s wait lets it reach the Lemurian
            // 20 m out and latch.
            Play("hold skill2 0.1");
            Play("wait 0.1");
            Assert.Single(Log("harpoon latched LemurianBody(Clone): LIGHT"));
            // The latch lands a single Secondary hit of 4 × damage, and the target gets the mark
            // buff.
            Assert.Equal(4f * player.damage, Assert.Single(HitsOn(lemurian, DamageSource.Secondary)).damageDealt, 3);
            Assert.True(lemurian.HasBuff(Combat.ReclamationMarks.markBuff));
            // A latch spends the only stock and starts a cooldown of more than 7 s.
            Assert.Equal(0, player.skillLocator.secondary.stock);
            Assert.True(player.skillLocator.secondary.cooldownRemaining > 7f);

            bool stunned = false;
            // Steps one fixed frame at a time, for at most 180 frames, and stops as soon as the
            // Lemurian's Body machine is in StunState. The check runs every frame because the stun
            // may end before the loop does.
            for (int i = 0; i < 180 && !stunned; i++)
            {
                Loop.Step();
                stunned = State(lemurian, "Body") == nameof(StunState);
            }
            Assert.True(stunned);
            // The Lemurian is pulled from 20 m to about 5 m from the player. The player stays at
            // the origin, so the pull moved only the target.
            float distance = Vector3.Distance(lemurian.corePosition, player.corePosition);
            Assert.InRange(distance, 4.9f, 5.5f);
            Assert.Equal(Vector3.zero, player.transform.position);
        }

        [Fact]
        public void J7_HarpoonOnAHeavyEnemy_LeavesItWhereItIs_AndReelsThePlayerWhileHeld()
        {
            var player = Start();
            var golem = Spawn("Golem", 20f);
            Play("aim Golem");
            // Holding the secondary for a full second keeps the reel going after the latch.
            Play("hold skill2 1");
            Assert.Single(Log("harpoon latched GolemBody(Clone): HEAVY -> not moved"));
            Assert.Single(Log("heavy target + M2 held: reeling self toward GolemBody(Clone)"));
            // The golem stays at z 20, while the player, who starts at the origin, passes z 15.
            Assert.Equal(20f, golem.transform.position.z, 1);
            Assert.True(player.transform.position.z > 15f, "the player reeled to z " + player.transform.position.z);
            Assert.Equal(0, player.skillLocator.secondary.stock);
            // Reeled in to the stop line, the latch lets go.
            Play("wait 1");
            // Checked after a further second, by which time the Weapon2 machine must be back in
            // Idle.
            Assert.Equal("Idle", State(player, "Weapon2"));
        }

        [Fact]
        public void J7_HarpoonOnTerrain_GrapplesThePlayerToIt_AndStartsTheCooldown()
        {
            var player = Start();
            // The aim points forward and downward, so the harpoon meets the ground a few metres
            // ahead instead of an enemy.
            Play("aim 0 -0.25 1");
            Play("hold skill2 0.6");
            Assert.Single(Log("harpoon Terrain at"));
            Assert.Single(Log("grapple detached (arrived)"));
            // The grapple carries the player from the origin to between 2.5 and 5 m along z, and
            // the cooldown starts just as it does for an enemy latch.
            Assert.InRange(player.transform.position.z, 2.5f, 5f);
            Assert.Equal(0, player.skillLocator.secondary.stock);
        }

        [Fact]
        public void J7_HarpoonThatMisses_ReelsBackWithoutTheCooldown()
        {
            var player = Start();
            Spawn("Lemurian", 20f);
            // Aiming mostly upward sends the harpoon over the Lemurian at 20 m into open air, so
            // it flies to its full range.
            Play("aim 0 1 0.2");
            Play("hold skill2 0.1");
            Play("wait 1");
            Assert.Single(Log("harpoon missed at 125.0 m: reeling in, no cooldown"));
            Assert.Equal("Idle", State(player, "Weapon2"));
            // With no hit the stock is still 1, no cooldown runs and no damage report was made.
            Assert.Equal(1, player.skillLocator.secondary.stock);
            Assert.Equal(0f, player.skillLocator.secondary.cooldownRemaining);
            Assert.Empty(hits);
        }

        [Fact]
        public void J9_ScrapThrusters_FlyWhileHeld_AndRamAnEnemyOncePerBurn_DamagingAndStunningIt()
        {
            var player = Start();
            var lemurian = Spawn("Lemurian", 8f);
            Play("move 0 1");
            // Holding through PlayerInput instead of a timed Play hold keeps the utility held
            // across the stepping loop below.
            PlayerInput.Hold("skill3", true);
            bool stunned = false;
            float peak = 0f;
            // Runs 48 fixed steps, 0.8 s at 60 steps a second. It tracks the highest height
            // reached and whether the Lemurian at 8 m was stunned at any step, since the stun may
            // be over by the end.
            for (int i = 0; i < 48; i++)
            {
                Loop.Step();
                peak = Mathf.Max(peak, player.transform.position.y);
                stunned |= State(lemurian, "Body") == nameof(StunState);
            }
            // The player is still in ScrapThrusters while the utility is held. Releasing it,
            // stopping and waiting a second must return the Body machine to GenericCharacterMain.
            Assert.Equal(nameof(Survivors.Salvager.SkillStates.ScrapThrusters), State(player, "Body"));
            PlayerInput.Hold("skill3", false);
            Play("move stop");
            Play("wait 1");

            Assert.True(peak > 2f && player.transform.position.z > 8f, "flew to " + player.transform.position);
            // There is exactly one Utility hit of 2.5 × damage: the ram lands once in the burn,
            // even though the player flew on past the target.
            Assert.Equal(2.5f * player.damage, Assert.Single(HitsOn(lemurian, DamageSource.Utility)).damageDealt, 3);
            Assert.True(stunned);
            Assert.Equal(nameof(GenericCharacterMain), State(player, "Body"));
        }

        [Fact]
        public void J10_PistonLeap_LandingBlastGrowsWithFallSpeed_AndTheSlamOnASecondPressHitsHardestAndStuns()
        {
            // The loadout's utility=1 selects the Piston Leap skill that this test plays.
            var player = Start("utility=1");
            var golem = Spawn("Golem", 5f);
            Play("hold skill3 0.1");
            Play("wait 0.5");
            // Half a second after the press the player is above 5 m, and the five-second wait
            // covers the fall and the landing.
            Assert.True(player.transform.position.y > 5f);
            Play("wait 5");
            Assert.Single(Log("piston leap landed at"));
            // The landing blast on the golem 5 m away comes to about 6 × damage after this fall,
            // between 5.9 and 6.1.
            Assert.InRange(Assert.Single(HitsOn(golem, DamageSource.Utility)).damageDealt, 5.9f * player.damage, 6.1f * player.damage);

            Play("wait 2");
            // Two seconds after the first landing the hits are cleared, so only the second leap's
            // hits count.
            hits.Clear();
            Play("hold skill3 0.1");
            Play("wait 0.4");
            // A second press 0.4 s into the leap triggers the slam. The slam deals a flat 8 ×
            // damage to its single target and leaves it in StunState.
            Play("hold skill3 0.1");
            Play("wait 1");
            Assert.Single(Log("piston leap: slam"));
            Assert.Single(Log("(slam): 800% shockwave, 1 hit"));
            Assert.Equal(8f * player.damage, Assert.Single(HitsOn(golem, DamageSource.Utility)).damageDealt, 3);
            Assert.Equal(nameof(StunState), State(golem, "Body"));
        }

        [Fact]
        public void J11_Overdrive_GivesTheBuffForSixSeconds_AndIgnitesTheEnemiesAroundThePlayer()
        {
            var player = Start();
            var near = Spawn("Lemurian", 10f);
            var far = Spawn("Golem", 20f);
            Play("hold skill4 0.1");
            Assert.True(player.HasBuff(SalvagerBuffs.overdriveBuff));
            // The ignition blast reaches the Lemurian at 10 m for 6 × damage with IgniteOnHit,
            // while the Golem at 20 m takes nothing.
            var blast = Assert.Single(HitsOn(near, DamageSource.Special));
            Assert.Equal(6f * player.damage, blast.damageDealt, 3);
            Assert.Equal(DamageType.IgniteOnHit, blast.damageInfo.damageType.damageType);
            Assert.DoesNotContain(hits, h => h.victimBody == far);

            // About 5.8 s after the press (the 0.1 s hold plus 5.7 s) the buff is still there.
            // After 0.3 s more, past 6 s, it is gone.
            Play("wait 5.7");
            Assert.True(player.HasBuff(SalvagerBuffs.overdriveBuff));
            Play("wait 0.3");
            Assert.False(player.HasBuff(SalvagerBuffs.overdriveBuff));
        }

        [Fact]
        public void J13_EachKillNearTheSalvager_AwardsItsCategoryOnce_WithABarrier()
        {
            var player = Start();
            // One victim of each category: a plain Lemurian, an elite, a Titan at 20 m and a boss
            // Lemurian.
            var victims = new[] { Spawn("Lemurian", 10f), Spawn("EliteLemurian", 10f), Spawn("Titan", 20f), Spawn("BossLemurian", 10f) };
            var totals = new List<int>();
            foreach (var victim in victims)
            {
                // Each victim is killed twice, and the second Kill must award nothing, so the
                // running total grows once per victim.
                Kill(victim);
                Kill(victim);
                totals.Add(Scrap);
            }
            // Totals of 1, 5, 13 and 33 mean awards of 1, 4, 8 and 20 in kill order.
            Assert.Equal(new[] { 1, 5, 13, 33 }, totals);
            // Cuts each award line from the '+' through the end of " scrap" (six characters),
            // giving "+N scrap" for each kill in order.
            Assert.Equal(new[] { "+1 scrap", "+4 scrap", "+8 scrap", "+20 scrap" },
                Log(" scrap for 'Player'").Select(l => l.Substring(l.IndexOf('+'), l.IndexOf(" scrap") - l.IndexOf('+') + 6)));
            Assert.Contains(Log("+8 scrap"), l => l.Contains("(Large TitanBody(Clone))"));
            // 2% of full health a point, at most 10% an award: 3.2 + 12.8 + 16 + 16.
            Assert.Equal(48f, player.healthComponent.barrier, 3);

            Play("wait 1.1");
            // After 1.1 s the corpses are destroyed, which Unity's object truth test reports as
            // false.
            Assert.All(victims, v => Assert.False(v));
        }

        [Fact]
        public void J13_NoSalvage_ForAMasterlessOrFriendlyVictim_OrAKillOutOfRange()
        {
            Start();
            // Instantiated straight from the Lemurian body prefab with no master and put on the
            // Monster team, so only the missing master sets it apart from a normal enemy.
            var masterless = Object.Instantiate(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("LemurianBody")), new Vector3(0f, 0f, 10f), Quaternion.identity);
            masterless.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            // One step lets the new body initialise before anything is killed.
            Loop.Step();
            var friendly = Spawn("Lemurian", 10f);
            // The friendly Lemurian moves onto the player's team, and the far one stands 100 m
            // away, out of salvage range.
            friendly.teamComponent.teamIndex = TeamIndex.Player;
            var far = Spawn("Lemurian", 100f);

            Kill(masterless.GetComponent<CharacterBody>());
            Kill(friendly);
            Kill(far);
            Assert.All(new[] { masterless.GetComponent<CharacterBody>(), friendly, far }, v => Assert.False(v.healthComponent.alive));
            Assert.Equal(0, Scrap);
            Assert.Empty(Log("scrap for"));
            // Only the masterless body writes a refusal line; the friendly and out-of-range kills
            // add nothing to the log.
            Assert.Single(Log("no salvage for LemurianBody(Clone) (projectile or masterless body)"));
        }

        [Fact]
        public void J14_AMarkedEnemy_TakesTheDirectPrimaryBonus_AndOneExtraHitInOverdrive()
        {
            var player = Start();
            var golem = Spawn("Golem", 20f);
            Play("aim Golem");
            // The harpoon marks the golem, and the half second lets the latch finish before the
            // hits are cleared.
            Play("hold skill2 0.1");
            Play("wait 0.5");
            hits.Clear();
            Play("hold skill1 0.1");
            // A marked target takes 1.2 × the direct primary damage, so the base volley deals 1.2
            // × 1.2 × damage.
            Assert.Equal(1.2f * 1.2f * player.damage, Assert.Single(HitsOn(golem, DamageSource.Primary)).damageDealt, 3);

            Play("wait 0.3");
            Play("hold skill4 0.1");
            hits.Clear();
            // In Overdrive, 0.6 s of fire gives four volleys at 1.2 × 0.9 × damage. It also gives
            // one extra hit of 1.2 × damage with no damage source and the Item damage color.
            Play("hold skill1 0.6");
            var primary = HitsOn(golem, DamageSource.Primary);
            Assert.Equal(4, primary.Length);
            Assert.All(primary, h => Assert.Equal(1.2f * 0.9f * player.damage, h.damageDealt, 3));
            var extra = Assert.Single(HitsOn(golem, DamageSource.NoneSpecified));
            Assert.Equal(1.2f * player.damage, extra.damageDealt, 3);
            Assert.Equal(DamageColorIndex.Item, extra.damageInfo.damageColorIndex);
        }

        [Fact]
        public void J14_KillingAMarkedEnemy_PaysTheMarkerTheKillBonus()
        {
            Start();
            Spawn("Lemurian", 20f);
            Play("aim Lemurian");
            Play("hold skill2 0.1");
            Play("wait 0.5");
            // The aim is taken again after the harpoon because the latch pulls a light enemy in; a
            // second of volleys then kills it.
            Play("aim Lemurian");
            Play("hold skill1 1");
            Assert.Single(Log("+1 scrap for 'Player' (PlayerMaster(Clone)) (mark kill bonus (Normal LemurianBody(Clone)))"));
            Assert.Single(Log("+1 scrap for 'Player' (PlayerMaster(Clone)) (Normal LemurianBody(Clone))"));
            // The kill pays the mark bonus and the normal category award, one scrap each.
            Assert.Equal(2, Scrap);
        }

        [Fact]
        public void J22_ArmorGrowsPerTier_AndOverdriveRaisesTheMoveSpeed_ThroughRecalculateStats()
        {
            var player = Start();
            // Base armor is 10 and move speed 7 before any scrap.
            Assert.Equal((10f, 7f), (player.armor, player.moveSpeed));
            SalvagerConfig.EnableDevCommands.Value = true;
            Play("salvager_give_scrap 70");
            Play("wait 0.1");
            // 70 salvage reaches the first tier and adds 3 armor; 190 in all reaches the second
            // and adds 3 more.
            Assert.Equal(13f, player.armor);
            Play("salvager_give_scrap 120");
            Play("wait 0.1");
            Assert.Equal(16f, player.armor);

            // Armor cuts a hit to 100/(100 + armor) of it.
            hits.Clear();
            player.healthComponent.TakeDamage(new DamageInfo { damage = 116f });
            // With 16 armor a 116-damage hit comes to 116 × 100 / 116 = 100.
            Assert.Equal(100f, Assert.Single(hits).damageDealt, 3);

            Play("hold skill4 0.1");
            // Overdrive raises move speed by 20 %, from 7 to 8.4. Six seconds later it is back to
            // 7, while the tier armor stays at 16.
            Assert.Equal(7f * 1.2f, player.moveSpeed, 3);
            Play("wait 6");
            Assert.Equal(7f, player.moveSpeed);
            Assert.Equal(16f, player.armor);
        }
    }
}
