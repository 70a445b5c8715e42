/*
 * Sorts the robot blockout's data records into what a given build shows. A build is a tier, a
 * choices array indexed by slot (1 core, 2 mod, 3 shoulder, 4 apex), an overdrive flag and a
 * robot-blockout flag. IsVisible runs a BlockoutCond through each of these gates in turn, and
 * SlotMatches reads a slot as empty until the tier reaches that slot's index. MuzzleFor picks a
 * muzzle for a child name, and the remaining helpers give sizes used to place and measure parts.
 */
using System;
using UnityEngine;

namespace SalvagerMod.Art
{
    // A declarative blockout of the rigged robot, in data rather than nested hierarchy walking.

    // Visibility condition of a part.
    //   Tier  : the part shows for build tiers from minTier to maxTier.
    //   Slot  : -1 = None (no such module), -2 = Any, otherwise the required module id.
    //   Over  : 1 = Overdrive only, 2 = Normal only, 0 = both.
    //   Robot : the part shows only when the robot blockout is requested.
    public readonly struct BlockoutCond
    {
        /// <summary>
        /// Any matches whatever the slot holds, including nothing; None matches only an empty or
        /// not yet reached slot.
        /// </summary>
        public const int Any = -2;
        public const int None = -1;
        /// <summary>
        /// core, mod, shoulder and apex each hold Any, None or a module id compared against
        /// choices[1] to choices[4]; overdrive takes 0, 1 or 2.
        /// </summary>
        public readonly int minTier, maxTier, core, mod, shoulder, apex, overdrive;
        public readonly bool chassis;
        public BlockoutCond(int minTier, int maxTier, int core, int mod, int shoulder, int apex, int overdrive, bool chassis)
        {
            this.minTier = minTier; this.maxTier = maxTier; this.core = core; this.mod = mod;
            this.shoulder = shoulder; this.apex = apex; this.overdrive = overdrive; this.chassis = chassis;
        }
    }

    /// <summary>
    /// One solid of the blockout: local position p, rotation quaternion q and size s on a bone,
    /// optionally under a pivot id, shown only while cond holds.
    /// </summary>
    public sealed class BlockoutPart
    {
        public readonly string id, bone, pivot;
        public readonly BlockoutShape shape;
        public readonly BlockoutMat mat;
        public readonly float px, py, pz;
        public readonly float qx, qy, qz, qw;
        public readonly float sx, sy, sz;
        public readonly float shapeParam;            // Wedge: top depth, ChamferBox: bevel, Frustum: top scale, Ring: inner radius fraction, Prism: side count
        public readonly BlockoutCond cond;
        public readonly BlockoutAnim anim;
        public BlockoutPart(string id, string bone, BlockoutShape shape, BlockoutMat mat,
            float px, float py, float pz, float qx, float qy, float qz, float qw, float sx, float sy, float sz,
            BlockoutCond cond, string pivot = null, BlockoutAnim anim = BlockoutAnim.None, float emissive = 0f)
        {
            this.id = id; this.bone = bone; this.shape = shape; this.mat = mat;
            this.px = px; this.py = py; this.pz = pz;
            this.qx = qx; this.qy = qy; this.qz = qz; this.qw = qw;
            this.sx = sx; this.sy = sy; this.sz = sz;
            this.cond = cond; this.pivot = pivot; this.anim = anim; this.shapeParam = emissive;
        }
    }

    /// <summary>
    /// A named transform on a bone, with local position, rotation and an animation kind, that parts
    /// refer to by id through their pivot field.
    /// </summary>
    public sealed class BlockoutPivot
    {
        public readonly string id, bone;
        public readonly float px, py, pz, qx, qy, qz, qw;
        public readonly BlockoutAnim anim;
        public BlockoutPivot(string id, string bone, float px, float py, float pz, float qx, float qy, float qz, float qw, BlockoutAnim anim)
        {
            this.id = id; this.bone = bone;
            this.px = px; this.py = py; this.pz = pz; this.qx = qx; this.qy = qy; this.qz = qz; this.qw = qw;
            this.anim = anim;
        }
    }

    /// <summary>
    /// Where a muzzle child sits on a bone, either for one installed core or, with core -2, for any
    /// core.
    /// </summary>
    public sealed class BlockoutMuzzle
    {
        public readonly string childName, bone;
        public readonly int core;                    // -2 = any core, -1 = no core installed
        public readonly float px, py, pz, qx, qy, qz, qw;
        public BlockoutMuzzle(string childName, string bone, int core, float px, float py, float pz, float qx, float qy, float qz, float qw)
        {
            this.childName = childName; this.bone = bone; this.core = core;
            this.px = px; this.py = py; this.pz = pz; this.qx = qx; this.qy = qy; this.qz = qz; this.qw = qw;
        }
    }

    // The pure, Unity-free rules of the blockout.
    public static class RobotBlockoutModel
    {
        /// <summary>
        /// Example: tier 2, choices {0, 5, 7, 3}: a part wanting core 5 passes; a part wanting
        /// shoulder None also passes, because tier 2 has not reached slot 3, so choices[3] is
        /// ignored.
        /// </summary>
        public static bool IsVisible(in BlockoutCond c, int tier, int[] choices, bool overdrive, bool robotBlockout)
        {
            if (c.chassis && !robotBlockout) return false;                     // robot blockout only
            if (tier < c.minTier || tier > c.maxTier) return false;            // tier range
            if (!SlotMatches(c.core, 1, tier, choices)) return false;          // core
            if (!SlotMatches(c.mod, 2, tier, choices)) return false;           // mod
            if (!SlotMatches(c.shoulder, 3, tier, choices)) return false;      // shoulder module (idx 3)
            if (!SlotMatches(c.apex, 4, tier, choices)) return false;          // apex module (idx 4)
            if (c.overdrive == 1 && !overdrive) return false;                  // Overdrive-only
            if (c.overdrive == 2 && overdrive) return false;                   // Normal-only
            return true;
        }

        // A slot counts as chosen only once the build has reached its tier.
        static bool SlotMatches(int want, int slotTier, int tier, int[] choices)
        {
            if (want == BlockoutCond.Any) return true;
            // A null or too-short choices array reads as -1, so missing entries count as an empty
            // slot rather than throwing.
            int chosen = tier >= slotTier && choices != null && slotTier < choices.Length ? choices[slotTier] : -1;
            // Any negative stored choice counts as empty here, not only -1.
            if (want == BlockoutCond.None) return chosen < 0;
            return chosen == want;
        }

        /// <summary>
        /// Returns the first muzzle matching both name and core at once; otherwise the last Any
        /// muzzle with that name; null if neither exists.
        /// </summary>
        public static BlockoutMuzzle MuzzleFor(BlockoutMuzzle[] muzzles, string childName, int installedCore)
        {
            BlockoutMuzzle generic = null;
            foreach (var m in muzzles)
            {
                if (!string.Equals(m.childName, childName, StringComparison.Ordinal)) continue;
                // Every negative installed core maps to -1, so it matches muzzles whose core is
                // None.
                int want = installedCore < 0 ? -1 : installedCore;
                if (m.core == want) return m;
                if (m.core == BlockoutCond.Any) generic = m;
            }
            return generic;
        }

        // Unity's cylinder primitive is two units tall, so its Y scale is halved; the other axes and the
        // other primitives take the part's size directly.
        public static void PrimitiveScale(BlockoutShape shape, float sx, float sy, float sz, out float x, out float y, out float z)
        {
            x = sx;
            z = sz;
            // Example: a cylinder part with sy 2 gets y scale 1, which makes the primitive two
            // units tall.
            y = shape == BlockoutShape.Cylinder ? sy * 0.5f : sy;
        }

        // 0.5 * max(scale) of one part.
        public static float HalfExtent(BlockoutPart p)
        {
            // Example: sizes 0.4, 1.2, 0.6 give 0.6.
            return 0.5f * Math.Max(p.sx, Math.Max(p.sy, p.sz));
        }

        // Total X width of the visible parts at or above minHeight for this build; 0 if there are none.
        public static float UpperBodyWidth(BlockoutPart[] parts, int tier, int[] choices, bool overdrive, float minHeight = 1.35f)
        {
            // Sentinels let the first visible part set both bounds.
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (var p in parts)
            {
                if (p.py < minHeight) continue;
                // robotBlockout is passed as true, so chassis-only parts always count toward the
                // width.
                if (!IsVisible(p.cond, tier, choices, overdrive, true)) continue;
                // Taking the larger of X and Z sizes gives every part the same half width
                // whichever horizontal axis it is long on. Example: a part at px -0.3 with size
                // 0.2 and one at px 0.4 with size 0.4 span -0.4 to 0.6, so the width is 1.0.
                float half = 0.5f * Math.Max(p.sx, p.sz);
                if (p.px - half < minX) minX = p.px - half;
                if (p.px + half > maxX) maxX = p.px + half;
            }
            // With no qualifying parts the sentinels leave maxX below minX, and a zero span also
            // returns 0.
            if (!(maxX > minX)) return 0f;
            return maxX - minX;
        }

        public static bool IsGlow(BlockoutMat m)
        {
            // The four glow materials are the only ones this treats as glowing.
            return m == BlockoutMat.AmberGlow || m == BlockoutMat.CyanGlow || m == BlockoutMat.RedGlow || m == BlockoutMat.HotOrangeGlow;
        }
    }
}
