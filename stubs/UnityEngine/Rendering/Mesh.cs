// Stand-in for UnityEngine's Mesh and UnityEngine.Rendering's IndexFormat and ShadowCastingMode (the engine can't be had here): the mesh keeps its arrays and computes its bounds.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Color32[] cols = new Color32[0];
        private int[] tris = new int[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private BoneWeight[] weights = new BoneWeight[0];

        public IndexFormat indexFormat { get; set; }

        // The arrays are copied in and out, as the engine's are.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Color32[] colors32 { get => (Color32[])cols.Clone(); set => cols = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }

        public int[] triangles
        {
            get => (int[])tris.Clone();
            set => SetTriangles(value, 0);
        }

        /// <summary>Set by RecalculateBounds.</summary>
        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);

        // One submesh. Like the engine, indices past the vertices are refused with an error and nothing is set.
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            foreach (int i in inTriangles)
            {
                if (i < 0 || i >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            tris = (int[])inTriangles.Clone();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        // Tangents only feed the shading of normal maps, which nothing here draws.
        public void RecalculateTangents() { }

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On }
}
