/*
 * Builds Unity meshes for the blockout solids that have no built-in primitive: wedge, chamfered
 * box, frustum, ring and prism. Get turns shape and parameter into a cache key, and on a miss it
 * hands a Builder to the matching shape routine. The routine feeds the Builder convex faces, each
 * with its own normal, and the Builder fan-triangulates them into one flat-shaded mesh.
 * ChamferBox, Frustum and Prism all go through Extrude. The cache is static and shared by every
 * caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SalvagerMod.Art
{
    // Runtime meshes for the blockout's non-primitive solids. Meshes are cached per (shape, param), so every
    // part sharing a shape shares one mesh.
    internal static class RobotMeshes
    {
        /// <summary>
        /// Meshes already in the cache keep the side counts they were built with.
        /// </summary>
        public const int FrustumSides = 12, RingSides = 20;

        static readonly Dictionary<long, Mesh> cache = new Dictionary<long, Mesh>();

        public static Mesh Get(BlockoutShape shape, float param)
        {
            // The shape goes in the upper 32 bits and the parameter, in thousandths, in the lower
            // bits. Example: a Ring with param 0.6 has low bits 600, so 0.6 and 0.6004 share one
            // mesh.
            long key = ((long)(byte)shape << 32) | (uint)Mathf.RoundToInt(param * 1000f);
            // The `&& m` test uses Unity's object truth check, so a destroyed cached mesh is
            // rebuilt and its entry replaced.
            if (cache.TryGetValue(key, out Mesh m) && m) return m;
            var b = new Builder();
            switch (shape)
            {
                // Clamping happens after the key is formed, so two out-of-range params can have
                // different keys yet give the same geometry.
                case BlockoutShape.Wedge:      Wedge(b, Mathf.Clamp(param, 0.05f, 1f)); break;
                case BlockoutShape.ChamferBox: ChamferBox(b, Mathf.Clamp(param, 0f, 0.49f)); break;
                case BlockoutShape.Frustum:    Frustum(b, Mathf.Clamp(param, 0.05f, 3f)); break;
                case BlockoutShape.Ring:       Ring(b, Mathf.Clamp(param, 0.05f, 0.95f)); break;
                // The param is rounded to a side count and held to 3..16, so 6.4 builds a
                // hexagonal prism and 2 a triangular one.
                case BlockoutShape.Prism:      Prism(b, Mathf.Clamp(Mathf.RoundToInt(param), 3, 16)); break;
                // Shapes without a routine here return null and are never cached.
                default: return null;
            }
            m = b.Build($"SalvagerRobot_{shape}_{param:0.###}");
            cache[key] = m;
            return m;
        }

        // Unit solids: each spans -0.5..0.5 on every axis, so scale = the part's X/Y/Z size, like a primitive.

        // Box whose top face reaches only depth t from the back, so the front face slopes.
        static void Wedge(Builder b, float t)
        {
            // a, c, d and e are the bottom corners; f and g are the top back corners; h and i are
            // the top corners pulled forward to z1.
            var a = new Vector3(-0.5f, -0.5f, -0.5f); var c = new Vector3(0.5f, -0.5f, -0.5f);
            var d = new Vector3(0.5f, -0.5f, 0.5f);   var e = new Vector3(-0.5f, -0.5f, 0.5f);
            // t = 1 puts z1 at 0.5, which gives a full box; small t leaves the top as a narrow
            // strip along the back.
            float z1 = -0.5f + t;
            var f = new Vector3(-0.5f, 0.5f, -0.5f);  var g = new Vector3(0.5f, 0.5f, -0.5f);
            var h = new Vector3(0.5f, 0.5f, z1);      var i = new Vector3(-0.5f, 0.5f, z1);
            b.Face(new[] { a, c, d, e }, Vector3.down);
            b.Face(new[] { f, g, h, i }, Vector3.up);
            b.Face(new[] { a, c, g, f }, Vector3.back);
            b.Face(new[] { e, d, h, i }, new Vector3(0f, 1f - t, 1f).normalized);  // sloped front face
            b.Face(new[] { a, e, i, f }, Vector3.left);
            b.Face(new[] { c, d, h, g }, Vector3.right);
        }

        // Octagonal outline in XZ: a unit square with its four corners cut by c. c=0 is an exact square.
        static Vector2[] Octagon(float c) => new[]
        {
            new Vector2(0.5f - c, 0.5f), new Vector2(0.5f, 0.5f - c), new Vector2(0.5f, -0.5f + c), new Vector2(0.5f - c, -0.5f),
            new Vector2(-0.5f + c, -0.5f), new Vector2(-0.5f, -0.5f + c), new Vector2(-0.5f, 0.5f - c), new Vector2(-0.5f + c, 0.5f),
        };

        // Box with its four vertical edges bevelled by c.
        static void ChamferBox(Builder b, float c)
        {
            Extrude(b, Octagon(c), 1f, 1f);
        }

        // Closed loop of n points on a circle of radius r in XZ, first point at angle `offset`.
        static Vector2[] Circle(int n, float r, float offset)
        {
            var v = new Vector2[n];
            for (int k = 0; k < n; k++)
            {
                // Example: n = 12, k = 3 gives an angle of offset + π/2.
                float a = offset + Mathf.PI * 2f * k / n;
                v[k] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
            return v;
        }

        // Frustum: a FrustumSides circle whose top is scaled by t.
        static void Frustum(Builder b, float t)
        {
            // A top scale above 1 flares the top wider than the base; the clamp allows up to 3.
            Extrude(b, Circle(FrustumSides, 0.5f, 0f), 1f, t);
        }

        // Regular n-sided prism, rotated by half a step.
        static void Prism(Builder b, int n)
        {
            const float R = 0.5f;
            // The half-step offset for n = 4 puts corners at 45°, so the square's sides line up
            // with the X and Z axes.
            float offset = Mathf.PI / n;
            Extrude(b, Circle(n, R, offset), 1f, 1f);
        }

        // Extrudes a closed convex outline in XZ from y = -0.5 to 0.5, with both caps. Each side quad gets one
        // flat normal, turned to face outward.
        static void Extrude(Builder b, Vector2[] outline, float bottomScale, float topScale)
        {
            int n = outline.Length;
            var bot = new Vector3[n];
            var top = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                bot[i] = new Vector3(outline[i].x * bottomScale, -0.5f, outline[i].y * bottomScale);
                top[i] = new Vector3(outline[i].x * topScale, 0.5f, outline[i].y * topScale);
            }
            b.Face(bot, Vector3.down);                    // bottom cap
            b.Face(top, Vector3.up);                       // top cap
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var mid = (bot[i] + bot[j] + top[i] + top[j]) * 0.25f;
                // The cross product of a side's vertical and bottom edges is perpendicular to that
                // side, but its sign depends on outline winding. The next line flips it whenever
                // it points toward the centre, which holds because the outlines are convex and
                // centred on the origin.
                var nrm = Vector3.Cross(top[i] - bot[i], bot[j] - bot[i]).normalized;
                if (Vector3.Dot(nrm, new Vector3(mid.x, 0f, mid.z)) < 0f) nrm = -nrm;
                b.Face(new[] { bot[i], bot[j], top[j], top[i] }, nrm);
            }
        }

        // A ring of RingSides segments whose inner radius is t times the outer one.
        static void Ring(Builder b, float t)
        {
            int n = RingSides;
            // Inner and outer points share angles, so each segment's inner and outer edges line up
            // radially.
            Vector2[] outer = Circle(n, 0.5f, 0f), inner = Circle(n, 0.5f * t, 0f);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var o0 = new Vector3(outer[i].x, -0.5f, outer[i].y); var o1 = new Vector3(outer[j].x, -0.5f, outer[j].y);
                var u0 = new Vector3(outer[i].x, 0.5f, outer[i].y);  var u1 = new Vector3(outer[j].x, 0.5f, outer[j].y);
                var i0 = new Vector3(inner[i].x, -0.5f, inner[i].y); var i1 = new Vector3(inner[j].x, -0.5f, inner[j].y);
                var v0 = new Vector3(inner[i].x, 0.5f, inner[i].y);  var v1 = new Vector3(inner[j].x, 0.5f, inner[j].y);
                // Outward normal through the middle of the segment, shared by its outer and inner walls.
                var outw = new Vector3(outer[i].x + outer[j].x, 0f, outer[i].y + outer[j].y).normalized;
                b.Face(new[] { o0, o1, u1, u0 }, outw);
                b.Face(new[] { i0, i1, v1, v0 }, -outw);
                b.Face(new[] { u0, u1, v1, v0 }, Vector3.up);
                b.Face(new[] { o0, o1, i1, i0 }, Vector3.down);
            }
        }

        // Authors one solid. Faces are fan-triangulated, skipping degenerate triangles.
        sealed class Builder
        {
            /// <summary>
            /// Each Face appends its own copies of its corners, so a shared corner gets one normal
            /// per face and edges stay hard.
            /// </summary>
            readonly List<Vector3> verts = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<int> tris = new List<int>();

            // Polygon may be any convex planar face; triangles are wound to face along `normal`.
            public void Face(Vector3[] poly, Vector3 normal)
            {
                int start = verts.Count;
                for (int i = 0; i < poly.Length; i++) { verts.Add(poly[i]); normals.Add(normal); }
                for (int i = 1; i + 1 < poly.Length; i++)
                {
                    var cross = Vector3.Cross(poly[i] - poly[0], poly[i + 1] - poly[0]);
                    // Skips zero-area fan triangles. Example: Octagon(0) repeats each square
                    // corner twice, and the triangles built from those repeats have no area.
                    if (cross.sqrMagnitude < 1e-12f) continue;
                    // The winding is chosen by comparing the geometric normal with the given one,
                    // so callers may list a face's points in either order.
                    if (Vector3.Dot(cross, normal) >= 0f)
                    { tris.Add(start); tris.Add(start + i); tris.Add(start + i + 1); }
                    else
                    { tris.Add(start); tris.Add(start + i + 1); tris.Add(start + i); }
                }
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(verts);
                m.SetNormals(normals);
                m.SetTriangles(tris, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
