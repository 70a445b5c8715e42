// Stand-in for UnityEngine's GameObject.CreatePrimitive (the engine can't be had here): the engine's primitive shapes as small real meshes, with a renderer and a collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject
    {
        private static Material defaultMaterial;
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>Sizes as the engine's: a unit cube, sphere of radius 0.5, capsule and cylinder 2 tall, plane 10 x 10, quad 1 x 1.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || !mesh) primitiveMeshes[type] = mesh = PrimitiveMeshes.Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            // The engine's own choice: a capsule for the cylinder, a mesh collider for the flat ones.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        private const int Segments = 12, Rings = 8;

        public static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        // Two axes across the face, each corner at half a unit.
                        Vector3 u = n.x != 0f ? Vector3.up : Vector3.right, w = Vector3.Cross(n, u);
                        b.Quad(n * 0.5f, (u + w) * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Sphere:
                    b.Revolve(Arc(0f, -90f, 90f, Rings));
                    break;
                case PrimitiveType.Capsule:
                    var capsule = new List<(float, float, float, float)>(Arc(-0.5f, -90f, 0f, Rings / 2));
                    capsule.AddRange(Arc(0.5f, 0f, 90f, Rings / 2));
                    b.Revolve(capsule.ToArray());
                    break;
                case PrimitiveType.Cylinder:
                    b.Revolve((0f, -1f, 0f, -1f), (0.5f, -1f, 0f, -1f));
                    b.Revolve((0.5f, -1f, 1f, 0f), (0.5f, 1f, 1f, 0f));
                    b.Revolve((0.5f, 1f, 0f, 1f), (0f, 1f, 0f, 1f));
                    break;
                case PrimitiveType.Plane:
                    b.Quad(Vector3.zero, new Vector3(5f, 0f, 5f), Vector3.up);
                    break;
                case PrimitiveType.Quad:
                    b.Quad(Vector3.zero, new Vector3(0.5f, 0.5f, 0f), Vector3.back);
                    break;
            }
            var mesh = b.Build();
            mesh.name = type.ToString();
            return mesh;
        }

        // Profile points (radius, height, normal radial, normal up) along a half-circle of radius 0.5 centred at height cy.
        private static (float, float, float, float)[] Arc(float cy, float fromDeg, float toDeg, int steps)
        {
            var points = new (float, float, float, float)[steps + 1];
            for (int k = 0; k <= steps; k++)
            {
                float a = (fromDeg + (toDeg - fromDeg) * k / steps) * Mathf.Deg2Rad;
                float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                points[k] = (0.5f * c, cy + 0.5f * s, c, s);
            }
            return points;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> verts = new List<Vector3>(), normals = new List<Vector3>();
            private readonly List<int> tris = new List<int>();

            private int Add(Vector3 p, Vector3 n) { verts.Add(p); normals.Add(n); return verts.Count - 1; }

            // Wound to face along the vertex normals (clockwise seen from the front, as the engine draws); degenerate ones dropped.
            private void Tri(int a, int b, int c)
            {
                var cross = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                if (cross.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(cross, normals[a] + normals[b] + normals[c]) < 0f) (b, c) = (c, b);
                tris.Add(a); tris.Add(b); tris.Add(c);
            }

            // A square face centred at centre, corner = centre + half, facing n.
            public void Quad(Vector3 centre, Vector3 half, Vector3 n)
            {
                // The half-diagonal and its quarter turn about n give the four corners.
                Vector3 d = half - Vector3.Dot(half, n) * n, e = Vector3.Cross(n, d);
                int i0 = Add(centre + d, n), i1 = Add(centre + e, n), i2 = Add(centre - d, n), i3 = Add(centre - e, n);
                Tri(i0, i1, i2);
                Tri(i0, i2, i3);
            }

            // Turns a profile of (radius, height, normal radial, normal up) about the y axis.
            public void Revolve(params (float r, float y, float nr, float ny)[] profile)
            {
                int start = verts.Count;
                foreach (var p in profile)
                    for (int s = 0; s < Segments; s++)
                    {
                        float a = 2f * Mathf.PI * s / Segments, c = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                        Add(new Vector3(p.r * c, p.y, p.r * sn), new Vector3(p.nr * c, p.ny, p.nr * sn).normalized);
                    }
                for (int i = 0; i + 1 < profile.Length; i++)
                    for (int s = 0; s < Segments; s++)
                    {
                        int t = (s + 1) % Segments;
                        int a = start + i * Segments + s, b = start + i * Segments + t;
                        int c = start + (i + 1) * Segments + t, d = start + (i + 1) * Segments + s;
                        Tri(a, b, c);
                        Tri(a, c, d);
                    }
            }

            public Mesh Build()
            {
                var m = new Mesh();
                m.SetVertices(verts);
                m.SetNormals(normals);
                m.SetTriangles(tris, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
