/*
 * Runs a fresh game run for each test and checks three things: that holding jump in the air caps
 * the fall speed while the body hovers, that holding skill buttons puts the matching states on
 * their named state machines and spends stock, and that the status console command prints its two
 * progress lines. The constructor starts the run and looks up the player body. Each test then
 * drives the world by holding inputs and stepping the loop, and reads back motor, state machine
 * and log values. Dispose hands cleanup to the TestScope, which is created as a field before the
 * run starts.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using RoR2;
using SalvagerMod.Survivors.Salvager;
using SalvagerMod.Survivors.Salvager.Components;
using SalvagerMod.Survivors.Salvager.SkillStates;
using StandIn;
using UnityEngine;
using Xunit;

namespace SalvagerMod.Tests.Host
{
    // Issue 7: the game runs the body from the player's buttons (J12 Hover, the skills) and the console runs the plugin's
    // commands (J24 salvager_status), with the plugin booted as examples/Host boots it.
    [Collection("Booted game")]
    public sealed class GameplayTests : IDisposable
    {
        private readonly TestScope scope = new TestScope();
        private readonly CharacterBody body;

        public GameplayTests()
        {
            Game.StartRun();
            body = Game.playerBody;
            // Unity's implicit bool conversion makes this fail both for a null body and for a
            // destroyed one.
            Assert.True(body);
        }

        public void Dispose() => scope.Dispose();

        [Fact]
        public void J12_HoldingJumpInTheAir_FallsNoFasterThanTheHoverCap()
        {
            // The cap is read from the live config, so the assertions below follow whatever value
            // is configured.
            float cap = SalvagerConfig.Abilities.hoverMaxFallSpeed;
            var motor = body.characterMotor;
            var hover = body.GetComponent<SalvagerHover>();
            // The body is given 0.2 s to settle so that the jump starts from the ground, which the
            // next assertion checks.
            Loop.Run(0.2f);
            Assert.True(motor.isGrounded);

            PlayerInput.Hold("jump", true);
            // All three trackers start at 0, so rising motion never counts. fastestDrop measures
            // displacement per fixed step, which checks the cap independently of the motor's
            // reported velocity.
            float peak = 0f, fastestVelocity = 0f, fastestDrop = 0f;
            bool hovered = false, airborne = false;
            // The loop runs 120 steps with jump held the whole time, which spans the takeoff, the
            // apex and the hovered descent.
            for (int i = 0; i < 120; i++)
            {
                float before = body.transform.position.y;
                Loop.Step();
                float y = body.transform.position.y;
                peak = Mathf.Max(peak, y);
                fastestVelocity = Mathf.Min(fastestVelocity, motor.velocity.y);
                fastestDrop = Mathf.Min(fastestDrop, (y - before) / Time.fixedDeltaTime);
                hovered |= hover.hovering;
                airborne |= !motor.isGrounded;
            }

            Assert.True(airborne && peak > 1f, "the jump left the ground");
            Assert.True(hovered, "the hover engaged on the way down");
            // The body is still airborne after the loop, which shows the descent was held back for
            // the whole stretch.
            Assert.False(motor.isGrounded);
            // The velocity must reach the cap exactly, within 1e-3, and not merely stay under it.
            // For example, a cap of 5 needs the minimum to fall between -5.001 and -4.999.
            Assert.InRange(fastestVelocity, -cap - 1e-3f, -cap + 1e-3f);
            // The measured drop may be slower than the cap during the first hovered steps, but it
            // must never be faster.
            Assert.True(fastestDrop >= -cap - 1e-3f, "fell at " + fastestDrop + " m/s");

            // Let go, and gravity takes over again.
            PlayerInput.Hold("jump", false);
            Loop.Run(0.2f);
            // Either the body falls more than 1 m/s faster than the cap or it has already landed,
            // and either one shows the hover no longer limits it.
            Assert.True(motor.velocity.y < -cap - 1f || motor.isGrounded);
        }

        [Fact]
        public void HoldingASkillButton_EntersItsStateOnItsMachine_AndSpendsItsStock()
        {
            var locator = body.skillLocator;
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            var overdrive = EntityStateMachine.FindByCustomName(body.gameObject, "Overdrive");
            Loop.Run(0.2f);
            // Before any input, the Body machine must be in plain character movement and the
            // Weapon machine must be idle.
            Assert.IsType<GenericCharacterMain>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            Assert.IsType<Idle>(weapon.state);

            // The primary (no key press needed) fires again and again while held: 3 volleys a second.
            PlayerInput.Hold("skill1", true);
            int volleys = 0;
            EntityState last = null;
            // The 60 steps are treated as one second, which matches the three volleys a second.
            // Every step must show a Scrapcaster started from the primary slot.
            for (int i = 0; i < 60; i++)
            {
                Loop.Step();
                var state = Assert.IsType<Scrapcaster>(weapon.state);
                Assert.Same(locator.primary, state.activatorSkillSlot);
                // Each new state instance counts as a volley, even one of the same type. last
                // starts as null, so the first state counts.
                if (!ReferenceEquals(state, last)) volleys++;
                last = state;
            }
            PlayerInput.Hold("skill1", false);
            Assert.Equal(3, volleys);
            // Half a second after release, the last volley finishes and the Weapon machine drops
            // back to idle.
            Loop.Run(0.5f);
            Assert.IsType<Idle>(weapon.state);

            // The special wants a key press: held for a second it runs once and spends its one stock, and its cooldown runs.
            var special = locator.special;
            Assert.Equal(1, special.stock);
            PlayerInput.Hold("skill4", true);
            // A single step with the key held is enough to enter OverdriveActivate and spend the
            // only stock.
            Loop.Step();
            Assert.IsType<OverdriveActivate>(overdrive.state);
            Assert.Equal(0, special.stock);
            var first = overdrive.state;
            for (int i = 0; i < 60; i++)
            {
                Loop.Step();
                // While the key stays held, the machine may only keep the same instance or go
                // idle, so holding never starts a second activation.
                Assert.True(ReferenceEquals(first, overdrive.state) || overdrive.state is Idle);
            }
            PlayerInput.Hold("skill4", false);
            Assert.IsType<Idle>(overdrive.state);
            Assert.Equal(0, special.stock);
            // About one second has passed since activation (1 + 60 steps), so the remaining
            // cooldown should be the base interval minus 1, within ±0.1. An interval of 10 gives a
            // range of 8.9 to 9.1.
            Assert.InRange(special.cooldownRemaining, special.skillDef.baseRechargeInterval - 1.1f, special.skillDef.baseRechargeInterval - 0.9f);
        }

        [Fact]
        public void J24_SalvagerStatus_AnswersWithTheProgressLines()
        {
            Loop.Run(0.2f);
            // The log is cleared first so that only the lines printed by this command are counted.
            LogOutput.Clear();
            RoR2.Console.Run("salvager_status");
            var lines = LogOutput.Lines.Where(l => l.Contains("[Salvager] ")).ToArray();
            Assert.Equal(2, lines.Length);
            // The pattern requires salvage, a single-digit tier with a word in parentheses,
            // pending, and all four tier slots, ending the line.
            Assert.Matches(new Regex(@"\[Salvager\] salvage \d+, tier \d \(\w+\), pending \d+; T1=.+ T2=.+ T3=.+ T4=.+$"), lines[0]);
            Assert.Matches(new Regex(@"\[Salvager\] mode: .+; locked loadout: .+$"), lines[1]);
        }
    }
}
