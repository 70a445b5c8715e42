/*
 * Animates a fired bolt effect between two points taken from the effect data. Start reads
 * EffectData, picks random start and end velocities, and sets a travel time from the distance and
 * speed. Update then advances the age each frame, and Step moves the transform along an optional
 * curve and refreshes an attached bezier line. The object destroys itself once travel and linger
 * are over, or at once without effect data.
 */
using UnityEngine;

namespace SalvagerMod.Art
{
    // The fired bolt effect: it travels from tail (effect start) to head (effect origin), then lingers
    // briefly and is destroyed.
    [RequireComponent(typeof(RoR2.EffectComponent))]
    public class SalvagerLightningBolt : MonoBehaviour
    {
        /// <summary>
        /// Each axis of the start and end velocity is drawn independently between the paired
        /// vectors.
        /// </summary>
        public Vector3 startVelocity1, startVelocity2;
        public Vector3 endVelocity1, endVelocity2;
        public AnimationCurve movementCurve;
        public float speed = 240f;
        public float minDuration = 0.05f;
        public float linger = 0.12f;

        public BezierCurveLine bezier;

        Vector3 tail, head, startVelocity, endVelocity;
        float duration, age;
        bool running;

        void Start()
        {
            var e = GetComponent<RoR2.EffectComponent>();
            var data = e ? e.effectData : null;
            if (data == null) { Destroy(gameObject); return; }     // no effect data: nothing to draw
            tail = data.start;
            head = data.origin;
            startVelocity = Lerp3(startVelocity1, startVelocity2);
            endVelocity = Lerp3(endVelocity1, endVelocity2);
            // Example: 60 units at speed 240 give 0.25 s; speeds below 1 count as 1, and the
            // result never drops under minDuration.
            duration = Mathf.Max(minDuration, Vector3.Distance(tail, head) / Mathf.Max(1f, speed));
            running = true;
            // Stepping once here places the bolt at its starting point before the first Update.
            Step();
        }

        void Update()
        {
            if (!running) return;
            age += Time.deltaTime;
            Step();
            // Example: duration 0.25 with linger 0.12 removes the bolt after 0.37 s.
            if (age >= duration + linger) Destroy(gameObject);
        }

        void Step()
        {
            // The clamp holds the bolt at the end of its path during the linger.
            float t = duration > 0f ? Mathf.Clamp01(age / duration) : 1f;
            // A missing or empty curve falls back to linear progress.
            float k = movementCurve != null && movementCurve.length > 0 ? movementCurve.Evaluate(t) : t;
            transform.position = Vector3.Lerp(tail + startVelocity * k, head + endVelocity * (1f - k), k);
            if (bezier)
            {
                bezier.p1 = tail;
                bezier.v0 = endVelocity;
                bezier.v1 = startVelocity;
                bezier.UpdateBezier(0f);
            }
        }

        static Vector3 Lerp3(Vector3 a, Vector3 b)
        {
            return new Vector3(Mathf.Lerp(a.x, b.x, Random.value),
                               Mathf.Lerp(a.y, b.y, Random.value),
                               Mathf.Lerp(a.z, b.z, Random.value));
        }
    }
}
