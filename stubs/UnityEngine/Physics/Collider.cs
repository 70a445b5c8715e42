// Stand-in for UnityEngine's Collider, SphereCollider, BoxCollider, CapsuleCollider and MeshCollider (the engine can't be had here): shapes found by the stand-in's queries.
using System;
using StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => gameObjectRef != null ? gameObjectRef.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>World-space box around the shape.</summary>
        public Bounds bounds => HasShape ? WorldShape().bounds : new Bounds(transform.position, Vector3.zero);

        /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => HasShape ? WorldShape().ClosestPoint(position) : transform.position;

        internal virtual bool HasShape => false;

        internal virtual Shape WorldShape() => Shape.Sphere(transform.position, 0f);

        // Largest absolute axis of the object's scale, which scales a sphere's or capsule's radius.
        internal static float MaxAbs(Vector3 s) => Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool HasShape => true;

        internal override Shape WorldShape() => Shape.Sphere(transform.TransformPoint(center), radius * MaxAbs(transform.lossyScale));
    }

    /// <summary>An oriented box: the object's rotation, size scaled by its scale.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool HasShape => true;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            var e = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            return Shape.Box(transform.TransformPoint(center), transform.rotation, e);
        }
    }

    /// <summary>A capsule along its direction axis (0 = X, 1 = Y, 2 = Z) of the object.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool HasShape => true;

        internal override Shape WorldShape()
        {
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s[(axis + 1) % 3]), Math.Abs(s[(axis + 2) % 3]));
            float half = Math.Max(height * Math.Abs(s[axis]) * 0.5f, r) - r;
            var local = Vector3.zero;
            local[axis] = 1f;
            Vector3 along = transform.rotation * local * half, c = transform.TransformPoint(center);
            return Shape.Capsule(c - along, c + along, r);
        }
    }

    /// <summary>A mesh's collider; queries see it as the box of the mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool HasShape => sharedMesh;

        internal override Shape WorldShape()
        {
            Bounds b = sharedMesh.bounds;
            Vector3 s = transform.lossyScale;
            var e = new Vector3(Math.Abs(b.extents.x * s.x), Math.Abs(b.extents.y * s.y), Math.Abs(b.extents.z * s.z));
            return Shape.Box(transform.TransformPoint(b.center), transform.rotation, e);
        }
    }
}
