using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Pure aim math for the Salvager shoulder hardpoints: the yaw/pitch decomposition, the
    /// barrel direction and muzzle position, the per-yaw reach envelope, the tesla's lean,
    /// the tracking step limiter and the missile launch cone.
    /// </summary>
    public static class ShoulderRules
    {
        /// <summary>
        /// "No reach in this segment" sentinel: an inverted pitch window, so CanReach is false.
        /// </summary>
        public const float NoReach = 999f;

        /// <summary>Rotate about a unit-or-not axis through the origin (Rodrigues, right-handed).</summary>
        public static V3 Rotate(V3 v, V3 axis, float degrees)
        {
            // Rodrigues form: v·cos + (k×v)·sin + k(k·v)(1−cos). The axis is normalized here, so
            // callers may pass any non-zero length.
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            V3 k = axis.Normalized;
            return v * c + V3.Cross(k, v) * s + k * (V3.Dot(k, v) * (1f - c));
        }

        /// <summary>Wrap an angle into (-180, 180].</summary>
        public static float WrapDegrees(float a)
        {
            // C# % keeps the sign of the dividend, so -450 gives -90 and 540 gives 180; the two
            // checks below fold the result into (-180, 180].
            a %= 360f;
            if (a > 180f) a -= 360f;
            // Exactly -180 maps to 180, keeping a single representation at the seam.
            if (a <= -180f) a += 360f;
            return a;
        }

        /// <summary>
        /// Yaw and pitch (degrees) that point the barrel line at <paramref name="target"/>,
        /// measured from the mount's pitch pivot. Yaw turns about the mount's up axis; pitch is
        /// the elevation above the plane normal to it.
        /// </summary>
        public static void AimAngles(ShoulderMount m, V3 target, out float yaw, out float pitch)
        {
            V3 rel = target - m.PitchAt;
            float up = V3.Dot(rel, m.Up);
            // Strips the up component, leaving the horizontal part that yaw is measured in.
            V3 flat = rel - m.Up * up;
            // up × forward gives left in a right-handed frame, so a target on the left side gives
            // a positive yaw.
            V3 left = V3.Cross(m.Up, m.Forward);
            yaw = (float)(Math.Atan2(V3.Dot(flat, left), V3.Dot(flat, m.Forward)) * 180.0 / Math.PI);
            // Atan2 against the flat length keeps pitch inside [-90, 90], even straight overhead
            // where flat is zero.
            pitch = (float)(Math.Atan2(up, flat.Length) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Yaw and pitch (degrees) for an aim direction rather than a world point.
        /// </summary>
        public static void AimAnglesDir(ShoulderMount m, V3 v, out float yaw, out float pitch)
        {
            float up = V3.Dot(v, m.Up);
            V3 flat = v - m.Up * up;
            V3 left = V3.Cross(m.Up, m.Forward);
            yaw = (float)(Math.Atan2(V3.Dot(flat, left), V3.Dot(flat, m.Forward)) * 180.0 / Math.PI);
            pitch = (float)(Math.Atan2(up, flat.Length) * 180.0 / Math.PI);
        }

        /// <summary>The barrel direction at yaw/pitch.</summary>
        public static V3 Direction(ShoulderMount m, float yaw, float pitch)
        {
            // The tesla elevates by mixing forward and up directly instead of rotating about
            // lateral, so its barrel stays in the forward-up plane.
            V3 hull = m.Kind == MountKind.Tesla
                ? m.Forward * (float)Math.Cos(pitch * Math.PI / 180.0)
                  + m.Up * (float)Math.Sin(pitch * Math.PI / 180.0)
                : Rotate(m.Forward, m.Lateral, -pitch);
            return Rotate(hull, m.Up, yaw);
        }

        /// <summary>
        /// Muzzle position: the muzzle rotated about the pitch pivot, then the whole piece rotated
        /// about the yaw pivot. For the tesla the angle is its lean, applied with the opposite sign.
        /// </summary>
        public static V3 Muzzle(ShoulderMount m, float yaw, float pitchOrLean)
        {
            V3 rel = m.MuzzleAt - m.PitchAt;
            // Tesla lean tips the muzzle the opposite way from a pitch, hence the sign flip here.
            V3 r = Rotate(rel, m.Lateral, m.Kind == MountKind.Tesla ? pitchOrLean : -pitchOrLean);
            V3 d = r + m.PitchAt - m.YawAt;             // lever relative to the yaw pivot
            V3 yawed = Rotate(d, m.Up, yaw);
            return yawed + m.YawAt;
        }

        /// <summary>Reach envelope at a yaw: min/max pitch, degrees (min > max = no reach).</summary>
        public static void Reach(ShoulderMount m, float yaw, out float min, out float max)
        {
            int n = m.MinPitch.Length;
            float step = 360f / n;
            // Double modulo maps any yaw into [0, 360), negative values included: -15 becomes 345.
            float a = ((yaw % 360f) + 360f) % 360f;
            // The trailing % n guards against a float rounding of a to exactly 360.
            int i = (int)Math.Floor(a / step) % n;
            int j = (i + 1) % n;                        // between nodes: the window both nodes allow
            // Between two nodes the window is their intersection. At yaw 20 on MissileL (segments
            // 1 and 2) min is max(-25, -10) = -10 and max is 35.
            min = Math.Max(m.MinPitch[i], m.MinPitch[j]);
            max = Math.Min(m.MaxPitch[i], m.MaxPitch[j]);
            // Within 0.001 degrees of a node, only that node's own limits apply.
            if (Math.Abs(a - i * step) < 1e-3f) { min = m.MinPitch[i]; max = m.MaxPitch[i]; }   // exactly on the node
        }

        public static bool CanReach(ShoulderMount m, float yaw, float pitch)
        {
            Reach(m, yaw, out float lo, out float hi);
            // Rejects the 999 sentinel explicitly, on top of the inverted window already failing
            // the range test.
            return lo < NoReach && pitch >= lo && pitch <= hi;
        }

        /// <summary>Lean ceiling at a yaw (tesla), degrees; 0 for mounts without one.</summary>
        public static float MaxLean(ShoulderMount m, float yaw)
        {
            if (m.MaxLean == null) return 0f;
            int n = m.MaxLean.Length;
            int i = (int)Math.Floor(((yaw % 360f) + 360f) % 360f / (360f / n)) % n;
            int j = (i + 1) % n;
            // Takes the lower ceiling of the two neighbouring segments, applied across the whole
            // span between nodes.
            return Math.Min(m.MaxLean[i], m.MaxLean[j]);
        }

        /// <summary>
        /// The tesla's lean for an elevation: 0.4 degrees per degree below vertical, clamped to
        /// [0, maxLean].
        /// </summary>
        public static float TeslaLean(float elevation, float maxLean)
        {
            // Elevation 60 gives (90−60)·0.4 = 12 degrees of lean; elevation 0 gives 36, capped at
            // 30 by the recorded ceilings.
            return Math.Max(0f, Math.Min(maxLean, (90f - elevation) * 0.4f));
        }

        /// <summary>
        /// Steps current toward target by at most maxStep, angle-wrapped when <paramref name="wrap"/> is set.
        /// </summary>
        public static float StepAngle(float current, float target, float maxStep, bool wrap)
        {
            float d = wrap ? WrapDegrees(target - current) : target - current;
            // Lands exactly on the target once it is within one step, so the value never
            // overshoots or oscillates around it.
            if (Math.Abs(d) <= maxStep) return wrap ? WrapDegrees(target) : target;
            // With wrap set, d is the short way round, so a move from 170 to -170 goes through
            // 180.
            float next = current + Math.Sign(d) * maxStep;
            return wrap ? WrapDegrees(next) : next;
        }

        /// <summary>
        /// The wanted pitch clamped to the reach envelope at a yaw; where the segment has no
        /// reach, at least 45 degrees.
        /// </summary>
        public static float SafePitch(ShoulderMount m, float currentYaw, float wantedPitch)
        {
            Reach(m, currentYaw, out float lo, out float hi);
            // With no reach in the segment, the barrel is held at 45 degrees or higher while it
            // yaws across.
            if (lo >= NoReach) return Math.Max(wantedPitch, 45f);
            // Max(lo, hi) keeps the upper bound from falling below lo when the window is inverted.
            return Math.Min(Math.Max(wantedPitch, lo), Math.Max(lo, hi));
        }

        /// <summary>
        /// Launch-cone test: a direction at or above <paramref name="overheadElevation"/> passes
        /// outright; otherwise its horizontal part must lie within <paramref name="halfAngle"/> of
        /// the facing's horizontal part.
        /// </summary>
        public static bool InMissileCone(V3 dir, V3 facing, V3 up, float halfAngle,
                                         float overheadElevation = 60f)
        {
            V3 d = dir.Normalized;
            float sinUp = V3.Dot(d, up);
            // sinUp is clamped into [-1, 1] because rounding can push it just outside the Asin
            // domain.
            float elevation = (float)(Math.Asin(Math.Max(-1f, Math.Min(1f, sinUp))) * 180.0 / Math.PI);
            if (elevation >= overheadElevation) return true;
            V3 flatD = d - up * sinUp;
            V3 flatF = facing - up * V3.Dot(facing, up);
            // When either horizontal part is degenerate, the cone cannot be judged, so only an
            // upward direction passes.
            if (flatD.Length < 1e-4f || flatF.Length < 1e-4f) return elevation > 0f;
            // The dot product is compared with cos(halfAngle), which avoids an Acos call.
            return V3.Dot(flatD.Normalized, flatF.Normalized) >= (float)Math.Cos(halfAngle * Math.PI / 180.0);
        }
    }
}
