using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Tunables for harvested abilities. Pure data; no Unity or BepInEx dependencies.
    /// </summary>
    public sealed class AbilitySettings
    {
        public float barrierPerSalvage = 0.02f;
        public float barrierMaxPerAward = 0.10f;
        public float armorPerTier = 3f;

        public bool hoverEnabled = true;
        public float hoverMaxFallSpeed = 4f;

        // Thruster: air dash with charges and a cooldown in seconds.
        public int thrusterCharges = 1;
        public float thrusterCooldown = 6f;
        public float thrusterBurnSeconds = 1.8f;
        public float thrusterMinBurnSeconds = 0.25f;
        public float jetClimbSpeed = 8f;               // climb rate while looking ~30+ degrees up.
        public float jetLevelClimbSpeed = 4f;          // climb rate while looking level; still climbs while aiming down.
        public float jetHoldPitch = -35f;              // aim pitch at which the jet stops climbing at all.
        /// <summary>
        /// Moves vertical speed at most this much per second squared, so a 1-second step changes it
        /// by no more than 50.
        /// </summary>
        public float jetVerticalAcceleration = 50f;    // how fast eased vertical velocity changes.
        public float jetSpeedMultiplier = 1.8f;        // forward flight = walk/sprint speed x this.
        /// <summary>
        /// Horizontal change is capped per step, e.g. 40 * 0.02 s = 0.8 m/s per physics tick.
        /// </summary>
        public float jetHorizontalAcceleration = 40f;  // ease into and out of flight rather than snapping to top speed.
        public float thrusterRamDamage = 2.5f;
        public float thrusterRamProc = 1f;
        public float thrusterRamRadius = 2.6f;
        public float thrusterRamStunSeconds = 1f;
        public float thrusterRamForce = 1800f;
        public float thrusterExitSpeed = 1.8f;

        /// <summary>Primary rate bonus while Overdrive Weapons Free is installed.</summary>
        public float weaponsFreePrimaryRate = 0.4f;
        /// <summary>Aux frequency bonus at Overdrive + Weapons Free, added to the flat overdriveAuxFrequencyBonus.</summary>
        public float weaponsFreeAuxFrequency = 0.4f;

        /// <summary>Armor granted at Overdrive + Siege Protocol after the tier armor sum.</summary>
        public float siegeProtocolArmor = 30f;
        /// <summary>Movement multiplier at Overdrive + Siege Protocol, not expressed as negative haste.</summary>
        public float siegeProtocolMoveMultiplier = 0.8f;
        public float siegeProtocolExplosionDamage = 1.8f;
        public float siegeProtocolExplosionInterval = 1.5f;
        public float siegeProtocolExplosionRadius = 5f;

        /// <summary>Maximum rescued gun drones owned by the survivor at once.</summary>
        public int assimilationMaxDrones = 5;
        /// <summary>Lifetime of one adopted gun drone.</summary>
        public float assimilationDroneSeconds = 20f;

        public float harpoonSpeed = 260f;
        public float harpoonRetractSpeed = 380f;
        public float harpoonRadius = 0.5f;
        /// <summary>Cooldown fraction refunded on a confirmed harpoon kill.</summary>
        public float harpoonKillRefund = 0.5f;
        public float pulledStunSeconds = 1f;
        /// <summary>Upward impulse at reel start.</summary>
        public float grappleSlingshotUp = 9f;

        public float ignitionDamage = 6f;
        public float ignitionRadius = 15f;
        public float ignitionProc = 1f;
        public float ignitionForce = 2200f;

        public float overdriveMoveSpeedBonus = 0.2f;
        public float overdriveAuxFrequencyBonus = 0.35f;

        public float accelFeedDelay = 0.8f;
        public float accelFeedBonus = 0.2f;
        public float accelFeedGap = 0.6f;

        public float fragDamage = 1.5f;
        public float fragRadius = 5f;
        public float fragCooldown = 2f;

        public float overchargeThreshold = 7f;
        public float overchargeDamage = 2.5f;
        public float overchargeRadius = 4f;
        public float overchargeCooldown = 2.5f;
        public float overchargeExpireSeconds = 4f;
        public float overchargeSlowSeconds = 2f;

        public float rotaryInterval = 0.16f;
        public int rotaryBurstRounds = 10;
        public float rotaryBurstRecovery = 2f;
        public float rotaryDamagePerGun = 0.20f;
        public float rotaryProc = 0.08f;
        public float rotaryRange = 75f;

        public float turretYawSpeed = 600f;
        public float turretPitchSpeed = 400f;
        public float turretAimTolerance = 6f;

        public float missileInterval = 5f;
        public int missileCount = 3;
        public float missileDamage = 1.4f;
        public float missileProc = 0.20f;
        public float missileRange = 95f;
        public float missileConeHalfAngle = 85f;
        public float missileLockSeconds = 0.35f;

        public float teslaInterval = 3f;
        public int teslaTargets = 4;
        public float teslaRange = 35f;
        public float teslaDamage = 1.2f;
        public float teslaProc = 0.10f;

        public float railSpikeChargeSeconds = 0.6f;
        /// <summary>Share of the full charge time that must pass before a release fires the spike.</summary>
        public float railSpikeMinChargeFraction = 0.25f;
        /// <summary>Seconds the spike can be held past full charge before it fires on its own.</summary>
        public float railSpikeHoldSeconds = 1f;
        /// <summary>Charge time multiplier under Overdrive; 0.5 charges in half the time.</summary>
        public float railSpikeOverdriveChargeMultiplier = 0.5f;
        public float railSpikeDamage = 6.5f;
        public float railSpikeCooldown = 9f;
        public float railSpikeRange = 80f;
        public int railSpikePierce = 3;
        public float railSpikeProcFirst = 1f;
        public float railSpikeProcRest = 0.5f;
        /// <summary>Width of the shot, in metres, for the bullet and the pin sweep.</summary>
        public float railSpikeRadius = 0.5f;
        public float railSpikeOverdriveRadius = 1f;
        /// <summary>Charge from which the shot pins what it pierces; Overdrive shots always pin.</summary>
        public float railSpikePinMinCharge = 0.5f;
        /// <summary>Stun on every enemy on the line at full charge.</summary>
        public float railSpikeStunSeconds = 1f;
        /// <summary>Hold on a pinned enemy at full charge.</summary>
        public float railSpikePinSeconds = 2f;
        /// <summary>Root on a heavy target that a pinning shot cannot move.</summary>
        public float railSpikeRootSeconds = 1f;
        public float railSpikeOverdriveRootSeconds = 2f;
        /// <summary>Enemies within this many metres of the wall the shot meets are nailed to it.</summary>
        public float railSpikePinReach = 4f;

        public float impaleSeconds = 4f;
        public float impaleDamage = 2f;
        public float impaleRadius = 5f;

        public float pistonCooldown = 7f;
        public float pistonCrouchSeconds = 0.12f;
        public float pistonLaunchSpeed = 25f;
        public float pistonHorizontalSpeed = 9f;
        public float pistonSlamSpeed = 55f;
        public float pistonDamage = 4f;
        public float pistonMaxDamage = 8f;
        public float pistonFullDamageFallSpeed = 50f;
        public float pistonRadius = 9f;
        public float pistonProc = 1f;
        public float pistonForce = 2400f;
    }

    /// <summary>
    /// Pure harvested-ability rules. No Unity or BepInEx dependencies; all scaling
    /// inputs come from AbilitySettings.
    /// </summary>
    public static class AbilityRules
    {
        /// <summary>Modifier option indices, matching the token and tier tables.</summary>
        public const int ModAcceleratedFeed = 0;
        public const int ModFragmentation = 1;
        public const int ModOvercharged = 2;

        public const int ShoulderRotary = 0;
        public const int ShoulderMissiles = 1;
        public const int ShoulderTesla = 2;

        public const int ApexWeaponsFree = 0;
        public const int ApexSiegeProtocol = 1;
        public const int ApexAssimilation = 2;

        /// <summary>Damage multiplier once the wielder has fired continuously long enough.</summary>
        public static float AcceleratedFeedMultiplier(float continuousFiringSeconds, AbilitySettings s)
        {
            // A step function, not a ramp: at 0.79 s the multiplier is 1, at 0.8 s it jumps to
            // 1.2.
            return continuousFiringSeconds >= s.accelFeedDelay ? 1f + s.accelFeedBonus : 1f;
        }

        /// <summary>
        /// Combined primary-rate multiplier. Accelerated Feed and Overdrive combine
        /// multiplicatively; Weapons Free adds its own bonus on top while Overdrive is active.
        /// </summary>
        public static float PrimaryRateMultiplier(
            bool accelFeedInstalled,
            float continuousFiringSeconds,
            bool overdrive,
            bool weaponsFreeInstalled,
            AbilitySettings s)
        {
            // Overdrive alone adds nothing to the primary rate here; its flat bonus only feeds
            // AuxInterval and the move multiplier.
            float multiplier = accelFeedInstalled
                ? AcceleratedFeedMultiplier(continuousFiringSeconds, s)
                : 1f;
            if (overdrive && weaponsFreeInstalled)
            {
                // Weapons Free applies only while Overdrive is active, so with defaults 1.2 * 1.4
                // = 1.68 at full feed.
                multiplier *= 1f + s.weaponsFreePrimaryRate;
            }

            return multiplier;
        }

        /// <summary>
        /// Effective auxiliary interval: a flat Overdrive bonus plus an additive
        /// Weapons Free bonus, applied once to the base. Shared by every auxiliary
        /// token so direct mods and each shoulder derive from one formula.
        /// </summary>
        public static float AuxInterval(float baseInterval, bool overdrive, bool weaponsFreeInstalled, AbilitySettings s)
        {
            // Bonuses add to a frequency before dividing, so they never compound: base 5 s at
            // Overdrive with Weapons Free is 5 / (1 + 0.35 + 0.4) = about 2.86 s.
            float frequency = 1f;
            if (overdrive)
            {
                frequency += s.overdriveAuxFrequencyBonus;
            }

            if (overdrive && weaponsFreeInstalled)
            {
                frequency += s.weaponsFreeAuxFrequency;
            }

            return baseInterval / frequency;
        }

        /// <summary>
        /// Accumulate Overcharge damage on one target and detonate at the threshold.
        /// Damage arriving longer than the expiry after the previous hit starts a new
        /// stack. Returns true and resets on detonation.
        /// </summary>
        public static bool OverchargeAdd(
            ref float charge,
            ref float lastHitTime,
            float now,
            float coefficient,
            AbilitySettings s)
        {
            // An expired stack is dropped before the new hit lands, so the hit after a gap starts
            // a fresh charge rather than being lost.
            if (now - lastHitTime > s.overchargeExpireSeconds)
            {
                charge = 0f;
            }

            lastHitTime = now;
            // Negative coefficients are ignored so a hit can never drain the stack.
            charge += Math.Max(0f, coefficient);

            // The small tolerance lets float sums that should equal the threshold, such as 2.5 +
            // 2.5 + 2 = 7, still detonate.
            if (charge + 0.0001f < s.overchargeThreshold)
            {
                return false;
            }

            charge = 0f;
            return true;
        }

        /// <summary>
        /// Hover glide: while jump is held in the air the wielder cannot descend
        /// faster than the cap. Rising and grounded motion are untouched.
        /// </summary>
        public static float HoverVerticalSpeed(float vy, bool jumpHeld, bool grounded, AbilitySettings s)
        {
            // Any slower fall or a rise passes through unchanged; only a fall faster than the cap
            // is clamped.
            if (!s.hoverEnabled || !jumpHeld || grounded || vy >= -s.hoverMaxFallSpeed)
            {
                return vy;
            }

            return -s.hoverMaxFallSpeed;
        }

        /// <summary>
        /// Barrier granted for a salvage award: min(points * perSalvage, awardCap) *
        /// full health. Zero points or non-positive health grants none.
        /// </summary>
        public static float BarrierForSalvage(int points, float fullHealth, AbilitySettings s)
        {
            if (points <= 0 || fullHealth <= 0f)
            {
                return 0f;
            }

            // The award cap binds from 5 points up with defaults: 5 * 0.02 = 0.10, so a boss's 20
            // points also grant 10% of full health.
            return Math.Min(points * s.barrierPerSalvage, s.barrierMaxPerAward) * fullHealth;
        }

        /// <summary>Armor contributed by the reached tier count, clamped to 0..4.</summary>
        public static float TierArmor(int reachedTier, AbilitySettings s)
        {
            // Negative tiers give no armor and tiers past 4 give no more than tier 4, e.g. tier 4
            // is 12 armor.
            return Math.Max(0, Math.Min(EvolutionRules.MaxTier, reachedTier)) * s.armorPerTier;
        }

        /// <summary>
        /// Full overdrive + tier stat contribution for the wielder. Siege Protocol
        /// adds resilience and subtracts mobility without exposing negative haste.
        /// </summary>
        public static void StatBonuses(
            int reachedTier,
            bool overdrive,
            bool siegeProtocolInstalled,
            AbilitySettings s,
            out float armor,
            out float moveMultiplier)
        {
            armor = TierArmor(reachedTier, s);
            moveMultiplier = 1f;
            if (!overdrive)
            {
                return;
            }

            // Siege Protocol scales the already-boosted multiplier: (1 + 0.2) * 0.8 = 0.96, so the
            // result stays positive instead of becoming negative haste.
            moveMultiplier += s.overdriveMoveSpeedBonus;
            if (siegeProtocolInstalled)
            {
                armor += s.siegeProtocolArmor;
                moveMultiplier *= s.siegeProtocolMoveMultiplier;
            }
        }

        /// <summary>
        /// One integration step of the harpoon. Returns the segment to advance this
        /// frame, clipped to the maximum range so overshoot cannot throw the head past
        /// the retract threshold on a slow frame. Pure: knows no Unity types.
        /// </summary>
        public static float HarpoonStep(
            float travelled,
            float speed,
            float dt,
            float range,
            out bool reachedMax)
        {
            // A negative speed or dt never moves the head backwards.
            float step = Math.Max(0f, speed * dt);
            if (travelled + step >= range)
            {
                reachedMax = true;
                // Returns only the distance left, and zero if travelled already passed the range.
                return Math.Max(0f, range - travelled);
            }

            reachedMax = false;
            return step;
        }

        /// <summary>Seconds a full-range miss spends flying out and retracting.</summary>
        public static float HarpoonMissSeconds(float range, AbilitySettings s)
        {
            // Speeds are floored at 1 to avoid dividing by zero; with defaults 125 m takes 125/260
            // + 125/380 = about 0.81 s.
            return range / Math.Max(1f, s.harpoonSpeed) + range / Math.Max(1f, s.harpoonRetractSpeed);
        }

        /// <summary>Rail Spike charge time scaled by attack speed, never below 0.2 seconds.</summary>
        public static float RailSpikeChargeSeconds(float attackSpeed, AbilitySettings s)
        {
            // The 0.01 floor keeps a zero or negative attack speed from dividing by zero; at
            // attack speed 2 the charge is 0.3 s, at 4 it clamps to 0.2 s.
            return Math.Max(0.2f, s.railSpikeChargeSeconds / Math.Max(0.01f, attackSpeed));
        }

        /// <summary>
        /// Rail Spike full charge time scaled by attack speed; Overdrive shortens it by its
        /// multiplier. Never below 0.2 seconds.
        /// </summary>
        public static float RailSpikeChargeSeconds(float attackSpeed, AbilitySettings s, bool overdrive)
        {
            // With defaults Overdrive charges in 0.3 s at attack speed 1; the 0.2 s floor of the
            // plain charge holds here too, so at attack speed 2 it is 0.2 s rather than 0.15 s.
            float seconds = overdrive
                ? s.railSpikeChargeSeconds * s.railSpikeOverdriveChargeMultiplier
                : s.railSpikeChargeSeconds;
            return Math.Max(0.2f, seconds / Math.Max(0.01f, attackSpeed));
        }

        /// <summary>Seconds of charge before a release fires the spike: a share of the full charge time.</summary>
        public static float RailSpikeMinChargeSeconds(float attackSpeed, AbilitySettings s, bool overdrive)
        {
            // The share is held to 0..1 so the minimum never passes full charge; with defaults a
            // release fires from 0.15 s, at a quarter of the charge.
            float fraction = Math.Max(0f, Math.Min(1f, s.railSpikeMinChargeFraction));
            return RailSpikeChargeSeconds(attackSpeed, s, overdrive) * fraction;
        }

        /// <summary>Charge a shot counts as: its own, held to 0..1, or full under Overdrive.</summary>
        private static float RailSpikeEffectiveCharge(float charge, bool overdrive)
        {
            // An Overdrive shot fires at full power whatever its charge, as its tracer, sound and
            // shake already show.
            return overdrive ? 1f : Math.Max(0f, Math.Min(1f, charge));
        }

        /// <summary>Damage coefficient of the spike: the full damage scaled by the charge, full under Overdrive.</summary>
        public static float RailSpikeDamage(float charge, bool overdrive, AbilitySettings s)
        {
            // Linear in the charge, e.g. a half charge deals 3.25 = 325% with defaults.
            return s.railSpikeDamage * RailSpikeEffectiveCharge(charge, overdrive);
        }

        /// <summary>Whether the shot pins what it pierces: from the pin charge up, and always under Overdrive.</summary>
        public static bool RailSpikePins(float charge, bool overdrive, AbilitySettings s)
        {
            return overdrive || charge >= s.railSpikePinMinCharge;
        }

        /// <summary>Width of the shot in metres, wider under Overdrive.</summary>
        public static float RailSpikeRadius(bool overdrive, AbilitySettings s)
        {
            return overdrive ? s.railSpikeOverdriveRadius : s.railSpikeRadius;
        }

        /// <summary>Stun on every enemy on the line, scaled by the charge, full under Overdrive.</summary>
        public static float RailSpikeStunSeconds(float charge, bool overdrive, AbilitySettings s)
        {
            // e.g. a quarter charge stuns for 0.25 s with defaults.
            return s.railSpikeStunSeconds * RailSpikeEffectiveCharge(charge, overdrive);
        }

        /// <summary>Hold on a pinned enemy, scaled by the charge; zero when the shot does not pin.</summary>
        public static float RailSpikePinSeconds(float charge, bool overdrive, AbilitySettings s)
        {
            // A shot at the default pin charge of 0.5 holds for 1 s, a full or Overdrive shot for 2 s.
            if (!RailSpikePins(charge, overdrive, s))
            {
                return 0f;
            }

            return s.railSpikePinSeconds * RailSpikeEffectiveCharge(charge, overdrive);
        }

        /// <summary>Root on a heavy target hit by a pinning shot, longer under Overdrive.</summary>
        public static float RailSpikeRootSeconds(bool overdrive, AbilitySettings s)
        {
            return overdrive ? s.railSpikeOverdriveRootSeconds : s.railSpikeRootSeconds;
        }

        /// <summary>
        /// How far back along the shot from the wall point the body at this index of a stack sits,
        /// the stack ordered nearest the wall first: its own radius, plus the width of every body
        /// before it and a gap after each. Zero for an index outside the radii.
        /// </summary>
        public static float RailSpikeStackOffset(float[] radii, int index, float gap)
        {
            if (radii == null || index < 0 || index >= radii.Length)
            {
                return 0f;
            }

            // The first body's back touches the wall; radii 1 and 0.5 with a 0.15 gap put the
            // second core 2 + 0.15 + 0.5 = 2.65 m back.
            float offset = radii[index];
            for (int i = 0; i < index; i++)
            {
                offset += 2f * radii[i] + gap;
            }

            return offset;
        }

        /// <summary>Proc coefficient for the pierced enemy at this index, or -1 past the pierce limit.</summary>
        public static float RailSpikeProc(int enemyIndex, AbilitySettings s)
        {
            // A pierce setting below 1 still allows the first enemy, so the spike always has at
            // least one target.
            if (enemyIndex < 0 || enemyIndex >= Math.Max(1, s.railSpikePierce))
            {
                return -1f;
            }

            return enemyIndex == 0 ? s.railSpikeProcFirst : s.railSpikeProcRest;
        }

        /// <summary>Piston slam damage, rising from the base to the maximum with fall speed.</summary>
        public static float PistonLandingDamage(float fallSpeed, AbilitySettings s)
        {
            // A non-positive full-damage speed means every landing deals the maximum; otherwise 25
            // m/s with defaults gives 4 + 4 * 0.5 = 6.
            float fraction = s.pistonFullDamageFallSpeed > 0f
                ? Math.Max(0f, Math.Min(1f, fallSpeed / s.pistonFullDamageFallSpeed))
                : 1f;
            return s.pistonDamage + (s.pistonMaxDamage - s.pistonDamage) * fraction;
        }

        /// <summary>
        /// Jet climb rate by aim pitch: full climb at 30 degrees up and above, level climb
        /// at the horizon, easing to zero at the hold pitch when aiming down.
        /// </summary>
        public static float JetClimbTarget(float aimPitchDegrees, AbilitySettings s)
        {
            if (aimPitchDegrees >= 30f)
            {
                return s.jetClimbSpeed;
            }

            if (aimPitchDegrees >= 0f)
            {
                // Linear between level and full climb, e.g. 15 degrees up gives 4 + 4 * 0.5 = 6.
                return s.jetLevelClimbSpeed + (s.jetClimbSpeed - s.jetLevelClimbSpeed) * aimPitchDegrees / 30f;
            }

            // The hold pitch is forced to at most -1 so the division below never hits zero or
            // flips sign.
            float holdPitch = Math.Min(-1f, s.jetHoldPitch);
            if (aimPitchDegrees <= holdPitch)
            {
                return 0f;
            }

            // Eases linearly to zero, e.g. -17.5 degrees with the default -35 hold gives 4 * 0.5 =
            // 2.
            return s.jetLevelClimbSpeed * (1f - aimPitchDegrees / holdPitch);
        }

        /// <summary>Forward jet speed from the wielder's move speed, kept between half and maxScale of the base.</summary>
        public static float JetFlySpeed(float moveSpeed, float baseMoveSpeed, AbilitySettings s, float maxScale = 1.5f)
        {
            float baseSpeed = Math.Max(0.1f, baseMoveSpeed);
            // Move speed is held between 0.5x and maxScale times the base, so slows or haste items
            // change flight only within that band.
            float clampedSpeed = Math.Max(0.5f * baseSpeed, Math.Min(maxScale * baseSpeed, moveSpeed));
            return s.jetSpeedMultiplier * clampedSpeed;
        }

        /// <summary>
        /// One jet flight step: horizontal velocity eases toward the move input at fly speed,
        /// vertical velocity eases toward the climb target plus the gravity step.
        /// </summary>
        public static void JetStep(
            ref float vx,
            ref float vy,
            ref float vz,
            float moveX,
            float moveZ,
            float flySpeed,
            float climbTarget,
            float gravityStep,
            float dt,
            AbilitySettings s)
        {
            float inputLength = (float)Math.Sqrt(moveX * moveX + moveZ * moveZ);
            // Below this input length horizontal velocity is left as it is, so releasing the stick
            // keeps the current drift.
            if (inputLength > 0.1f)
            {
                // Input longer than 1 is normalised, while shorter input still scales the target
                // speed.
                float inputScale = Math.Min(1f, inputLength) / inputLength;
                float targetX = moveX * inputScale * flySpeed;
                float targetZ = moveZ * inputScale * flySpeed;
                float deltaX = targetX - vx;
                float deltaZ = targetZ - vz;
                float deltaLength = (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
                float maxHorizontalStep = s.jetHorizontalAcceleration * dt;
                // Snaps to the target once it is within one step so the velocity does not
                // oscillate around it.
                if (deltaLength <= maxHorizontalStep)
                {
                    vx = targetX;
                    vz = targetZ;
                }
                else
                {
                    vx += deltaX / deltaLength * maxHorizontalStep;
                    vz += deltaZ / deltaLength * maxHorizontalStep;
                }
            }

            // The gravity step is added to the target so the eased vertical speed offsets gravity
            // applied elsewhere.
            float targetY = climbTarget + gravityStep;
            float maxVerticalStep = s.jetVerticalAcceleration * dt;
            vy = Math.Abs(targetY - vy) <= maxVerticalStep
                ? targetY
                : vy + Math.Sign(targetY - vy) * maxVerticalStep;
        }
    }

    /// <summary>
    /// Button-reel state machine for an attached grapple. Reeling follows the held button:
    /// a fresh press arms it and a release stops it. Without a hold at attach, a click pull
    /// reels for a limited budget. Pure: no Unity types.
    /// </summary>
    public sealed class GrappleReelInput
    {
        private const float Epsilon = 0.0001f;
        private bool wasHeld;
        private float autoPullLeft;
        private bool autoPull;
        private bool pullEndReported;

        public bool Reeling { get; private set; }

        public bool AutoPulling
        {
            get { return autoPull; }
        }

        /// <summary>Number of presses this tether, counting a hold at attach.</summary>
        public int ReelPresses { get; private set; }

        /// <summary>Seconds spent pulling with the button up.</summary>
        public float AutoPulledSeconds { get; private set; }

        public GrappleReelInput(bool heldAtAttach, float clickPullSeconds)
        {
            wasHeld = heldAtAttach;
            if (heldAtAttach)
            {
                Reeling = true;
                ReelPresses = 1;
            }
            else if (clickPullSeconds > 0f)
            {
                Reeling = true;
                autoPull = true;
                autoPullLeft = clickPullSeconds;
            }
        }

        public GrappleInputEvent Step(bool held, float dt)
        {
            GrappleInputEvent result = GrappleInputEvent.None;
            // A fresh press always takes over from a click pull, so an automatic pull cannot
            // outlive a player press.
            if (held && !wasHeld)
            {
                Reeling = true;
                ReelPresses++;
                autoPull = false;
                result = GrappleInputEvent.Pressed;
            }
            else if (!held && wasHeld)
            {
                Reeling = false;
                result = GrappleInputEvent.Released;
            }
            else if (!held && autoPull)
            {
                // The end is reported on the step after the budget runs out, so pulling continues
                // during the step that drains it.
                if (autoPullLeft <= Epsilon)
                {
                    autoPull = false;
                    Reeling = false;
                    pullEndReported = true;
                    result = GrappleInputEvent.AutoPullEnded;
                }
                else
                {
                    autoPullLeft -= dt;
                    AutoPulledSeconds += dt;
                }
            }
            else if (!held && !Reeling && result == GrappleInputEvent.None && !pullEndReported)
            {
                pullEndReported = true;
                result = GrappleInputEvent.AutoPullEnded;
            }

            // Must be updated last so the next call detects press and release edges against this
            // step.
            wasHeld = held;
            return result;
        }
    }
}
