/*
 * Provides a small float vector type and a fixed table of hardpoint records giving each shoulder
 * weapon's pivot positions, local axes and per-yaw pitch limits. V3 supplies add, subtract, scale,
 * dot, cross, length and normalize using only System.Math. Each ShoulderMount is built from raw
 * float arrays: positions are copied into V3 values and the three axes are normalized.
 * ShoulderMountData.For turns a shoulder weapon and side into a record id, then Find scans the
 * static All table for that id, so lookups always return the same shared instances.
 */
using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Unity-free Salvager shoulder kinematics: a minimal vector type and the recorded mount
    /// geometry and per-yaw pitch limits for every hardpoint.
    /// </summary>
    public struct V3
    {
        /// <summary>
        /// Plain mutable fields, so a V3 copied by value can be changed without affecting the
        /// original.
        /// </summary>
        public float x, y, z;
        public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Reads only the first three elements; a shorter array throws IndexOutOfRangeException and
        /// any extra elements are ignored.
        /// </summary>
        public V3(float[] a) { x = a[0]; y = a[1]; z = a[2]; }

        /// <summary>
        /// Each operator builds a new V3, so neither operand is modified.
        /// </summary>
        public static V3 operator +(V3 a, V3 b) => new V3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static V3 operator *(V3 a, float k) => new V3(a.x * k, a.y * k, a.z * k);
        /// <summary>
        /// For unit vectors the dot product is the cosine of the angle between them, e.g.
        /// (1,0,0)·(0,1,0) = 0.
        /// </summary>
        public static float Dot(V3 a, V3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        /// <summary>
        /// Right-handed cross product: Cross((1,0,0), (0,1,0)) gives x = 0*0 - 0*1 = 0, y = 0*0 -
        /// 1*0 = 0, z = 1*1 - 0*0 = 1, so (0,0,1).
        /// </summary>
        public static V3 Cross(V3 a, V3 b) =>
            new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        /// <summary>
        /// Computes in double through Math.Sqrt and narrows back to float.
        /// </summary>
        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A vector of length 1e-9 or less is returned unchanged instead of being divided, so a
        /// zero vector stays zero rather than turning into NaN components.
        /// </summary>
        public V3 Normalized { get { float l = Length; return l > 1e-9f ? this * (1f / l) : this; } }
        /// <summary>
        /// Up to three decimals with trailing zeros dropped: (1.5, 0, -0.12345) prints as (1.5, 0,
        /// -0.123).
        /// </summary>
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    /// <summary>One hardpoint's recorded geometry.</summary>
    public sealed class ShoulderMount
    {
        public readonly string Id;
        public readonly string YawPivot, PitchPivot, MuzzlePivot;
        /// <summary>
        /// Set by casting the constructor's int argument, with no check that the value is a defined
        /// member.
        /// </summary>
        public readonly MountKind Kind;
        public readonly V3 YawAt;      // yaw pivot
        public readonly V3 PitchAt;    // pitch pivot
        public readonly V3 MuzzleAt;   // muzzle at pitch 0
        /// <summary>
        /// Normalized on construction so callers can treat them as unit length; they are not made
        /// mutually perpendicular here.
        /// </summary>
        public readonly V3 Up, Lateral, Forward;
        /// <summary>
        /// Stored by reference, not copied, so any change to these arrays is seen by every caller
        /// holding the shared record.
        /// </summary>
        public readonly float[] MinPitch, MaxPitch;   // per yaw segment, degrees
        /// <summary>
        /// Null where the record has no lean ceiling.
        /// </summary>
        public readonly float[] MaxLean;              // tesla only: lean ceiling per segment

        /// <summary>
        /// Each position and axis argument must hold at least three floats; the pitch and lean
        /// arrays are kept as passed.
        /// </summary>
        public ShoulderMount(string id, int kind, string yawPivot, string pitchPivot, string muzzlePivot,
                             float[] yawAt, float[] pitchAt, float[] muzzleAt,
                             float[] up, float[] lateral, float[] forward,
                             float[] minPitch, float[] maxPitch, float[] maxLean)
        {
            Id = id; Kind = (MountKind)kind;
            YawPivot = yawPivot; PitchPivot = pitchPivot; MuzzlePivot = muzzlePivot;
            // The V3(float[]) constructor copies the three components, so later edits to these
            // source arrays do not move the pivots.
            YawAt = new V3(yawAt); PitchAt = new V3(pitchAt); MuzzleAt = new V3(muzzleAt);
            // An all-zero axis array stays zero because Normalized skips the division for
            // near-zero lengths.
            Up = new V3(up).Normalized; Lateral = new V3(lateral).Normalized; Forward = new V3(forward).Normalized;
            // No length check ties MinPitch, MaxPitch and MaxLean together; they are accepted as
            // given.
            MinPitch = minPitch; MaxPitch = maxPitch; MaxLean = maxLean;
        }
        /// <summary>
        /// The final character of Id, so "MissileL" yields 'L' and "WFRotaryR" yields 'R'; an empty
        /// Id would throw IndexOutOfRangeException.
        /// </summary>
        public char Side => Id[Id.Length - 1];
    }

    /// <summary>
    /// The recorded mount records for every shoulder weapon on both sides.
    /// </summary>
    public static class ShoulderMountData
    {
        /// <summary>Yaw granularity, degrees.</summary>
        public const int YawStepDegrees = 15;

        /// <summary>The mount record for one hardpoint (shoulder 0/1/2, side 0=L/1=R).</summary>
        public static ShoulderMount For(int shoulder, int side, bool weaponsFreeHead = false)
        {
            // Any side other than 0 is treated as right, so side 1 and side 5 both give "R".
            string suffix = side == 0 ? "L" : "R";
            // Cases compare against the ShoulderWeapon values cast to int; a shoulder value
            // matching none of them falls to the default and returns null.
            switch (shoulder)
            {
                case (int)ShoulderWeapon.Rotary:
                    // The flag only matters for the rotary: shoulder Rotary, side 1,
                    // weaponsFreeHead true builds "WFRotaryR", while the same call for the missile
                    // pods ignores it.
                    return Find((weaponsFreeHead ? "WFRotary" : "Rotary") + suffix);
                case (int)ShoulderWeapon.MissilePods: return Find("Missile" + suffix);
                case (int)ShoulderWeapon.Tesla: return Find("Tesla" + suffix);
                // Callers get null here rather than an exception, so they must check the result
                // before use.
                default: return null;
            }
        }

        /// <summary>
        /// Returns the record object from All itself, not a copy.
        /// </summary>
        public static ShoulderMount Find(string id)
        {
            // Linear scan in table order using string ==, which is an ordinal, case-sensitive
            // match, so "missilel" finds nothing.
            foreach (var m in All) if (m.Id == id) return m;
            // Reached only when no record has the id, including for a null id.
            return null;
        }

        // Pitch arrays hold one entry per 15-degree yaw segment (24 segments, cyclic).
        public static readonly ShoulderMount[] All = new ShoulderMount[]
        {
            new ShoulderMount("MissileL", 1, "MissileYawL", "MissilePitchL", "MissileMuzzleL",
                new float[]{-0.35273f, 1.83853f, -0.06033f}, new float[]{-0.34877f, 1.96345f, -0.06238f},
                new float[]{-0.34869f, 1.96608f, 0.09760f},
                new float[]{0.03162f, 0.99937f, -0.01641f}, new float[]{0.99950f, -0.03162f, 0f},
                new float[]{0.00052f, 0.01640f, 0.99987f},
                new float[]{-25f, -25f, -10f, 5f, 5f, 5f, 5f, -5f, 0f, 25f, -20f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f, -25f},
                new float[]{35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 15f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f},
                null),
            new ShoulderMount("MissileR", 1, "MissileYawR", "MissilePitchR", "MissileMuzzleR",
                new float[]{0.38359f, 1.73878f, 0.04586f}, new float[]{0.38182f, 1.86369f, 0.05038f},
                new float[]{0.38190f, 1.85789f, 0.21028f},
                new float[]{-0.01419f, 0.99924f, 0.03621f}, new float[]{0.99990f, 0.01420f, 0f},
                new float[]{0.00051f, -0.03621f, 0.99934f},
                new float[]{-5f, -15f, -25f, -25f, -25f, -25f, -25f, -20f, -15f, -15f, -10f, 0f, 15f, 20f, 20f, 30f, 20f, 20f, 25f, 20f, 20f, 20f, 999f, 999f},
                new float[]{0f, 0f, -5f, -5f, 0f, 5f, 0f, -5f, -5f, -5f, 5f, 5f, 15f, 30f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, 35f, -999f, -999f},
                null),
            new ShoulderMount("RotaryL", 0, "RotaryYawL", "RotaryPitchL", "RotaryMuzzleL",
                new float[]{-0.35304f, 1.82854f, -0.06017f}, new float[]{-0.34749f, 2.00418f, -0.06305f},
                new float[]{-0.34727f, 2.01097f, 0.35089f},
                new float[]{0.03162f, 0.99937f, -0.01641f}, new float[]{0.99950f, -0.03162f, 0f},
                new float[]{0.00052f, 0.01640f, 0.99987f},
                new float[]{-40f, -10f, -5f, 5f, 10f, 5f, 5f, -5f, 30f, 30f, 30f, -25f, -30f, -45f, -45f, -45f, -45f, -35f, -30f, -40f, -45f, -45f, -45f, -40f},
                new float[]{85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f},
                null),
            new ShoulderMount("RotaryR", 0, "RotaryYawR", "RotaryPitchR", "RotaryMuzzleR",
                new float[]{0.43372f, 1.72987f, 0.01551f}, new float[]{0.43122f, 1.90549f, 0.02188f},
                new float[]{0.43143f, 1.89050f, 0.43561f},
                new float[]{-0.01419f, 0.99924f, 0.03621f}, new float[]{0.99990f, 0.01420f, 0f},
                new float[]{0.00051f, -0.03621f, 0.99934f},
                new float[]{-45f, -45f, -40f, -40f, -30f, -20f, -15f, -20f, -20f, -15f, -10f, -5f, 5f, 5f, -10f, 25f, 20f, 15f, 15f, 25f, 20f, 15f, 0f, -30f},
                new float[]{85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f, 85f},
                null),
            new ShoulderMount("TeslaL", 2, "TeslaYawL", "TeslaPitchL", "TeslaMuzzleL",
                new float[]{-0.35304f, 1.82854f, -0.06017f}, new float[]{-0.35083f, 1.89849f, -0.06131f},
                new float[]{-0.34530f, 2.07338f, -0.06419f},
                new float[]{0.03162f, 0.99937f, -0.01641f}, new float[]{0.99950f, -0.03162f, 0f},
                new float[]{0.00052f, 0.01640f, 0.99987f},
                new float[]{-60f, -50f, -30f, -5f, -10f, -20f, -15f, -10f, 15f, 10f, -45f, -40f, -60f, -60f, -60f, -60f, -60f, -60f, -50f, -60f, -60f, -60f, -60f, -60f},
                new float[]{90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f},
                new float[]{30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f}),
            new ShoulderMount("TeslaR", 2, "TeslaYawR", "TeslaPitchR", "TeslaMuzzleR",
                new float[]{0.43372f, 1.72987f, 0.01551f}, new float[]{0.43272f, 1.79982f, 0.01805f},
                new float[]{0.43024f, 1.97469f, 0.02439f},
                new float[]{-0.01419f, 0.99924f, 0.03621f}, new float[]{0.99990f, 0.01420f, 0f},
                new float[]{0.00051f, -0.03621f, 0.99934f},
                new float[]{-60f, -60f, -60f, -60f, -55f, -55f, -55f, -60f, -55f, -60f, -50f, -40f, -5f, -5f, -35f, 20f, 0f, -10f, -10f, 10f, 10f, -15f, -45f, -60f},
                new float[]{90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f},
                new float[]{30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f, 30f}),
            new ShoulderMount("WFRotaryL", 3, "RotaryYawL", "RotaryPitchL", "WFRotaryMuzzleL",
                new float[]{-0.35304f, 1.82854f, -0.06017f}, new float[]{-0.34749f, 2.00418f, -0.06305f},
                new float[]{-0.34261f, 2.15841f, 0.19845f},
                new float[]{0.03162f, 0.99937f, -0.01641f}, new float[]{0.99950f, -0.03162f, 0f},
                new float[]{0.00052f, 0.01640f, 0.99987f},
                new float[]{-40f, -10f, -5f, 5f, 10f, 5f, 5f, 0f, 30f, 30f, 30f, -25f, -30f, -45f, -45f, -45f, -45f, -35f, -30f, -40f, -45f, -45f, -45f, -40f},
                new float[]{45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 45f, 35f, 30f, 30f, 40f, 40f, 30f, 5f, -5f, -5f, 10f},
                null),
            new ShoulderMount("WFRotaryR", 3, "RotaryYawR", "RotaryPitchR", "WFRotaryMuzzleR",
                new float[]{0.43372f, 1.72987f, 0.01551f}, new float[]{0.43122f, 1.90549f, 0.02188f},
                new float[]{0.42923f, 2.04582f, 0.29114f},
                new float[]{-0.01419f, 0.99924f, 0.03621f}, new float[]{0.99990f, 0.01420f, 0f},
                new float[]{0.00051f, -0.03621f, 0.99934f},
                new float[]{-45f, -45f, -40f, -40f, -30f, -20f, -15f, -20f, -20f, -15f, -10f, -5f, 5f, 5f, -10f, 25f, 5f, 15f, 15f, 25f, 20f, 15f, 0f, -30f},
                new float[]{30f, 30f, 15f, 5f, 0f, 0f, 0f, 5f, 5f, 10f, 20f, 35f, 45f, 45f, 45f, 45f, 45f, 30f, 25f, 25f, 25f, 25f, 25f, 25f},
                null),
        };
    }
}
