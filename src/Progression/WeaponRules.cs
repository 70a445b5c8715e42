using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Tunable values for the Siege shot: direct hit, splash and breaching charges.
    /// </summary>
    public sealed class SiegeSettings
    {
        public float breachProcCoefficient = 0f;
        public float directDamageCoefficient = 5.5f;
        public float splashDamageCoefficient = 3.3f;
        public float directProcCoefficient = 0.6f;
        public float splashProcCoefficient = 0.2f;
        public float fireIntervalSeconds = 1.1f;
        public float splashRadiusMeters = 7f;
        public float shellSpeed = 110f;
        public float shellLifetimeSeconds = 4f;
        public int breachCount = 2;
        public float breachDamageCoefficient = 1f;
        public float breachRadiusMeters = 4f;
        public float breachSpreadDegrees = 7f;
    }

    /// <summary>
    /// Tunable values for the Shredder's spinning Gatling.
    /// </summary>
    public sealed class ShredderSettings
    {
        public float damageCoefficient = 0.65f;
        public float procCoefficient = 0.45f;
        public float rangeMeters = 45f;
        public float minShotsPerSecond = 7f;
        public float maxShotsPerSecond = 11f;
        public float spinUpSeconds = 1.2f;
        public float spinDownSeconds = 1.6f;
        /// <summary>Gaps between shots shorter than this keep the barrel spinning.</summary>
        public float spinGraceSeconds = 0.35f;
        public float minSpreadDegrees = 0.4f;
        public float maxSpreadDegrees = 2.4f;
        /// <summary>Move penalty applied at full spin.</summary>
        public float fullSpinMovePenalty = 0.1f;
        public float fullSpinThreshold = 0.98f;
        /// <summary>Overdrive bonus on the maximum fire rate.</summary>
        public float overdriveMaxRateBonus = 0.2f;
        /// <summary>Most bullets fired in one tick.</summary>
        public int maxBulletsPerTick = 6;
    }

    /// <summary>
    /// Tunable values for the Arc Bolt tesla.
    /// </summary>
    public sealed class ArcSettings
    {
        public float damageCoefficient = 1.65f;
        public float procCoefficient = 0.55f;
        public float shotsPerSecond = 1.6f;
        public float rangeMeters = 35f;
        public int chainJumps = 3;
        public float chainRangeMeters = 16f;
        public float chainFalloff = 0.55f;
        public float chainProcCoefficient = 0.07f;
        public int overdriveChainJumps = 5;
        public float overdriveDamageBonus = 0.2f;
    }

    /// <summary>
    /// Pure per-weapon rules for the Salvager core weapons: the Gatling's spin, rate, spread and
    /// move penalty, shot accumulation, the Siege interval and damage, and the arc's chain.
    /// </summary>
    public static class WeaponRules
    {
        /// <summary>The core a given tier-one choice maps to: values 0/1/2 map 1:1 to the enum.</summary>
        public static PrimaryCore CoreForChoice(int tierOneChoice)
        {
            // Any value outside 0..2 maps to None.
            return tierOneChoice >= 0 && tierOneChoice <= 2 ? (PrimaryCore)tierOneChoice : PrimaryCore.None;
        }

        /// <summary>
        /// One tick of the Gatling's spin: firing winds it toward 1 over spinUpSeconds; gaps
        /// longer than the grace period wind it back toward 0 over spinDownSeconds. Clamped to [0,1].
        /// </summary>
        public static float ShredderSpinStep(float spin, bool firing, float secondsSinceLastShot, float dt, bool overdrive, ShredderSettings s)
        {
            // Overdrive holds full spin while firing.
            if (overdrive && firing) return 1f;
            // Inside the grace window, spin holds steady rather than decaying.
            if (firing)
                spin += dt / Math.Max(0.01f, s.spinUpSeconds);
            else if (secondsSinceLastShot > s.spinGraceSeconds)
                spin -= dt / Math.Max(0.01f, s.spinDownSeconds);
            return spin < 0f ? 0f : spin > 1f ? 1f : spin;
        }

        /// <summary>Shots/second at a given spin: interpolates minShotsPerSecond..maxShotsPerSecond
        /// times attack speed. Overdrive raises the maximum by overdriveMaxRateBonus.</summary>
        public static float ShredderShotsPerSecond(float spin, float attackSpeed, bool overdrive, ShredderSettings s)
        {
            float max = s.maxShotsPerSecond * (overdrive ? 1f + s.overdriveMaxRateBonus : 1f);
            float t = spin < 0f ? 0f : spin > 1f ? 1f : spin;
            // Default settings at half spin give 7 + (11−7)·0.5 = 9 shots per second; with
            // overdrive the maximum becomes 13.2.
            return (s.minShotsPerSecond + (max - s.minShotsPerSecond) * t) * Math.Max(0.01f, attackSpeed);
        }

        /// <summary>Spread (degrees) at a given spin: minSpreadDegrees..maxSpreadDegrees, eased in by spin squared.</summary>
        public static float ShredderSpread(float spin, ShredderSettings s)
        {
            float t = spin < 0f ? 0f : spin > 1f ? 1f : spin;
            // Spread grows with the square of spin, so half spin gives 0.4 + 2.0·0.25 = 0.9
            // degrees.
            return s.minSpreadDegrees + (s.maxSpreadDegrees - s.minSpreadDegrees) * t * t;
        }

        /// <summary>Move penalty: fullSpinMovePenalty at spin >= fullSpinThreshold, otherwise 0.</summary>
        public static float ShredderMovePenalty(float spin, ShredderSettings s)
        {
            return spin >= s.fullSpinThreshold ? s.fullSpinMovePenalty : 0f;
        }

        /// <summary>
        /// Consumes whole shots out of an accumulator that grows at <paramref name="shotsPerSecond"/>.
        /// Capped at <paramref name="maxPerTick"/>; the carried remainder is then limited to the cap.
        /// Returns the number to fire this tick.
        /// </summary>
        public static int ConsumeShots(ref float accumulator, float shotsPerSecond, float dt, int maxPerTick)
        {
            accumulator += Math.Max(0f, shotsPerSecond) * dt;
            int n = (int)Math.Floor(accumulator);
            if (n <= 0) return 0;
            // Caps the remainder at maxPerTick, so after a stall the catch-up is at most one extra
            // full tick.
            if (n > maxPerTick) { n = maxPerTick; accumulator = Math.Min(accumulator - n, maxPerTick); }
            else accumulator -= n;
            return n;
        }

        /// <summary>Shell interval under attack speed, floored at 0.1 s.</summary>
        public static float SiegeInterval(float attackSpeed, SiegeSettings s)
        {
            // With 2x attack speed, 1.1 s becomes 0.55 s. Attack speed is floored at 0.01 so it is
            // never a divisor of zero.
            return Math.Max(0.1f, s.fireIntervalSeconds / Math.Max(0.01f, attackSpeed));
        }

        /// <summary>Damage coefficient for one victim: the direct coefficient for the direct victim, the splash coefficient within the splash radius, otherwise 0.</summary>
        public static float SiegeDamageCoefficient(bool isDirectVictim, float distance, SiegeSettings s)
        {
            if (isDirectVictim) return s.directDamageCoefficient;
            // A victim exactly at the splash radius still takes splash damage.
            if (distance > s.splashRadiusMeters) return 0f;
            return s.splashDamageCoefficient;
        }

        /// <summary>Direct-hit damage coefficient, raised by overdriveDamageBonus under Overdrive.</summary>
        public static float ArcDirectCoefficient(bool overdrive, ArcSettings s)
        {
            return s.damageCoefficient * (overdrive ? 1f + s.overdriveDamageBonus : 1f);
        }

        /// <summary>Chain jump count: overdriveChainJumps under Overdrive, otherwise chainJumps; never negative.</summary>
        public static int ArcChainJumps(bool overdrive, ArcSettings s)
        {
            return Math.Max(0, overdrive ? s.overdriveChainJumps : s.chainJumps);
        }

        /// <summary>Arc interval under attack speed.</summary>
        public static float ArcInterval(float attackSpeed, ArcSettings s)
        {
            // 1.6 shots per second at attack speed 1 gives an interval of 0.625 s.
            return 1f / Math.Max(0.1f, s.shotsPerSecond) / Math.Max(0.01f, attackSpeed);
        }

        /// <summary>Damage of each chain jump: the i-th jump deals direct * falloff^(i+1). Empty when <paramref name="jumps"/> is 0.</summary>
        public static float[] ArcChainDamages(float directDamage, int jumps, float falloff)
        {
            var dmg = new float[Math.Max(0, jumps)];
            float current = directDamage;
            // With direct damage 10 and falloff 0.55, the jumps deal 5.5, 3.025 and 1.664.
            for (int i = 0; i < dmg.Length; i++) { current *= falloff; dmg[i] = current; }
            return dmg;
        }

        /// <summary>The first chain orb's damage and the bounces it still carries.</summary>
        public static void ArcOrbParameters(float directDamage, int jumps, float falloff, out float firstOrbDamage, out int bouncesRemaining)
        {
            firstOrbDamage = directDamage * falloff;
            // The first orb already counts as one jump, so it carries jumps−1 bounces, floored at
            // 0.
            bouncesRemaining = Math.Max(0, jumps - 1);
        }
    }
}
