using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Survivors.Salvager;
using SalvagerMod.Survivors.Salvager.SkillStates.RailSpike;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Issue 11: the Rail Spike (J8) in the secondary slot, played as from examples/Host: spawn, aim, wall, hold, wait,
    // salvager_rail, and what the damage events, the bodies and the log show. With defaults a full charge takes 0.6 s,
    // a release fires from 0.15 s, a held spike fires by itself 1 s after full charge, and 6.5 × damage is full damage.
    [Collection("Booted game")]
    public sealed class RailSpikeTests : IDisposable
    {
        private readonly List<DamageReport> hits = new List<DamageReport>();
        private readonly TestScope scope;
        private readonly CharacterBody player;

        public RailSpikeTests()
        {
            scope = new TestScope(hits.Add, SalvagerConfig.EnableDevCommands);
            player = Start("secondary=1");
            Assert.Equal("SalvagerRailSpike", player.skillLocator.secondary.skillDef.skillName);
        }

        public void Dispose() => scope.Dispose();

        private float FullDamage => 6.5f * player.damage;

        private DamageReport Hit(CharacterBody victim, DamageSource source)
            => Assert.Single(hits, h => h.victimBody == victim && h.damageInfo.damageType.damageSource == source);

        [Fact]
        public void J8_AFullChargePiercesTheLine_RootsTheHeavyEnemy_NailsTheOneByTheWall_AndTheScrapcasterDetonatesTheImpale()
        {
            var golem = Spawn("Golem", 11f);
            var lemurian = Spawn("Lemurian", 16f);
            Play("aim 0 0 1");
            Play("wall 18");
            Play("hold skill2 1.2");
            Play("wait 0.3");

            Assert.Single(Log("rail spike (server): charge 1.00, 2 on the line, 2 stunned 1 s, 1 nailed to the wall, 0 pinned in place, 1 heavy rooted"));
            Assert.Equal(FullDamage, Hit(golem, DamageSource.Secondary).damageDealt, 3);
            Assert.Equal(FullDamage, Hit(lemurian, DamageSource.Secondary).damageDealt, 3);
            Assert.True(golem.HasBuff(RailSpikeImpale.impaledBuff) && lemurian.HasBuff(RailSpikeImpale.impaledBuff));
            Assert.Equal(0, player.skillLocator.secondary.stock);
            // The heavy one is rooted where it stands; the light one hangs on the wall, its core 0.15 m off the wall and
            // its radius back from the hit point.
            Assert.Equal((0f, 11f), (golem.moveSpeed, golem.transform.position.z));
            Assert.True(golem.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.True(Vector3.Distance(new Vector3(0f, 1.5f, 16.85f), lemurian.corePosition) < 1e-3f, "nailed at " + lemurian.corePosition);
            Assert.Equal(nameof(StunState), State(lemurian, "Body"));

            // The golem's stun and root end after 1 s; the lemurian is held (and stunned) for the 2 s pin, then falls.
            Play("wait 1");
            Assert.Equal(nameof(GenericCharacterMain), State(golem, "Body"));
            Assert.Equal(5f, golem.moveSpeed);
            Assert.Equal(nameof(StunState), State(lemurian, "Body"));
            Assert.Equal(16.85f, lemurian.corePosition.z, 3);
            Play("wait 1.5");
            Assert.Equal(0f, lemurian.transform.position.y);

            Play("aim Golem");
            Play("hold skill1 0.1");
            Assert.Single(Log("impale detonated on GolemBody(Clone)"));
            Assert.Equal(2f * player.damage, Hit(golem, DamageSource.NoneSpecified).damageDealt, 3);
            Assert.False(golem.HasBuff(RailSpikeImpale.impaledBuff));
        }

        [Fact]
        public void J8_AReleaseBeforeTheMinimum_FiresAtTheMinimumCharge_AndAHeldSpikeFiresByItselfAfterTheHoldWindow()
        {
            var lemurian = Spawn("Lemurian", 12f);
            Play("aim Lemurian");
            Play("hold skill2 0.05");
            Assert.Equal(nameof(RailSpikeCharge), State(Game.playerBody, "Weapon2"));
            Play("wait 0.3");
            // A quarter charge: a quarter of the damage and of the stun, no pin, so the force throws it back.
            Assert.Single(Log("rail spike: charge 0.25, 1 enemy pierced"));
            Assert.Equal(0.25f * FullDamage, Hit(lemurian, DamageSource.Secondary).damageDealt, 3);
            Assert.Null(lemurian.GetComponent<RailPinController>());
            Assert.True(lemurian.transform.position.z > 13f, "thrown to z " + lemurian.transform.position.z);

            Play("wait 9");
            hits.Clear();
            Play("aim Lemurian");
            PlayerInput.Hold("skill2", true);
            float held = 0f;
            for (; held < 3f && State(Game.playerBody, "Weapon2") != nameof(RailSpikeFire); held += Time.fixedDeltaTime) Loop.Step();
            PlayerInput.Hold("skill2", false);
            Assert.InRange(held, 1.6f, 1.7f);
            Assert.Equal(FullDamage, Hit(lemurian, DamageSource.Secondary).damageDealt, 3);
        }

        [Fact]
        public void J8_WithNoWallBehindIt_APinnedEnemyIsHeldWhereItStandsForThePin()
        {
            var lemurian = Spawn("Lemurian", 12f);
            Vector3 at = lemurian.transform.position;
            Play("aim Lemurian");
            Play("hold skill2 1.2");
            Play("wait 0.1");
            Assert.Single(Log("1 on the line, 1 stunned 1 s, 0 nailed to the wall, 1 pinned in place, 0 heavy rooted"));
            Assert.NotNull(lemurian.GetComponent<RailPinController>());
            Play("wait 1.8");
            Assert.True(Vector3.Distance(at, lemurian.transform.position) < 1e-4f, "held at " + lemurian.transform.position);
            Assert.NotNull(lemurian.GetComponent<RailPinController>());
            Play("wait 0.2");
            Assert.Null(lemurian.GetComponent<RailPinController>());
        }

        [Fact]
        public void J8_SalvagerRail_ChargesAndFiresWithoutTheButton_AtTheNearestEnemyWithNearest()
        {
            SalvagerConfig.EnableDevCommands.Value = true;
            var lemurian = Spawn("Lemurian", 12f);
            Play("aim 0 0 -1");
            Play("salvager_rail 0.5 nearest");
            Assert.Single(Log("rail spike: aiming at LemurianBody(Clone) (12 m)"));
            Play("wait 0.4");
            Assert.Equal(nameof(RailSpikeCharge), State(Game.playerBody, "Weapon2"));
            Play("wait 0.3");
            // Released after 0.5 s of a 0.6 s charge.
            Assert.InRange(Hit(lemurian, DamageSource.Secondary).damageDealt, 0.75f * FullDamage, 0.9f * FullDamage);
            Assert.Equal(1, player.skillLocator.secondary.stock);

            // Without "nearest" it fires along the aim, away from the enemy.
            hits.Clear();
            Play("salvager_rail");
            Play("wait 1.5");
            Assert.Single(Log("rail spike: charge 1.00, 0 enemies pierced"));
            Assert.Empty(hits);
        }
    }
}
