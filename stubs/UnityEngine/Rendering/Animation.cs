// Stand-in for UnityEngine's AnimationCurve, Keyframe, Animator and RuntimeAnimatorController (the engine can't be had here): curves evaluate linearly between keys; nothing is animated.
using System;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] keyframes;

        public AnimationCurve() => keys = new Keyframe[0];

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])keyframes.Clone();
            set
            {
                keyframes = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(keyframes, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => keyframes.Length;

        // Linear between keys (the engine's tangents are not kept); held flat before the first and after the last.
        public float Evaluate(float time)
        {
            if (keyframes.Length == 0) return 0f;
            if (time <= keyframes[0].time) return keyframes[0].value;
            for (int i = 1; i < keyframes.Length; i++)
            {
                Keyframe a = keyframes[i - 1], b = keyframes[i];
                if (time <= b.time)
                    return b.time > a.time ? Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time)) : b.value;
            }
            return keyframes[keyframes.Length - 1].value;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
