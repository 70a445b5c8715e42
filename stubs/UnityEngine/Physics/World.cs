// Stand-in for the engine's physics scene (PhysX can't be had here): the ground plane, the live colliders, and the rigidbodies moved each fixed step.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class PhysicsWorld
    {
        /// <summary>Layer of the ground (the game's world layer); masks are bit masks, 1 &lt;&lt; layer.</summary>
        public const int groundLayer = 11;

        private static BoxCollider groundCollider;
        private static bool bodiesHooked;

        /// <summary>
        /// The ground: a box whose top face is the plane y = 0, on <see cref="groundLayer"/>, on a hidden object kept out
        /// of the scene. Made again on first use after Loop.Reset destroyed it.
        /// </summary>
        public static BoxCollider ground
        {
            get
            {
                if (!groundCollider)
                {
                    var go = new GameObject("StandIn Ground") { layer = groundLayer, hideFlags = HideFlags.HideAndDontSave };
                    go.isPrefab = true;
                    groundCollider = go.AddComponent<BoxCollider>();
                    groundCollider.center = new Vector3(0f, -50f, 0f);
                    groundCollider.size = new Vector3(200000f, 100f, 200000f);
                }
                return groundCollider;
            }
        }

        /// <summary>Colliders that queries see: the ground if enabled, then each enabled collider of a live object.</summary>
        public static IEnumerable<Collider> Colliders()
        {
            var g = ground;
            if (g.enabled) yield return g;
            foreach (var go in Loop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (c is Collider col && !col.destroyed && col.enabled && col.HasShape) yield return col;
            }
        }

        internal static bool Passes(Collider c, int layerMask, QueryTriggerInteraction qti)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // UseGlobal hits triggers, as with the engine's default of queries hitting triggers.
            return !(c.isTrigger && qti == QueryTriggerInteraction.Ignore);
        }

        internal static void HookBodies()
        {
            if (bodiesHooked) return;
            bodiesHooked = true;
            Loop.onFixedStep += StepBodies;
        }

        /// <summary>
        /// Moves each non-kinematic rigidbody of a live object by one fixed step: pending forces, gravity, drag, velocity into
        /// position, spin into rotation. No collisions, except that its colliders don't sink below the ground plane.
        /// </summary>
        public static void StepBodies()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            foreach (var go in Loop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (c is Rigidbody rb && !rb.destroyed && !rb.isKinematic) Step(rb, dt);
            }
        }

        private static void Step(Rigidbody rb, float dt)
        {
            Vector3 v = rb.velocity + rb.pendingAcceleration * dt;
            rb.pendingAcceleration = Vector3.zero;
            if (rb.useGravity) v += Physics.gravity * dt;
            v *= Mathf.Clamp01(1f - rb.drag * dt);
            Transform t = rb.transform;
            t.position += v * dt;
            Vector3 w = rb.angularVelocity;
            if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;

            // The lowest point of the body's own colliders (or its pivot) stays on or above y = 0.
            float lowest = t.position.y;
            foreach (var col in rb.GetComponentsInChildren<Collider>())
                if (col.enabled && !col.isTrigger && col.HasShape && col.attachedRigidbody == rb) lowest = Mathf.Min(lowest, col.bounds.min.y);
            if (lowest < 0f && ground.enabled)
            {
                t.position += new Vector3(0f, -lowest, 0f);
                if (v.y < 0f) v.y = 0f;
            }
            rb.velocity = v;
        }
    }
}
