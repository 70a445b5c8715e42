/*
 * Fixed tuning constants for the Salvager: base stats, plus the numbers for the primary fire,
 * harpoon, thrusters and overdrive. Being const, these values are compiled into every place that
 * uses them.
 */
namespace SalvagerMod.Survivors.Salvager
{
    public static class SalvagerStaticValues
    {
        public const float baseHealth = 160f;
        public const float baseDamage = 12f;
        public const float baseRegen = 1.5f;
        public const float baseArmor = 10f;
        public const float baseMoveSpeed = 7f;

        public const float scrapcasterDamageCoefficient = 1.2f;
        /// <summary>
        /// Three shots per second is one shot about every 0.33 s.
        /// </summary>
        public const float scrapcasterShotsPerSecond = 3f;
        public const float scrapcasterProcCoefficient = 0.8f;
        public const float scrapcasterRange = 100f;
        public const float scrapcasterSpreadBloom = 0.35f;

        public const float harpoonDamageCoefficient = 4f;
        public const float harpoonCooldown = 8f;
        public const float harpoonProcCoefficient = 1f;
        public const float harpoonRange = 45f;
        public const float harpoonBaseDuration = 0.45f;

        public const int thrustersCharges = 1;
        public const float thrustersCooldown = 7f;
        /// <summary>
        /// 12 metres over 0.55 s averages about 21.8 metres per second.
        /// </summary>
        public const float thrustersTravelMeters = 12f;
        public const float thrustersTravelSeconds = 0.55f;
        public const float thrustersMaxMoveSpeedScale = 1.5f;

        public const float overdriveDuration = 6f;
        public const float overdriveCooldown = 20f;
        /// <summary>
        /// Expressed as fractions, so 0.25 means 25 percent and 0.35 means 35 percent.
        /// </summary>
        public const float overdrivePrimaryFireRateBonus = 0.25f;
        public const float overdriveAuxFrequencyBonus = 0.35f;
        public const float overdriveActivationSeconds = 0.35f;
    }
}
