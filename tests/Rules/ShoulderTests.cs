/*
 * Tests the geometry behind the shoulder-mounted weapons. This covers angle wrapping, rotation
 * about an axis, conversion between directions and yaw/pitch, and the muzzle's posed position. It
 * also covers the pitch windows recorded at 24 yaw nodes, the Tesla lean ceiling, angle stepping
 * and the missile firing cone. Synthetic mounts use exact axes so results can be worked by hand.
 * MissileL and MissileR come from ShoulderMountData, so their recorded windows are checked
 * directly.
 */
using System;
using SalvagerMod.Progression;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class ShoulderRulesTests
    {
        /// <summary>
        /// Per-node tables hold 24 entries. The cases below place node 8 at 120 degrees and node 23
        /// at 345, one node every 15 degrees.
        /// </summary>
        private static float[] Fill(float v)
        {
            var a = new float[24];
            for (int i = 0; i < a.Length; i++) a[i] = v;
            return a;
        }

        private static float[] A(params float[] v) => v;

        // Exact axes: up +y, lateral +x (= up x forward, the left side), forward +z; pitch pivot (0,1,0).
        private static ShoulderMount Mount(MountKind kind, float[] yawAt, float[] muzzleAt, float[] maxLean = null) =>
            new ShoulderMount("TestL", (int)kind, "Y", "P", "M", yawAt, A(0f, 1f, 0f), muzzleAt,
                A(0f, 1f, 0f), A(1f, 0f, 0f), A(0f, 0f, 1f), Fill(-30f), Fill(60f), maxLean);

        /// <summary>
        /// The yaw pivot is at the origin and the pitch pivot at (0,1,0). The muzzle is at (0,1,2),
        /// a 2 m barrel pointing forward.
        /// </summary>
        private static readonly ShoulderMount Rotary = Mount(MountKind.Rotary, A(0f, 0f, 0f), A(0f, 1f, 2f));
        private static readonly ShoulderMount MissileL = ShoulderMountData.Find("MissileL");
        private static readonly ShoulderMount MissileR = ShoulderMountData.Find("MissileR");

        private static void Near(V3 e, V3 a)
        {
            Assert.Equal(e.x, a.x, 3);
            Assert.Equal(e.y, a.y, 3);
            Assert.Equal(e.z, a.z, 3);
        }

        /// <summary>
        /// Returns the pitch window (low, high) at the given yaw.
        /// </summary>
        private static (float, float) Reach(ShoulderMount m, float yaw)
        {
            ShoulderRules.Reach(m, yaw, out float lo, out float hi);
            return (lo, hi);
        }

        [Fact]
        public void WrapAndRotate()
        {
            // Angles wrap into (-180, 180]: 190→-170, 540→180, -180→180 and -450→-90.
            Assert.Equal(-170f, ShoulderRules.WrapDegrees(190f), 4);
            Assert.Equal(180f, ShoulderRules.WrapDegrees(540f), 4);
            Assert.Equal(180f, ShoulderRules.WrapDegrees(-180f), 4);
            Assert.Equal(-90f, ShoulderRules.WrapDegrees(-450f), 4);
            // Right-handed, with the axis normalised.
            Near(new V3(0f, 1f, 0f), ShoulderRules.Rotate(new V3(1f, 0f, 0f), new V3(0f, 0f, 2f), 90f));
        }

        [Fact]
        public void AimAngles_MeasuredFromPitchPivotLeftPositive()
        {
            // Aim is measured from the pitch pivot (0,1,0). Target (1,1,1) is one left and one
            // ahead, giving yaw 45 and pitch 0. (-1,1,0) is straight right, giving -90. (0,0,1) is
            // one ahead and one below, giving pitch -45.
            ShoulderRules.AimAngles(Rotary, new V3(1f, 1f, 1f), out float yaw, out float pitch);
            Assert.Equal((45f, 0f), ((float)Math.Round(yaw, 3), (float)Math.Round(pitch, 3)));
            ShoulderRules.AimAngles(Rotary, new V3(-1f, 1f, 0f), out yaw, out pitch);
            Assert.Equal(-90f, yaw, 3);
            ShoulderRules.AimAngles(Rotary, new V3(0f, 0f, 1f), out yaw, out pitch);
            Assert.Equal(-45f, pitch, 3);
            ShoulderRules.AimAngles(Rotary, new V3(0f, 6f, 0f), out yaw, out pitch);
            Assert.Equal(90f, pitch, 3); // straight overhead stays in range
        }

        [Fact]
        public void Direction_InvertsAimAnglesOnEveryRecordedMount()
        {
            // Yaw 90 points along +x, the left side. Pitch 30 gives y = sin 30 = 0.5 and z = cos
            // 30.
            Near(new V3(1f, 0f, 0f), ShoulderRules.Direction(Rotary, 90f, 0f));
            Near(new V3(0f, 0.5f, (float)Math.Sqrt(0.75)), ShoulderRules.Direction(Rotary, 0f, 30f));
            // For every recorded mount, converting the angles to a direction and back must recover
            // them within 0.05 degrees. Yaw is compared after wrapping, so 170 and -190 match.
            foreach (var m in ShoulderMountData.All)
            {
                foreach (var (y, p) in new[] { (30f, 20f), (-120f, -15f), (170f, 60f) })
                {
                    ShoulderRules.AimAnglesDir(m, ShoulderRules.Direction(m, y, p), out float yaw, out float pitch);
                    Assert.True(Math.Abs(ShoulderRules.WrapDegrees(yaw - y)) < 0.05f && Math.Abs(pitch - p) < 0.05f,
                        $"{m.Id} ({y}, {p}) -> ({yaw}, {pitch})");
                }
            }
        }

        [Fact]
        public void Muzzle_PitchesAboutPitchPivotYawsAboutYawPivotTeslaLeansOpposite()
        {
            // With zero angles the muzzle stays at its recorded point. With the yaw pivot at x
            // 0.5, a 180 swing of (0,1,2) lands at (1,1,-2).
            Near(Rotary.MuzzleAt, ShoulderRules.Muzzle(Rotary, 0f, 0f));
            // Pitch pivot on the yaw axis: the muzzle lies along the barrel.
            Near(Rotary.PitchAt + ShoulderRules.Direction(Rotary, 90f, 30f) * 2f, ShoulderRules.Muzzle(Rotary, 90f, 30f));
            // Yaw pivot off to the side: the whole lever swings about it.
            Near(new V3(1f, 1f, -2f), ShoulderRules.Muzzle(Mount(MountKind.Rotary, A(0.5f, 0f, 0f), A(0f, 1f, 2f)), 180f, 0f));
            // An upright rod: a positive pitch tips it back, a positive tesla lean tips it forward.
            float up = 1f + (float)Math.Sqrt(0.75);
            // The 1 m of rod above the pitch pivot at height 1 swings 30 degrees. That gives
            // height 1 + cos 30 and a forward offset of sin 30 = 0.5, backward here and forward
            // for the Tesla lean below.
            Near(new V3(0f, up, -0.5f), ShoulderRules.Muzzle(Mount(MountKind.Rotary, A(0f, 0f, 0f), A(0f, 2f, 0f)), 0f, 30f));
            Near(new V3(0f, up, 0.5f), ShoulderRules.Muzzle(Mount(MountKind.Tesla, A(0f, 0f, 0f), A(0f, 2f, 0f)), 0f, 30f));
        }

        [Fact]
        public void Reach_NodeOwnLimitsBetweenNodesIntersection()
        {
            // Between nodes, the windows of both neighbours are intersected. At 125, node 8's
            // 0..15 and node 9's 25..35 give a low of 25 above a high of 15. Yaws wrap first: 480
            // is 120 and -225 is 135.
            Assert.Equal((-10f, 35f), Reach(MissileL, 20f));   // segments 1 and 2
            Assert.Equal((0f, 15f), Reach(MissileL, 120f));    // exactly on node 8
            Assert.Equal((25f, 15f), Reach(MissileL, 125f));   // nodes 8 and 9 share no window
            Assert.Equal((0f, 15f), Reach(MissileL, 480f));
            Assert.Equal((25f, 35f), Reach(MissileL, -225f));  // = 135, node 9
            Assert.Equal((-5f, 0f), Reach(MissileR, 0f));
            Assert.Equal(ShoulderRules.NoReach, Reach(MissileR, -8f).Item1); // node 23 (no reach) and node 0

            // Both ends of the window are inclusive: -10 and 35 pass at yaw 20, while -11 and 36
            // fail. An empty window fails, and so does a yaw next to node 23, which has no reach.
            Assert.True(ShoulderRules.CanReach(MissileL, 120f, 10f));
            Assert.False(ShoulderRules.CanReach(MissileL, 125f, 20f));
            Assert.True(ShoulderRules.CanReach(MissileL, 20f, 35f));
            Assert.True(ShoulderRules.CanReach(MissileL, 20f, -10f));
            Assert.False(ShoulderRules.CanReach(MissileL, 20f, -11f));
            Assert.False(ShoulderRules.CanReach(MissileL, 20f, 36f));
            Assert.False(ShoulderRules.CanReach(MissileR, 340f, 0f));
        }

        [Fact]
        public void SafePitch_ClampsOrHoldsHighWithoutReach()
        {
            // Where the yaw has no reach, pitch is raised to 45 but a higher request such as 60 is
            // kept. An inverted window returns its floor, 25. Otherwise the pitch is clamped into
            // the window.
            Assert.Equal(45f, ShoulderRules.SafePitch(MissileR, 340f, 10f));
            Assert.Equal(60f, ShoulderRules.SafePitch(MissileR, 340f, 60f));
            Assert.Equal(25f, ShoulderRules.SafePitch(MissileL, 125f, 0f));  // inverted window: held at its floor
            Assert.Equal(25f, ShoulderRules.SafePitch(MissileL, 125f, 30f));
            Assert.Equal(-10f, ShoulderRules.SafePitch(MissileL, 20f, -30f));
            Assert.Equal(35f, ShoulderRules.SafePitch(MissileL, 20f, 50f));
            Assert.Equal(10f, ShoulderRules.SafePitch(MissileL, 20f, 10f));
        }

        [Fact]
        public void Lean_CeilingIsTheLowerNeighbourAndLeanFollowsElevation()
        {
            float[] ceilings = Fill(30f);
            ceilings[1] = 20f;
            ceilings[23] = 10f;
            var tesla = Mount(MountKind.Tesla, A(0f, 0f, 0f), A(0f, 2f, 0f), ceilings);
            // The ceiling is the smaller of the two neighbouring nodes. 7 lies between node 0 (30)
            // and node 1 (20). 35 lies between nodes 2 and 3, both 30.
            Assert.Equal(20f, ShoulderRules.MaxLean(tesla, 7f));
            Assert.Equal(20f, ShoulderRules.MaxLean(tesla, 15f));   // on node 1 it still takes min with node 2
            Assert.Equal(30f, ShoulderRules.MaxLean(tesla, 35f));
            Assert.Equal(10f, ShoulderRules.MaxLean(tesla, -5f));   // 355: nodes 23 and 0
            // The Rotary mount, built without a lean table, gets 0.
            Assert.Equal(0f, ShoulderRules.MaxLean(Rotary, 0f));

            // The three cases lie on 30 × (1 − elevation / 100): 60 gives 12, 0 gives 30 and 100
            // gives 0.
            Assert.Equal(12f, ShoulderRules.TeslaLean(60f, 30f), 4);
            Assert.Equal(30f, ShoulderRules.TeslaLean(0f, 30f), 4);
            Assert.Equal(0f, ShoulderRules.TeslaLean(100f, 30f), 4);
        }

        [Fact]
        public void StepAngle_ShortWayRoundAndLandsOnTarget()
        {
            // Wrapped stepping takes the short way round. 170 toward -170 is 20 degrees through
            // 180, so a 5 step gives 175, a 30 step lands exactly on -170, and 178 stepped by 3
            // passes 180 and wraps to -179. 185 toward 190 lands and wraps to -170. Unwrapped
            // stepping moves numerically: 170 steps down to 165, and 185 reaches 190 unwrapped.
            Assert.Equal(175f, ShoulderRules.StepAngle(170f, -170f, 5f, true), 4);
            Assert.Equal(-170f, ShoulderRules.StepAngle(170f, -170f, 30f, true), 4);
            Assert.Equal(-179f, ShoulderRules.StepAngle(178f, -178f, 3f, true), 4);
            Assert.Equal(-170f, ShoulderRules.StepAngle(185f, 190f, 10f, true), 4);
            Assert.Equal(165f, ShoulderRules.StepAngle(170f, -170f, 5f, false), 4);
            Assert.Equal(190f, ShoulderRules.StepAngle(185f, 190f, 10f, false), 4);
        }

        [Fact]
        public void InMissileCone_OverheadPassesElseHorizontalWithinHalfAngle()
        {
            var up = new V3(0f, 1f, 0f);
            var fwd = new V3(0f, 0f, 1f);
            // The arguments are forward (0,0,1), up (0,1,0), an 85 degree half-angle, and an
            // overhead angle defaulting to 60. A direction at or above the overhead elevation
            // passes wherever it points. Otherwise its horizontal part must lie within 85 degrees
            // of forward.
            bool In(float x, float y, float z, float over = 60f) => ShoulderRules.InMissileCone(new V3(x, y, z), fwd, up, 85f, over);
            Assert.True(In(1f, 0f, 0.1f));     // ~84 degrees off
            Assert.False(In(1f, 0f, -0.1f));   // ~96 degrees off
            Assert.True(In(0f, 2f, -1f));      // 63 degrees up: behind is fine
            Assert.False(In(0f, 1f, -1f));     // 45 degrees up, behind
            Assert.True(In(0f, 1f, -1f, 40f));
            Assert.False(In(0f, -1f, 0f));     // straight down: no horizontal part
            // A facing with no horizontal part: only upward directions pass.
            Assert.True(ShoulderRules.InMissileCone(new V3(1f, 0.5f, 0f), up, up, 85f));
            Assert.False(ShoulderRules.InMissileCone(new V3(1f, -0.5f, 0f), up, up, 85f));
        }
    }
}
