/*
 * Checks the Rail Spike formulas in AbilityRules against hand-built AbilitySettings. These cover
 * charge time, minimum release time, charge-scaled damage, stun and pin, and the Overdrive
 * overrides for radius and root. They also cover where pinned bodies stack against a wall. Charge
 * holds only the timing fields and Shot only the full-charge payload. Each test passes an attack
 * speed or a charge fraction and compares the result with worked values.
 */
using SalvagerMod.Progression;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class RailSpikeRulesTests
    {
        // Full charge 0.8 s, halved under Overdrive; a release fires from a quarter of it.
        private static readonly AbilitySettings Charge = new AbilitySettings
        {
            railSpikeChargeSeconds = 0.8f,
            railSpikeOverdriveChargeMultiplier = 0.5f,
            railSpikeMinChargeFraction = 0.25f,
        };

        // Full-charge values: 600% damage, 1 s stun, 2 s pin; pins from half charge.
        private static readonly AbilitySettings Shot = new AbilitySettings
        {
            railSpikeDamage = 6f,
            railSpikeStunSeconds = 1f,
            railSpikePinSeconds = 2f,
            railSpikePinMinCharge = 0.5f,
        };

        [Fact]
        public void ChargeSeconds_OverdriveChargesFasterDownToTheFloor()
        {
            // The base time is divided by attack speed and multiplied under Overdrive: 0.8 / 1 =
            // 0.8, and × 0.5 = 0.4.
            Assert.Equal(0.8f, AbilityRules.RailSpikeChargeSeconds(1f, Charge, false), 4);
            Assert.Equal(0.4f, AbilityRules.RailSpikeChargeSeconds(1f, Charge, true), 4);
            // 0.4 s at attack speed 4 would be 0.1 s; the charge never drops below 0.2 s.
            Assert.Equal(0.2f, AbilityRules.RailSpikeChargeSeconds(4f, Charge, true), 4);
        }

        [Fact]
        public void MinChargeSeconds_IsAShareOfTheFullChargeHeldToIt()
        {
            // The minimum is the fraction times the full charge time: 0.25 × 0.8 = 0.2, or 0.25 ×
            // 0.4 = 0.1 under Overdrive.
            Assert.Equal(0.2f, AbilityRules.RailSpikeMinChargeSeconds(1f, Charge, false), 4);
            Assert.Equal(0.1f, AbilityRules.RailSpikeMinChargeSeconds(1f, Charge, true), 4);
            // A fraction above 1 is held to the full 0.8 s, and one below 0 is held to zero.
            var past = new AbilitySettings { railSpikeChargeSeconds = 0.8f, railSpikeMinChargeFraction = 1.5f };
            Assert.Equal(0.8f, AbilityRules.RailSpikeMinChargeSeconds(1f, past, false), 4);
            var below = new AbilitySettings { railSpikeChargeSeconds = 0.8f, railSpikeMinChargeFraction = -1f };
            Assert.Equal(0f, AbilityRules.RailSpikeMinChargeSeconds(1f, below, false), 4);
        }

        [Fact]
        public void Damage_ScalesWithChargeAndIsFullUnderOverdrive()
        {
            // Damage is the charge fraction, clamped to 0..1, times the full 6: 0.5 gives 3, 1.5
            // gives 6 and -0.5 gives 0. Overdrive pays the full 6 at any charge.
            Assert.Equal(3f, AbilityRules.RailSpikeDamage(0.5f, false, Shot), 4);
            Assert.Equal(6f, AbilityRules.RailSpikeDamage(1.5f, false, Shot), 4);
            Assert.Equal(0f, AbilityRules.RailSpikeDamage(-0.5f, false, Shot), 4);
            Assert.Equal(6f, AbilityRules.RailSpikeDamage(0.25f, true, Shot), 4);
        }

        [Fact]
        public void Pins_FromThePinChargeOrUnderOverdrive()
        {
            // Pinning needs a charge of at least railSpikePinMinCharge, so 0.49 fails and 0.5
            // passes. Overdrive pins even at zero charge.
            Assert.False(AbilityRules.RailSpikePins(0.49f, false, Shot));
            Assert.True(AbilityRules.RailSpikePins(0.5f, false, Shot));
            Assert.True(AbilityRules.RailSpikePins(0f, true, Shot));
        }

        [Fact]
        public void StunAndPinSeconds_ScaleWithChargeAndAreFullUnderOverdrive()
        {
            // The stun is 0.25 × 1 s, and Overdrive gives the full second.
            Assert.Equal(0.25f, AbilityRules.RailSpikeStunSeconds(0.25f, false, Shot), 4);
            Assert.Equal(1f, AbilityRules.RailSpikeStunSeconds(0.25f, true, Shot), 4);

            Assert.Equal(0f, AbilityRules.RailSpikePinSeconds(0.4f, false, Shot)); // below the pin charge
            // Pin time scales the same way: 0.75 × 2 s = 1.5 s.
            Assert.Equal(1.5f, AbilityRules.RailSpikePinSeconds(0.75f, false, Shot), 4);
            Assert.Equal(2f, AbilityRules.RailSpikePinSeconds(0.1f, true, Shot), 4);
        }

        [Fact]
        public void RadiusAndRoot_TakeTheOverdriveValuesUnderOverdrive()
        {
            var s = new AbilitySettings
            {
                railSpikeRadius = 0.5f,
                railSpikeOverdriveRadius = 1.2f,
                railSpikeRootSeconds = 1f,
                railSpikeOverdriveRootSeconds = 2.5f,
            };
            Assert.Equal(0.5f, AbilityRules.RailSpikeRadius(false, s));
            Assert.Equal(1.2f, AbilityRules.RailSpikeRadius(true, s));
            Assert.Equal(1f, AbilityRules.RailSpikeRootSeconds(false, s));
            Assert.Equal(2.5f, AbilityRules.RailSpikeRootSeconds(true, s));
        }

        [Fact]
        public void StackOffset_EachBodySitsBehindTheOnesNearerTheWall()
        {
            float[] radii = { 1f, 0.5f, 2f };
            // The first body's back touches the wall.
            Assert.Equal(1f, AbilityRules.RailSpikeStackOffset(radii, 0, 0.15f), 4);
            // Behind the first body's 2 m width and a gap, plus its own radius.
            Assert.Equal(2.65f, AbilityRules.RailSpikeStackOffset(radii, 1, 0.15f), 4);
            // The third body sits behind the first's 2 m and the second's 1 m widths plus two 0.15
            // gaps, 3.3 m in all, plus its own 2 m radius: 5.3.
            Assert.Equal(5.3f, AbilityRules.RailSpikeStackOffset(radii, 2, 0.15f), 4);

            // An index outside the array, or a null array, yields 0.
            Assert.Equal(0f, AbilityRules.RailSpikeStackOffset(radii, 3, 0.15f));
            Assert.Equal(0f, AbilityRules.RailSpikeStackOffset(radii, -1, 0.15f));
            Assert.Equal(0f, AbilityRules.RailSpikeStackOffset(null, 0, 0.15f));
        }
    }
}
