// Stand-in for the engine's collision geometry (PhysX can't be had here): spheres, oriented boxes and capsules, with ray and swept-sphere casts.
using System;
using UnityEngine;

namespace StandIn
{
    internal enum ShapeKind { Sphere, Box, Capsule }

    /// <summary>A collider's shape in world space.</summary>
    internal struct Shape
    {
        public ShapeKind kind;
        public Vector3 center;      // sphere and box centre
        public Quaternion rotation; // box orientation
        public Vector3 extents;     // box half sizes along its own axes
        public Vector3 a, b;        // capsule segment ends
        public float radius;        // sphere and capsule radius

        public static Shape Sphere(Vector3 c, float r) => new Shape { kind = ShapeKind.Sphere, center = c, radius = r, rotation = Quaternion.identity };

        public static Shape Box(Vector3 c, Quaternion q, Vector3 e) => new Shape { kind = ShapeKind.Box, center = c, rotation = q, extents = e };

        public static Shape Capsule(Vector3 a, Vector3 b, float r) =>
            new Shape { kind = ShapeKind.Capsule, a = a, b = b, center = (a + b) * 0.5f, radius = r, rotation = Quaternion.identity };

        public Bounds bounds
        {
            get
            {
                switch (kind)
                {
                    case ShapeKind.Sphere: return new Bounds(center, Vector3.one * (2f * radius));
                    case ShapeKind.Capsule:
                        var bb = new Bounds(a, Vector3.zero);
                        bb.Encapsulate(b);
                        bb.Expand(2f * radius);
                        return bb;
                    default:
                        Vector3 x = rotation * Vector3.right, y = rotation * Vector3.up, z = rotation * Vector3.forward;
                        var w = new Vector3(
                            Math.Abs(x.x) * extents.x + Math.Abs(y.x) * extents.y + Math.Abs(z.x) * extents.z,
                            Math.Abs(x.y) * extents.x + Math.Abs(y.y) * extents.y + Math.Abs(z.y) * extents.z,
                            Math.Abs(x.z) * extents.x + Math.Abs(y.z) * extents.y + Math.Abs(z.z) * extents.z);
                        return new Bounds(center, w * 2f);
                }
            }
        }

        /// <summary>The point of the shape nearest to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere: return RoundClosest(p, center, radius);
                case ShapeKind.Capsule: return RoundClosest(p, SegmentClosest(p, a, b), radius);
                default:
                    Vector3 l = Quaternion.Inverse(rotation) * (p - center);
                    l = new Vector3(Mathf.Clamp(l.x, -extents.x, extents.x), Mathf.Clamp(l.y, -extents.y, extents.y), Mathf.Clamp(l.z, -extents.z, extents.z));
                    return center + rotation * l;
            }
        }

        /// <summary>
        /// Sweeps a sphere of radius <paramref name="sweep"/> (0 for a ray) from o along the unit direction d.
        /// overlap: the swept sphere already touches the shape at o (distance 0; a ray starting inside never hits).
        /// </summary>
        public bool Cast(Vector3 o, Vector3 d, float sweep, float maxDistance, out float t, out Vector3 point, out Vector3 normal, out bool overlap)
        {
            t = 0f;
            point = normal = Vector3.zero;
            overlap = false;
            if (sweep > 0f)
            {
                Vector3 c0 = ClosestPoint(o);
                if ((c0 - o).sqrMagnitude < sweep * sweep)
                {
                    overlap = true;
                    // For a sphere that overlaps at the start, the point here is the shape's
                    // nearest point to o, while Unity gives the zero vector. The distance 0 and
                    // the normal facing back along the sweep match Unity.
                    point = c0;
                    normal = -d;
                    return true;
                }
            }
            bool hit;
            switch (kind)
            {
                case ShapeKind.Sphere: hit = RaySphere(o, d, center, radius + sweep, out t); break;
                case ShapeKind.Capsule: hit = RayCapsule(o, d, a, b, radius + sweep, out t); break;
                default: hit = RayBox(o, d, sweep, out t); break;
            }
            if (!hit || t > maxDistance) return false;
            Vector3 p = o + d * t;
            point = ClosestPoint(p);
            Vector3 n = p - point;
            normal = n.sqrMagnitude > 1e-10f ? n.normalized : SurfaceNormal(point);
            return true;
        }

        private Vector3 SurfaceNormal(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere: return (p - center).normalized;
                case ShapeKind.Capsule: return (p - SegmentClosest(p, a, b)).normalized;
                default:
                    Vector3 l = Quaternion.Inverse(rotation) * (p - center);
                    int axis = 0;
                    float best = -1f;
                    for (int i = 0; i < 3; i++)
                    {
                        float ratio = extents[i] > 1e-6f ? Math.Abs(l[i]) / extents[i] : float.MaxValue;
                        if (ratio > best) { best = ratio; axis = i; }
                    }
                    var nl = Vector3.zero;
                    nl[axis] = l[axis] < 0f ? -1f : 1f;
                    return rotation * nl;
            }
        }

        // Ray against the box rounded by the sweep radius: the box grown along each axis in turn, and a capsule on each edge.
        private bool RayBox(Vector3 o, Vector3 d, float sweep, out float t)
        {
            var inv = Quaternion.Inverse(rotation);
            Vector3 lo = inv * (o - center), ld = inv * d;
            Vector3 e = extents;
            if (sweep <= 0f) return RaySlab(lo, ld, e, out t);
            t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 grown = e;
                grown[i] += sweep;
                if (RaySlab(lo, ld, grown, out float ti) && ti < t) t = ti;
            }
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 p0 = Vector3.zero;
                        p0[j] = sj * e[j];
                        p0[k] = sk * e[k];
                        Vector3 p1 = p0;
                        p0[i] = -e[i];
                        p1[i] = e[i];
                        if (RayCapsule(lo, ld, p0, p1, sweep, out float ti) && ti < t) t = ti;
                    }
            }
            return !float.IsPositiveInfinity(t);
        }

        // Entry distance of a ray into an axis-aligned box of half sizes e about the origin; false if missed or starting inside.
        private static bool RaySlab(Vector3 o, Vector3 d, Vector3 e, out float t)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            t = tmin;
            return true;
        }

        private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float bq = Vector3.Dot(m, d), cq = Vector3.Dot(m, m) - r * r;
            if (cq > 0f && bq > 0f) return false;
            float disc = bq * bq - cq;
            if (disc < 0f) return false;
            t = -bq - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float r, out float t)
        {
            t = float.PositiveInfinity;
            if (RaySphere(o, d, p0, r, out float ts)) t = ts;
            if (RaySphere(o, d, p1, r, out ts) && ts < t) t = ts;
            Vector3 ba = p1 - p0;
            float len = ba.magnitude;
            if (len > 1e-6f)
            {
                Vector3 axis = ba / len, oa = o - p0;
                Vector3 dp = d - axis * Vector3.Dot(d, axis), mp = oa - axis * Vector3.Dot(oa, axis);
                float aq = Vector3.Dot(dp, dp);
                if (aq > 1e-12f)
                {
                    float bq = Vector3.Dot(mp, dp), cq = Vector3.Dot(mp, mp) - r * r;
                    float disc = bq * bq - aq * cq;
                    if (disc >= 0f)
                    {
                        float tc = (-bq - (float)Math.Sqrt(disc)) / aq;
                        float y = Vector3.Dot(oa + d * tc, axis);
                        if (tc >= 0f && y >= 0f && y <= len && tc < t) t = tc;
                    }
                }
            }
            return !float.IsPositiveInfinity(t);
        }

        private static Vector3 SegmentClosest(Vector3 p, Vector3 p0, Vector3 p1)
        {
            Vector3 ba = p1 - p0;
            float l2 = ba.sqrMagnitude;
            if (l2 < 1e-12f) return p0;
            return p0 + ba * Mathf.Clamp01(Vector3.Dot(p - p0, ba) / l2);
        }

        private static Vector3 RoundClosest(Vector3 p, Vector3 c, float r)
        {
            Vector3 v = p - c;
            float m = v.magnitude;
            return m <= r ? p : c + v * (r / m);
        }
    }
}
