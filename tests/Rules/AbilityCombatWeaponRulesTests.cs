/*
 * Unit tests that fix the numbers produced by the ability, combat and weapon rule functions and by
 * the turret burst state machine, each compared against a worked value. Default settings objects
 * are shared read-only across facts. A fact that needs a different setting builds its own object
 * with an initializer. Floats go through a local Eq helper that compares to three decimals.
 * Stateful inputs (ref accumulators, GrappleReelInput, TurretBurst) are stepped in sequence, so
 * each assertion depends on the state the earlier calls left behind.
 */
using SalvagerMod.Progression;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    /// <summary>
    /// Every expected value in this class assumes the default AbilitySettings, so changing a
    /// default field means reworking these numbers.
    /// </summary>
    public class AbilityRulesTests
    {
        /// <summary>
        /// Facts only read this instance; a fact that assigned one of its fields would silently
        /// change the defaults every other fact in the class sees.
        /// </summary>
        private static readonly AbilitySettings S = new AbilitySettings();

        /// <summary>
        /// Assert.Equal with precision 3 rounds both sides to three decimals, so results like 5f /
        /// 1.35f need only agree to about 0.001.
        /// </summary>
        private static void Eq(float expected, float actual) => Assert.Equal(expected, actual, 3);

        [Fact]
        public void PrimaryRateAndAux_WeaponsFreeNeedsOverdrive()
        {
            // 0.79 gives 1 and 0.8 gives 1.2, so the threshold is inclusive at exactly 0.8.
            Eq(1f, AbilityRules.AcceleratedFeedMultiplier(0.79f, S));
            Eq(1.2f, AbilityRules.AcceleratedFeedMultiplier(0.8f, S));
            // With the first flag off the result stays 1 even though the second argument is 5.
            Eq(1f, AbilityRules.PrimaryRateMultiplier(false, 5f, false, false, S));
            Eq(1.2f, AbilityRules.PrimaryRateMultiplier(true, 1f, false, true, S)); // WF idle without Overdrive
            Eq(1.2f, AbilityRules.PrimaryRateMultiplier(true, 1f, true, false, S)); // Overdrive alone adds nothing
            // 1.68 is 1.2 × 1.4: only with both flags set does the extra factor apply on top of
            // the 1.2 that each single flag gives above.
            Eq(1.68f, AbilityRules.PrimaryRateMultiplier(true, 1f, true, true, S));

            // The third flag alone leaves the 5 s interval untouched.
            Eq(5f, AbilityRules.AuxInterval(5f, false, true, S));
            Eq(5f / 1.35f, AbilityRules.AuxInterval(5f, true, false, S));
            // 1.75 is 1 + 0.35 + 0.40, so the second bonus is summed into the divisor rather than
            // multiplied by 1.35.
            Eq(5f / 1.75f, AbilityRules.AuxInterval(5f, true, true, S)); // bonuses add, not compound
        }

        [Fact]
        public void OverchargeAdd_DetonatesAtThresholdAndExpiresAfterGap()
        {
            // charge and last are threaded by ref through every call, so the asserts form one
            // timeline: the third argument is the current time, the fourth the amount added.
            float charge = 0f, last = 0f;
            Assert.False(AbilityRules.OverchargeAdd(ref charge, ref last, 0f, 2.5f, S));
            Assert.False(AbilityRules.OverchargeAdd(ref charge, ref last, 1f, -3f, S)); // cannot drain
            // The 4 s gap is measured from the call at time 1, so that call refreshed the
            // timestamp even though its negative amount was not added; charge is now 2.5 + 2.5 =
            // 5.
            Assert.False(AbilityRules.OverchargeAdd(ref charge, ref last, 5f, 2.5f, S)); // exactly 4 s: kept
            // 5 + 2 = 7 counts as reaching the threshold: the call returns true and resets charge
            // to 0.
            Assert.True(AbilityRules.OverchargeAdd(ref charge, ref last, 6f, 2f, S));   // 7 within tolerance
            Assert.Equal(0f, charge);
            Assert.False(AbilityRules.OverchargeAdd(ref charge, ref last, 7f, 5f, S));
            // 4.5 s after the call at time 7 the earlier 5 has expired, so charge restarts at the
            // new 5 instead of reaching 10.
            Assert.False(AbilityRules.OverchargeAdd(ref charge, ref last, 11.5f, 5f, S)); // 4.5 s gap: fresh
            Eq(5f, charge);
        }

        [Fact]
        public void HoverVerticalSpeed_ClampsOnlyAHeldAirborneFastFall()
        {
            // -10 is clamped to -4 and -3 passes untouched. The second flag cleared, the third
            // flag set, or hoverEnabled off all leave -10 unclamped.
            Eq(-4f, AbilityRules.HoverVerticalSpeed(-10f, true, false, S));
            Eq(-3f, AbilityRules.HoverVerticalSpeed(-3f, true, false, S));
            Eq(-10f, AbilityRules.HoverVerticalSpeed(-10f, false, false, S));
            Eq(-10f, AbilityRules.HoverVerticalSpeed(-10f, true, true, S));
            Eq(-10f, AbilityRules.HoverVerticalSpeed(-10f, true, false, new AbilitySettings { hoverEnabled = false }));
        }

        [Fact]
        public void BarrierArmorAndStats_CappedAndClamped()
        {
            // 2 gives 4, while 20 stops at 10, the cap. A zero count or a zero second argument
            // yields 0.
            Eq(4f, AbilityRules.BarrierForSalvage(2, 100f, S));
            Eq(10f, AbilityRules.BarrierForSalvage(20, 100f, S));
            Eq(0f, AbilityRules.BarrierForSalvage(0, 100f, S));
            Eq(0f, AbilityRules.BarrierForSalvage(5, 0f, S));
            // A negative tier gives 0 armor rather than a negative value, and tier 7 stays at 12.
            Eq(0f, AbilityRules.TierArmor(-1, S));
            Eq(12f, AbilityRules.TierArmor(7, S));

            // With the second flag off, the third flag changes nothing: armor is the tier's 12 and
            // move stays 1.
            AbilityRules.StatBonuses(4, false, true, S, out float armor, out float move);
            Assert.Equal((12f, 1f), (armor, move)); // Siege Protocol only under Overdrive
            AbilityRules.StatBonuses(4, true, false, S, out armor, out move);
            Eq(12f, armor);
            Eq(1.2f, move);
            // With both flags set, armor rises by 30 to 42 and move falls to 0.96, which is the
            // 1.2 from the previous case times 0.8.
            AbilityRules.StatBonuses(4, true, true, S, out armor, out move);
            Eq(42f, armor);
            Eq(0.96f, move);
        }

        [Fact]
        public void Harpoon_StepClipsToRangeAndMissTimeSumsBothLegs()
        {
            // From position 0, speed 260 × dt 0.1 gives a 26 step, well short of the 125 range.
            Eq(26f, AbilityRules.HarpoonStep(0f, 260f, 0.1f, 125f, out bool max));
            Assert.False(max);
            // From 110 only 15 remains before 125, so the 26 step is clipped and the out flag
            // reports the range was reached.
            Eq(15f, AbilityRules.HarpoonStep(110f, 260f, 0.1f, 125f, out max));
            Assert.True(max);
            // Already past the range, the step is 0.
            Eq(0f, AbilityRules.HarpoonStep(130f, 260f, 0.1f, 125f, out max));
            // A negative speed yields no movement and does not set the flag.
            Eq(0f, AbilityRules.HarpoonStep(10f, -260f, 0.1f, 125f, out max));
            Assert.False(max);
            // The miss time is the outbound leg plus the return leg, each distance divided by that
            // leg's speed: 125 / 260 + 125 / 380.
            Eq(125f / 260f + 125f / 380f, AbilityRules.HarpoonMissSeconds(125f, S));
            // Zero speeds do not produce a division by zero here; a distance of 2 gives a finite
            // 4.
            Eq(4f, AbilityRules.HarpoonMissSeconds(2f, new AbilitySettings { harpoonSpeed = 0f, harpoonRetractSpeed = 0f }));
        }

        [Fact]
        public void RailSpikeProc_FirstThenRestUpToPierce()
        {
            // Index 0 gets the full 1 and index 2 gets 0.5. Index 3 and negative indices get -1.
            // With railSpikePierce 0, index 0 still gets 1.
            Eq(1f, AbilityRules.RailSpikeProc(0, S));
            Eq(0.5f, AbilityRules.RailSpikeProc(2, S));
            Eq(-1f, AbilityRules.RailSpikeProc(3, S));
            Eq(-1f, AbilityRules.RailSpikeProc(-1, S));
            Eq(1f, AbilityRules.RailSpikeProc(0, new AbilitySettings { railSpikePierce = 0 }));
        }

        [Fact]
        public void PistonLandingDamage_RisesWithFallSpeed()
        {
            // A negative speed gives the floor of 4, 25 gives 6, midway to the ceiling of 8, and
            // 100 stops at 8.
            Eq(4f, AbilityRules.PistonLandingDamage(-10f, S));
            Eq(6f, AbilityRules.PistonLandingDamage(25f, S));
            Eq(8f, AbilityRules.PistonLandingDamage(100f, S));
            // With the full-damage speed set to 0, even a zero fall speed gives the full 8 instead
            // of dividing by zero.
            Eq(8f, AbilityRules.PistonLandingDamage(0f, new AbilitySettings { pistonFullDamageFallSpeed = 0f }));
        }

        [Fact]
        public void Jet_ClimbTargetAndFlySpeed()
        {
            // The climb target falls as the first argument falls: 30 gives 8, 15 gives 6, -17.5
            // gives 2, and -60 bottoms out at 0.
            Eq(8f, AbilityRules.JetClimbTarget(30f, S));
            Eq(6f, AbilityRules.JetClimbTarget(15f, S));
            Eq(2f, AbilityRules.JetClimbTarget(-17.5f, S));
            Eq(0f, AbilityRules.JetClimbTarget(-60f, S));
            // With a hold pitch of 5, the expected values move the step from 2 down to 0 to
            // between -0.5 and -1.
            var flat = new AbilitySettings { jetHoldPitch = 5f }; // forced to -1
            Eq(2f, AbilityRules.JetClimbTarget(-0.5f, flat));
            Eq(0f, AbilityRules.JetClimbTarget(-1f, flat));

            // The results fit 1.8 times the first argument clamped to between half and 1.5 times
            // the base. Thus 7 stays 7 (12.6), 2 rises to 3.5 (6.3), and 20 drops to 10.5 (18.9).
            Eq(12.6f, AbilityRules.JetFlySpeed(7f, 7f, S));
            Eq(6.3f, AbilityRules.JetFlySpeed(2f, 7f, S));
            Eq(18.9f, AbilityRules.JetFlySpeed(20f, 7f, S));
            // The optional last argument 2 lifts the upper bound to twice the base, 14, so the
            // result is 14 × 1.8 = 25.2.
            Eq(25.2f, AbilityRules.JetFlySpeed(20f, 7f, S, 2f));
            // With the base at 0.1, the 1 is clamped to 0.15, and 0.15 × 1.8 = 0.27.
            Eq(0.27f, AbilityRules.JetFlySpeed(1f, 0f, S)); // base floored at 0.1
        }

        [Fact]
        public void JetStep_EasesTowardInputAndClimbTarget()
        {
            // dt 0.02: horizontal step 0.8, vertical step 1.0.
            float vx = 0f, vy = 0f, vz = 0f;
            // From rest, vx moves at most 0.8 toward the target of 10. vy moves 1.0 toward 4 + 0.2
            // = 4.2.
            AbilityRules.JetStep(ref vx, ref vy, ref vz, 1f, 0f, 10f, 4f, 0.2f, 0.02f, S);
            Eq(0.8f, vx);
            Eq(1f, vy);
            vx = 9.5f; vy = 4f;
            // Input (2, 0) is normalised to length 1, so the target is 10, and 9.5 is within one
            // 0.8 step, so it lands exactly on 10. vy likewise reaches 4.2.
            AbilityRules.JetStep(ref vx, ref vy, ref vz, 2f, 0f, 10f, 4f, 0.2f, 0.02f, S); // normalised, snaps
            Eq(10f, vx);
            Eq(4.2f, vy);
            vx = 0f; vz = 4.6f;
            // Input length 0.5 halves the target to 5, and 4.6 is within one step of it.
            AbilityRules.JetStep(ref vx, ref vy, ref vz, 0f, 0.5f, 10f, 4f, 0.2f, 0.02f, S); // short input scales
            Eq(5f, vz);
            vx = 3f; vz = 7f;
            // An input of length 0.05 leaves both horizontal components untouched instead of
            // easing them toward zero.
            AbilityRules.JetStep(ref vx, ref vy, ref vz, 0.05f, 0f, 10f, 4f, 0f, 0.02f, S); // dead zone keeps drift
            Assert.Equal((3f, 7f), (vx, vz));
        }

        [Fact]
        public void GrappleReelInput_HoldReelsAndClickPullRunsOnBudget()
        {
            // Constructed with the first argument true, the input starts reeling with one counted
            // press and no auto-pull.
            var hold = new GrappleReelInput(true, 0.5f);
            Assert.Equal((true, false, 1), (hold.Reeling, hold.AutoPulling, hold.ReelPresses));
            Assert.Equal(GrappleInputEvent.None, hold.Step(true, 0.1f));
            Assert.Equal(GrappleInputEvent.Released, hold.Step(false, 0.1f));
            Assert.False(hold.Reeling);

            // Constructed with the first argument false and a 0.5 budget, it starts an auto-pull
            // with no press counted.
            var click = new GrappleReelInput(false, 0.5f);
            Assert.Equal((true, true, 0), (click.Reeling, click.AutoPulling, click.ReelPresses));
            Assert.Equal(GrappleInputEvent.None, click.Step(false, 0.25f));
            Assert.Equal(GrappleInputEvent.None, click.Step(false, 0.25f)); // the draining step still pulls
            // Budget 0.5 in 0.25 steps: the second step drains it to zero yet still returns None,
            // and only the third step reports AutoPullEnded and stops reeling.
            Assert.Equal(GrappleInputEvent.AutoPullEnded, click.Step(false, 0.25f));
            Assert.False(click.Reeling);

            var takeover = new GrappleReelInput(false, 0.5f);
            // Pressing during an auto-pull returns Pressed, cancels the auto-pull and counts the
            // press.
            Assert.Equal(GrappleInputEvent.Pressed, takeover.Step(true, 0.1f));
            Assert.Equal((false, 1), (takeover.AutoPulling, takeover.ReelPresses));

            // A zero budget means no auto-pull starts, and the first step reports AutoPullEnded
            // right away.
            var holdOnly = new GrappleReelInput(false, 0f); // 0 reverts to hold-only
            Assert.False(holdOnly.Reeling);
            Assert.Equal(GrappleInputEvent.AutoPullEnded, holdOnly.Step(false, 0.1f));
        }
    }

    public class CombatRulesTests
    {
        private static void Eq(float expected, float actual) => Assert.Equal(expected, actual, 3);

        [Fact]
        public void HarpoonCooldownHeavinessAndMarkBonus()
        {
            // Only hitting an enemy or terrain consumes the cooldown; a miss or an invalid target
            // leaves it ready.
            Assert.True(CombatRules.HarpoonConsumesCooldown(HarpoonOutcome.Enemy));
            Assert.True(CombatRules.HarpoonConsumesCooldown(HarpoonOutcome.Terrain));
            Assert.False(CombatRules.HarpoonConsumesCooldown(HarpoonOutcome.Miss));
            Assert.False(CombatRules.HarpoonConsumesCooldown(HarpoonOutcome.InvalidTarget));

            // champion, boss, ungrabbable, unmovable, movableMotor, largeHull, mass, largeHullIsHeavy, threshold
            Assert.False(CombatRules.IsHeavy(false, false, false, false, true, false, 100f, true, 250f));
            // Without the movable-motor flag the target is heavy regardless of mass.
            Assert.True(CombatRules.IsHeavy(false, false, false, false, false, false, 100f, true, 250f));
            // A large hull is heavy only while largeHullIsHeavy is set.
            Assert.True(CombatRules.IsHeavy(false, false, false, false, true, true, 100f, true, 250f));
            Assert.False(CombatRules.IsHeavy(false, false, false, false, true, true, 100f, false, 250f));
            // Mass equal to the threshold already counts as heavy.
            Assert.True(CombatRules.IsHeavy(false, false, false, false, true, false, 250f, true, 250f));
            // A threshold of 0 turns the mass test off, so even 5000 is not heavy.
            Assert.False(CombatRules.IsHeavy(false, false, false, false, true, false, 5000f, true, 0f));

            // Default HarpoonSettings: the bonus is 1 for Normal, 2 for Large and 3 for Boss.
            var h = new HarpoonSettings();
            Assert.Equal(1, CombatRules.MarkKillBonus(SalvageCategory.Normal, h));
            Assert.Equal(2, CombatRules.MarkKillBonus(SalvageCategory.Large, h)); // pays the elite bonus
            Assert.Equal(3, CombatRules.MarkKillBonus(SalvageCategory.Boss, h));
        }

        [Fact]
        public void PullStepSpeed_ClosesGapInOneStepUpToCap()
        {
            // A gap of 3 closed in 0.02 s would need 150, so it is capped at 60.
            Eq(60f, CombatRules.PullStepSpeed(8f, 5f, 60f, 0.02f));
            // A gap of 0.5 over 0.02 s needs exactly 25, under the cap.
            Eq(25f, CombatRules.PullStepSpeed(5.5f, 5f, 60f, 0.02f));
            Eq(0f, CombatRules.PullStepSpeed(5f, 5f, 60f, 0.02f));
            // A zero dt gives 0 rather than dividing by zero.
            Eq(0f, CombatRules.PullStepSpeed(8f, 5f, 60f, 0f));
        }

        private static (float, float, float) Grapple(float vx, float vy, float vz, float dx)
        {
            // Head along +x; reel 40, accel 140 * dt 0.02 = 2.8, max 50.
            CombatRules.GrappleVelocity(ref vx, ref vy, ref vz, dx, 0f, 0f, 40f, 140f, 50f, 0.02f);
            return (vx, vy, vz);
        }

        [Fact]
        public void GrappleVelocity_DropsOutwardTopsUpRadialAndCaps()
        {
            // The outward -5 is discarded before the 2.8 acceleration is added, so vx ends at 2.8.
            // The sideways vy of 3 is kept.
            var v = Grapple(-5f, 3f, 0f, 10f);
            Eq(2.8f, v.Item1);
            Eq(3f, v.Item2);
            Eq(40f, Grapple(39f, 0f, 0f, 10f).Item1); // never past the reel speed
            // A speed already above the reel speed but below the 50 maximum is left as it is.
            Eq(45f, Grapple(45f, 0f, 0f, 10f).Item1);
            // 60 is cut down to the 50 maximum.
            Eq(50f, Grapple(60f, 0f, 0f, 10f).Item1);
            Assert.Equal((-7f, 1f, 2f), Grapple(-7f, 1f, 2f, 0f)); // at the head: unchanged
        }

        /// <summary>
        /// Callers give only the horizontal offset dx and dz, so dy is always 0; the optional max
        /// and gravity feed the matching parameters.
        /// </summary>
        private static (float x, float y, float z) Reel(float vx, float vy, float vz, float dx, float dz, float max = 50f, float gravity = 0f)
        {
            // attach 20, arrive 2.5, reel 40, boost 0.2, accel 140, damping 4, dt 0.02
            CombatRules.ReelVelocity(ref vx, ref vy, ref vz, dx, 0f, dz, 20f, 2.5f, 40f, 0.2f, 140f, max, 4f, gravity, 0.02f);
            return (vx, vy, vz);
        }

        [Fact]
        public void ReelVelocity_RampsBoostDampsSideAndKeepsBudget()
        {
            // Per-step factor for the sideways component: exp(-damping × dt) = exp(-0.08), about
            // 0.923.
            float keep = (float)System.Math.Exp(-4 * 0.02);
            // At the attach distance the target is the plain reel speed 40, and from rest only one
            // 2.8 acceleration step is taken.
            Eq(2.8f, Reel(0f, 0f, 0f, 0f, 20f).z);            // at attach: target 40, accel-limited
            // At the arrival distance the target is 40 × 1.2 = 48, reachable from 47 in one step.
            Eq(48f, Reel(0f, 0f, 47f, 0f, 2.5f).z);           // at arrival: full boost
            Eq(45f, Reel(0f, 0f, 44f, 0f, 2.5f, max: 45f).z); // boost capped by max speed
            Eq(48f, Reel(0f, 0f, 47f, 0f, 2.5f, max: 0f).z);  // 0 disables the cap

            // Heading along +z, the x part is sideways and decays by keep. The outward -5 on z is
            // dropped, then 2.8 is added.
            var v = Reel(10f, 0f, -5f, 0f, 20f);              // outward dropped, sideways damped
            Eq(10f * keep, v.x);
            Eq(2.8f, v.z);
            // Radial 40 is kept, and the damped sideways part is trimmed so the total is 50:
            // sqrt(2500 - 1600) = 30.
            v = Reel(40f, 0f, 40f, 0f, 20f);                  // side trimmed to sqrt(50^2 - 40^2)
            Eq(30f, v.x);
            Eq(40f, v.z);
            // dx 20 makes y sideways, so the -1 gravity is added to vy and then damped to -keep.
            v = Reel(0f, 0f, 0f, 20f, 0f, gravity: -1f);      // gravity added first, damped as sideways
            Eq(-keep, v.y);
            // At zero offset nothing changes, not even gravity.
            Assert.Equal((3f, 4f, 5f), Reel(3f, 4f, 5f, 0f, 0f, gravity: -1f));
        }

        [Fact]
        public void ClampSpeedAndScrapcasterVolley()
        {
            // (30, 40) has length 50, so clamping to 25 scales both by 0.5.
            float x = 30f, y = 40f, z = 0f;
            CombatRules.ClampSpeed(ref x, ref y, ref z, 25f);
            Assert.Equal((15f, 20f), (x, y));
            // A limit of 0 leaves the vector as it is.
            CombatRules.ClampSpeed(ref x, ref y, ref z, 0f);
            Assert.Equal((15f, 20f), (x, y));

            // With both flags set, the volley takes the alternate shot count, damage and proc
            // values.
            CombatRules.ScrapcasterVolley(true, true, 3f, 1f, 2, 2.2f, 0.5f, out int shots, out float dmg, out float proc);
            Assert.Equal((2, 2.2f, 0.5f), (shots, dmg, proc));
            // A shot count of 0 is raised to 1.
            CombatRules.ScrapcasterVolley(true, true, 3f, 1f, 0, 2.2f, 0.5f, out shots, out dmg, out proc);
            Assert.Equal(1, shots);
            // With the second flag off, the base values 3 and 1 are used with a single shot.
            CombatRules.ScrapcasterVolley(true, false, 3f, 1f, 2, 2.2f, 0.5f, out shots, out dmg, out proc);
            Assert.Equal((1, 3f, 1f), (shots, dmg, proc));
        }
    }

    public class WeaponRulesTests
    {
        private static readonly ShredderSettings Sh = new ShredderSettings();
        private static readonly SiegeSettings Si = new SiegeSettings();
        private static readonly ArcSettings Ar = new ArcSettings();

        private static void Eq(float expected, float actual) => Assert.Equal(expected, actual, 3);

        /// <summary>
        /// Only choices 0 to 2 map to a core; anything outside maps to None.
        /// </summary>
        [Fact]
        public void CoreForChoice_MapsZeroToTwoElseNone()
        {
            Assert.Equal(PrimaryCore.Arc, WeaponRules.CoreForChoice(2));
            Assert.Equal(PrimaryCore.None, WeaponRules.CoreForChoice(-1));
            Assert.Equal(PrimaryCore.None, WeaponRules.CoreForChoice(3));
        }

        [Fact]
        public void Shredder_SpinRateSpreadAndPenalty()
        {
            // Spin-up from 0 over 0.6 s reaches only 0.5. With the last flag set, even a 0.01 s
            // step jumps to full spin.
            Eq(0.5f, WeaponRules.ShredderSpinStep(0f, true, 0f, 0.6f, false, Sh));
            Eq(1f, WeaponRules.ShredderSpinStep(0f, true, 0f, 0.01f, true, Sh));
            Eq(1f, WeaponRules.ShredderSpinStep(0.9f, true, 0f, 0.6f, false, Sh));
            // Not firing with 0.35 s idle is still within the grace period, so spin holds at 0.5.
            Eq(0.5f, WeaponRules.ShredderSpinStep(0.5f, false, 0.35f, 0.5f, false, Sh)); // within grace: holds
            // At 0.5 s idle the last flag no longer holds spin, and it decays to 0.25.
            Eq(0.25f, WeaponRules.ShredderSpinStep(0.5f, false, 0.5f, 0.4f, true, Sh));  // Overdrive holds only while firing
            // Decay stops at 0 rather than going negative.
            Eq(0f, WeaponRules.ShredderSpinStep(0.1f, false, 1f, 1.6f, false, Sh));

            // Spin 0.5 gives 9, midway between the 7 at no spin and the 11 at full spin. Full spin
            // with the flag set gives 11 × 1.2 = 13.2.
            Eq(9f, WeaponRules.ShredderShotsPerSecond(0.5f, 1f, false, Sh));
            Eq(13.2f, WeaponRules.ShredderShotsPerSecond(1f, 1f, true, Sh));
            // Spin above 1 is clamped to 1 (11). Spin below 0 is clamped to 0, so with multiplier
            // 2 the result is 7 × 2 = 14.
            Eq(11f, WeaponRules.ShredderShotsPerSecond(2f, 1f, false, Sh));
            Eq(14f, WeaponRules.ShredderShotsPerSecond(-1f, 2f, false, Sh));
            // A zero multiplier is floored so the rate stays positive: 7 × 0.01 = 0.07.
            Eq(0.07f, WeaponRules.ShredderShotsPerSecond(0f, 0f, false, Sh));

            // Negative input gives the floor 0.4, 0.5 gives 0.9, and 3 stops at 2.4.
            Eq(0.4f, WeaponRules.ShredderSpread(-1f, Sh));
            Eq(0.9f, WeaponRules.ShredderSpread(0.5f, Sh));
            Eq(2.4f, WeaponRules.ShredderSpread(3f, Sh));
            // The penalty applies at 0.98 but not at 0.97, so the cut-off lies between them.
            Eq(0.1f, WeaponRules.ShredderMovePenalty(0.98f, Sh));
            Eq(0f, WeaponRules.ShredderMovePenalty(0.97f, Sh));
        }

        [Fact]
        public void ConsumeShots_FiresWholeShotsAndCapsCatchUp()
        {
            float acc = 0f;
            // 10 shots/s × 0.25 s owes 2.5, so 2 whole shots fire and 0.5 carries over.
            Assert.Equal(2, WeaponRules.ConsumeShots(ref acc, 10f, 0.25f, 6));
            Eq(0.5f, acc);
            // A negative rate fires nothing and leaves the carried 0.5 untouched.
            Assert.Equal(0, WeaponRules.ConsumeShots(ref acc, -10f, 1f, 6));
            Eq(0.5f, acc);
            acc = 0f; // a stall: 20 owed, 6 fired, 6 carried, the rest dropped
            // 10 × 2 s owes 20, but only 6 fire. The accumulator is left at 6 and the other 8 are
            // discarded.
            Assert.Equal(6, WeaponRules.ConsumeShots(ref acc, 10f, 2f, 6));
            Eq(6f, acc);
        }

        [Fact]
        public void Siege_IntervalFloorAndDamageByVictim()
        {
            // The results fit 1.1 divided by the argument: 2 gives 0.55, and 100 is held at the
            // 0.1 floor.
            Eq(0.55f, WeaponRules.SiegeInterval(2f, Si));
            Eq(0.1f, WeaponRules.SiegeInterval(100f, Si));
            // A zero argument is floored to 0.01, giving 1.1 / 0.01 = 110 rather than infinity.
            Assert.Equal(110f, WeaponRules.SiegeInterval(0f, Si), 2);
            // With the first flag set the coefficient is 5.5 regardless of the second argument.
            Eq(5.5f, WeaponRules.SiegeDamageCoefficient(true, 100f, Si));
            // Otherwise 3.3 applies up to and including 7, and 0 just above it.
            Eq(3.3f, WeaponRules.SiegeDamageCoefficient(false, 7f, Si));
            Eq(0f, WeaponRules.SiegeDamageCoefficient(false, 7.01f, Si));
        }

        [Fact]
        public void Arc_CoefficientJumpsIntervalAndChain()
        {
            // The flag raises the direct coefficient by 1.2×: 1.65 to 1.98.
            Eq(1.65f, WeaponRules.ArcDirectCoefficient(false, Ar));
            Eq(1.98f, WeaponRules.ArcDirectCoefficient(true, Ar));
            Assert.Equal((3, 5), (WeaponRules.ArcChainJumps(false, Ar), WeaponRules.ArcChainJumps(true, Ar)));
            // A negative jump count is clamped to 0.
            Assert.Equal(0, WeaponRules.ArcChainJumps(false, new ArcSettings { chainJumps = -2 }));
            // 0.3125 is 1 / 3.2.
            Eq(0.3125f, WeaponRules.ArcInterval(2f, Ar));
            // A zero shotsPerSecond is floored, giving an interval of 1 / 0.1 = 10.
            Eq(10f, WeaponRules.ArcInterval(1f, new ArcSettings { shotsPerSecond = 0f }));

            // Each jump multiplies the previous damage by 0.55: 10 → 5.5 → 3.025 → 1.664.
            float[] d = WeaponRules.ArcChainDamages(10f, 3, 0.55f);
            Assert.Equal(3, d.Length);
            Eq(5.5f, d[0]);
            Eq(3.025f, d[1]);
            Eq(1.664f, d[2]);
            Assert.Empty(WeaponRules.ArcChainDamages(10f, -2, 0.55f));
            // The orb carries the first chain damage, and bounces are the jumps minus one.
            WeaponRules.ArcOrbParameters(10f, 3, 0.55f, out float orb, out int bounces);
            Eq(5.5f, orb);
            Assert.Equal(2, bounces);
            // Zero jumps give 0 bounces, not -1.
            WeaponRules.ArcOrbParameters(10f, 0, 0.55f, out orb, out bounces);
            Assert.Equal(0, bounces);
        }
    }

    /// <summary>
    /// Each Step takes dt, the fire flag, shot interval, rounds per burst and full recovery time,
    /// and returns the shots fired during that step.
    /// </summary>
    public class TurretBurstTests
    {
        [Fact]
        public void Step_FullBurstThenFullRecovery()
        {
            var b = new TurretBurst(); // interval 0.1, 3 rounds, recovery 1
            // The first shot of a burst fires at once, before a full interval has passed.
            Assert.Equal(1, b.Step(0.05f, true, 0.1f, 3, 1f));
            // 0.25 s covers two more 0.1 s intervals, so rounds two and three fire in one step.
            // The burst is then done and cooling starts at the full 1 s.
            Assert.Equal(2, b.Step(0.25f, true, 0.1f, 3, 1f)); // several shots in one long tick
            Assert.Equal((true, false, 0f), (b.Cooling, b.Firing, b.shotTimer));
            Assert.Equal(1f, b.cooling, 4);
            Assert.Equal(0, b.Step(0.6f, true, 0.1f, 3, 1f));
            // 1 - 0.6 - 0.6 = -0.2: the overshoot stays in cooling instead of being reset to 0.
            Assert.Equal(0, b.Step(0.6f, true, 0.1f, 3, 1f)); // overshoot below zero is kept
            Assert.Equal(-0.2f, b.cooling, 4);
            Assert.Equal(1, b.Step(0.01f, true, 0.1f, 3, 1f));
            // With a zero interval, even a 0.001 s step still fires one round.
            Assert.Equal(1, new TurretBurst().Step(0.001f, true, 0f, 5, 1f)); // zero interval: 0.01 s minimum
        }

        [Fact]
        public void Step_HoldingFireAbandonsWithPartialRecoveryAndNoBacklog()
        {
            var b = new TurretBurst(); // interval 0.1, 6 rounds, recovery 2
            // Rounds fire at 0, 0.1 and 0.2 s, giving 3 in one 0.25 s step.
            Assert.Equal(3, b.Step(0.25f, true, 0.1f, 6, 2f));
            Assert.Equal(0, b.Step(0.2f, false, 0.1f, 6, 2f));
            Assert.Equal(1, b.Step(0.01f, true, 0.1f, 6, 2f)); // firing again resets the idle clock
            Assert.Equal(0, b.Step(0.2f, false, 0.1f, 6, 2f));
            Assert.True(b.Firing);
            // Two 0.2 s steps without firing reach 0.4 s idle, which ends the burst early.
            Assert.Equal(0, b.Step(0.2f, false, 0.1f, 6, 2f)); // 0.4 s idle: abandoned
            Assert.False(b.Firing);
            // Recovery is scaled by the rounds used: 2 s × 4 / 6.
            Assert.Equal(2f * 4f / 6f, b.cooling, 4);           // 4 of 6 rounds used

            var fresh = new TurretBurst();
            // Five idle seconds bank no shots, so the next firing step yields only the single
            // opening round.
            Assert.Equal(0, fresh.Step(5f, false, 0.5f, 6, 2f)); // no backlog builds up
            Assert.Equal(1, fresh.Step(0.01f, true, 0.5f, 6, 2f));
        }

        [Fact]
        public void SustainedRate_CountsGapsPlusRecovery()
        {
            // Five rounds take four 0.1 s gaps (0.4 s) plus 1 s of recovery, so 5 rounds per 1.4
            // s.
            Assert.Equal(5f / 1.4f, TurretBurst.SustainedRate(0.1f, 5, 1f), 3);
        }
    }
}
