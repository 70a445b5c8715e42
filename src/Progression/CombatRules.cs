using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Tunables for the grapple modifiers. Times are seconds, distances are meters.
    /// Pure data; no Unity or BepInEx dependencies.
    /// </summary>
    public sealed class HarpoonSettings
    {
        public float damageCoefficient = 4f;
        public float procCoefficient = 1f;
        public float cooldownSeconds = 8f;
        public float rangeMeters = 125f;
        public float missRetryDelaySeconds = 0.3f;

        /// <summary>Seconds Reclamation Marks stays placed after a cast.</summary>
        public float markDurationSeconds = 4f;
        public float markDirectPrimaryBonus = 0.2f;
        public int markKillBonusNormal = 1;
        public int markKillBonusElite = 2;
        public int markKillBonusBoss = 3;
        public float overdriveMarkBonusDamageCoefficient = 1.2f;
        public float lightPullStopDistance = 5f;
        public float lightPullSpeed = 60f;
        public float lightPullMaxSeconds = 2.2f;

        public float heavySelfPullMaxMeters = 25f;
        public float heavySelfPullSpeed = 36f;
        public float heavySelfPullHoldCheckSeconds = 0.12f;

        // Mass-based heaviness, see CombatRules.IsHeavy: champions, bosses, unmovable bodies
        // and bodies without a movable motor are always heavy; large hulls only under the toggle.
        public bool largeHullIsHeavy = true;
        /// <summary>0 disables the mass threshold.</summary>
        public float heavyMassThreshold = 250f;

        // Grapple mode.
        public float grappleMaxTetherSeconds = 4f;
        public float grappleReelSpeed = 40f;
        public float grappleReelAcceleration = 140f;
        public float grappleMaxSpeed = 50f;
        public float grappleArriveDistance = 2.5f;

        /// <summary>
        /// How long an attached grapple keeps reeling without the button held. Any new press
        /// takes over and puts the reel back in the player's hands; 0 reverts to hold-only.
        /// </summary>
        public float grappleClickPullSeconds = 0.5f;
        /// <summary>Fraction added to the reel speed, ramping in as the head closes from the attach distance to grappleArriveDistance.</summary>
        public float grappleReelCloseBoost = 0.2f;
        /// <summary>Multiplies the vertical body force applied each physics step while reeling.</summary>
        public float grappleGravityCompensation = 1f;
        /// <summary>Exponential sideways bleed per second, so crossing a horizontal tow above the arrival distance settles instead of orbiting. 0 disables it.</summary>
        public float grappleSidewaysDamping = 4f;
    }

    public static class CombatRules
    {
        /// <summary>
        /// Whether a confirmed harpoon outcome consumes the cast cooldown at all. Enemy
        /// and terrain contacts are real hits; everything else does not. Pure: no Unity types.
        /// </summary>
        public static bool HarpoonConsumesCooldown(HarpoonOutcome outcome)
        {
            // Only enemy and terrain contacts consume the cooldown; every other outcome leaves it
            // ready.
            return outcome == HarpoonOutcome.Enemy || outcome == HarpoonOutcome.Terrain;
        }

        /// <summary>
        /// Conceptual heaviness. Pure: Unity type lookups stay in the plugin, which
        /// passes the resolved answers in.
        /// </summary>
        public static bool IsHeavy(
            bool isChampion,
            bool isBoss,
            bool ungrabbable,
            bool unmovable,
            bool hasMovableMotor,
            bool largeHull,
            float mass,
            bool largeHullIsHeavy,
            float heavyMassThreshold)
        {
            // Any single flag makes a body heavy; a threshold of 0 or less turns the mass test
            // off.
            return isChampion
                || isBoss
                || ungrabbable
                || unmovable
                || !hasMovableMotor
                || (largeHullIsHeavy && largeHull)
                || (heavyMassThreshold > 0f && mass >= heavyMassThreshold);
        }

        /// <summary>
        /// Extra kill-evolution points a confirmed kill banks for the Reclamation Mark resting on the
        /// victim, read from the victim's category alone.
        /// </summary>
        public static int MarkKillBonus(SalvageCategory category, HarpoonSettings s)
        {
            switch (category)
            {
                case SalvageCategory.Elite:
                // Large (champion) victims pay the elite mark bonus, not a separate one.
                case SalvageCategory.Large:
                    return s.markKillBonusElite;
                case SalvageCategory.Boss:
                    return s.markKillBonusBoss;
                default:
                    return s.markKillBonusNormal;
            }
        }

        /// <summary>
        /// Per-step speed of the active (light-enemy) pull: close the remaining distance above the stop
        /// distance within one physics step, capped at the pull speed, zero at or below the stop distance.
        /// </summary>
        public static float PullStepSpeed(float distance, float stopDistance, float maxSpeed, float deltaTime)
        {
            if (distance <= stopDistance || deltaTime <= 0f)
            {
                return 0f;
            }

            // Speed that covers the remaining gap in one step, e.g. 8 m with stop 5 and dt 0.02
            // gives 150, capped to the pull speed.
            return Math.Min(maxSpeed, (distance - stopDistance) / deltaTime);
        }

        /// <summary>
        /// Build one tether step through the supplied velocity. Motion away from the head is
        /// removed, the radial component below the reel speed is raised toward it, and the
        /// result is capped at the maximum speed. Pure: plain floats, no Unity types.
        /// </summary>
        public static void GrappleVelocity(
            ref float vx,
            ref float vy,
            ref float vz,
            float dx,
            float dy,
            float dz,
            float reelSpeed,
            float accel,
            float maxSpeed,
            float dt)
        {
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // At the head there is no direction to pull along, so the velocity is left unchanged.
            if (dist < 0.0001f)
            {
                return;
            }

            dx /= dist;
            dy /= dist;
            dz /= dist;

            // Radial component of the current velocity toward the head.
            float radial = vx * dx + vy * dy + vz * dz;
            // Motion away from the head is removed entirely while sideways motion is kept.
            if (radial < 0f)
            {
                vx -= dx * radial;
                vy -= dy * radial;
                vz -= dz * radial;
                radial = 0f;
            }

            if (radial < reelSpeed)
            {
                // Tops up toward the reel speed by at most accel * dt, never past it.
                float step = Math.Min(accel * dt, reelSpeed - radial);
                vx += dx * step;
                vy += dy * step;
                vz += dz * step;
            }

            float speed = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
            if (speed > maxSpeed)
            {
                float scale = maxSpeed / speed;
                vx *= scale;
                vy *= scale;
                vz *= scale;
            }
        }

        /// <summary>
        /// Rebuild grapple velocity each step. The radial component tops up to the reel speed once it
        /// sinks below it; the sideways component keeps the player's own control and is bled off
        /// exponentially so a tow across the attach point does not orbit it. The (dx,dy,dz) vector
        /// points from the player toward the head.
        /// </summary>
        public static void ReelVelocity(
            ref float vx,
            ref float vy,
            ref float vz,
            float dx,
            float dy,
            float dz,
            float attachDistance,
            float arriveDistance,
            float reelSpeed,
            float closeBoost,
            float accel,
            float maxSpeed,
            float sidewaysDamping,
            float gravityStep,
            float dt)
        {
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist < 0.0001f)
            {
                return;
            }

            dx /= dist;
            dy /= dist;
            dz /= dist;

            // Vertical body force, applied before the decomposition so the sideways damping
            // bleeds it off horizontal tows instead of accumulating into a climb.
            vy += gravityStep;

            float radial = vx * dx + vy * dy + vz * dz;
            float sideX = vx - dx * radial;
            float sideY = vy - dy * radial;
            float sideZ = vz - dz * radial;
            // Outward motion is dropped from the radial part only; its sideways remainder is still
            // kept and damped.
            if (radial < 0f)
            {
                radial = 0f;
            }

            // Floored so an attach distance at or inside the arrive distance does not divide by
            // zero.
            float ramp = Math.Max(attachDistance - arriveDistance, 0.001f);
            float close = Math.Min(1f, Math.Max(0f, (attachDistance - dist) / ramp));
            // Boost ramps from 0 at the attach distance to full at arrival, e.g. 40 * 1.2 = 48
            // m/s, then capped by max speed.
            float target = reelSpeed * (1f + closeBoost * close);
            if (maxSpeed > 0f)
            {
                target = Math.Min(target, maxSpeed);
            }

            if (radial < target)
            {
                radial = Math.Min(target, radial + accel * dt);
            }

            // Frame-rate independent bleed: with damping 4 over one 0.02 s step about 92% of
            // sideways speed remains.
            float keep = (float)Math.Exp(-Math.Max(0f, sidewaysDamping) * dt);
            sideX *= keep;
            sideY *= keep;
            sideZ *= keep;

            // The player's surviving control never blows the speed cap: trim the lateral part so
            // the (radial, side) pair keeps its direction but fits the budget left by the radial.
            if (maxSpeed > 0f)
            {
                float sideSpeed = (float)Math.Sqrt(sideX * sideX + sideY * sideY + sideZ * sideZ);
                // The radial part gets the speed budget first; the sideways part only gets what is
                // left of it.
                float sideBudget = (float)Math.Sqrt(Math.Max(0f, maxSpeed * maxSpeed - radial * radial));
                if (sideSpeed > sideBudget && sideSpeed > 0.00001f)
                {
                    float scale = sideBudget / sideSpeed;
                    sideX *= scale;
                    sideY *= scale;
                    sideZ *= scale;
                }
            }

            vx = dx * radial + sideX;
            vy = dy * radial + sideY;
            vz = dz * radial + sideZ;
        }

        public static void ClampSpeed(ref float vx, ref float vy, ref float vz, float maxSpeed)
        {
            float speed = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
            // A non-positive cap disables clamping.
            if (maxSpeed > 0f && speed > maxSpeed)
            {
                float scale = maxSpeed / speed;
                vx *= scale;
                vy *= scale;
                vz *= scale;
            }
        }

        /// <summary>
        /// Scrapcaster volley: at Overdrive with twin ports enabled it fires the overdrive
        /// volley (at least one shot), otherwise a single base shot.
        /// </summary>
        public static void ScrapcasterVolley(
            bool overdrive,
            bool twinPortsEnabled,
            float baseDamage,
            float baseProc,
            int overdriveShots,
            float overdriveDamage,
            float overdriveProc,
            out int shots,
            out float damage,
            out float proc)
        {
            if (overdrive && twinPortsEnabled)
            {
                // At least one shot is always fired even if the overdrive shot count is set to 0
                // or less.
                shots = Math.Max(1, overdriveShots);
                damage = overdriveDamage;
                proc = overdriveProc;
                return;
            }

            shots = 1;
            damage = baseDamage;
            proc = baseProc;
        }
    }
}
