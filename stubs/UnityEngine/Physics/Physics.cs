// Stand-in for UnityEngine's Physics queries and RaycastHit (PhysX can't be had here): real ray, swept-sphere and overlap maths against StandIn.PhysicsWorld.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest collider the ray enters within maxDistance; colliders the origin is inside of are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        /// <summary>Every collider the moving sphere touches, nearest first; those it overlaps at the start come with distance 0.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        /// <summary>Every collider touching or inside the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in PhysicsWorld.Colliders())
                if (PhysicsWorld.Passes(c, layerMask, queryTriggerInteraction) && (c.WorldShape().ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    found.Add(c);
            return found.ToArray();
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            Vector3 d = direction.normalized;
            radius = Mathf.Max(0f, radius);
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (!PhysicsWorld.Passes(c, layerMask, qti)) continue;
                if (!c.WorldShape().Cast(origin, d, radius, maxDistance, out float t, out Vector3 point, out Vector3 normal, out bool overlap)) continue;
                if (overlap && !keepOverlaps) continue;
                hits.Add(new RaycastHit { m_Collider = c, point = point, normal = normal, distance = t });
            }
            // Sorting by distance makes RaycastAll and SphereCastAll come back nearest first.
            // Unity gives no set order for these arrays.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }
}
