// Stand-in for the game's effects and sound (the game can't be had here): pure effects, so they are kept as data or recorded (StandIn.Played); an effect that carries a script of the plugin's is also played, so the script runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RoR2
{
    // Where and how one effect plays.
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public float genericFloat;
    }

    // On an effect prefab: the EffectData it was spawned with.
    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;

        [field: NonSerialized] public EffectData effectData { get; internal set; }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low = 0, Always = 1 }

        public bool DoNotPool;
        public VFXPriority vfxPriority;
    }

    // On a pooled effect instance: the pool it goes back to.
    public class EffectManagerHelper : MonoBehaviour
    {
        [field: NonSerialized] public Grumpy.GenericPool<EffectManagerHelper> OwningPool { get; internal set; }
    }

    // Effects and sounds are pure effects: each one spawned or played is recorded in StandIn.Played; only the plugin's effect
    // scripts are run.
    public static class EffectManager
    {
        // The stand-in keeps no effect pools: every effect is a fresh instance.
        public static bool UsePools => false;

        public static bool ShouldUsePooledEffect(GameObject effectPrefab) => false;

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject effectPrefab, Transform parentTransform, bool inResetLocal) => null;

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            Record(Name(effectPrefab), effectData != null ? effectData.origin : Vector3.zero, effectData != null ? effectData.scale : 1f);
            PlayScripts(effectPrefab, effectData);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            Record(Name(effectPrefab), position);
            PlayScripts(effectPrefab, new EffectData { origin = position, rotation = rotation });
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
            => StandIn.Played.Add("effect " + Name(effectPrefab) + " on " + (obj ? obj.name : "nothing") + " at " + muzzleName);

        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit)
            => StandIn.Played.Add("sound #" + (int)soundEventIndex + " at " + StandIn.Played.V(position));

        internal static void Record(string effect, Vector3 position, float scale = 1f)
            => StandIn.Played.Add("effect " + effect + " at " + StandIn.Played.V(position) + (scale != 1f ? " scale " + StandIn.Played.F(scale) : ""));

        private static string Name(GameObject prefab) => prefab ? prefab.name : "nothing";

        // An effect prefab that carries a script of the plugin's is also played: an instance at the data's origin and
        // rotation (scaled by it where applyScale), its EffectComponent holding a copy of the data, so that the script runs;
        // the instance is gone after 20 s if the script has not ended it before (the game's effects end on their own timers).
        private static void PlayScripts(GameObject effectPrefab, EffectData effectData)
        {
            if (!effectPrefab || effectData == null || !HasPluginScript(effectPrefab)) return;
            var data = new EffectData
            {
                origin = effectData.origin,
                start = effectData.start,
                rotation = effectData.rotation,
                scale = effectData.scale,
                genericFloat = effectData.genericFloat,
            };
            var instance = UnityEngine.Object.Instantiate(effectPrefab, data.origin, data.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = data;
                if (component.applyScale) instance.transform.localScale = Vector3.one * data.scale;
            }
            UnityEngine.Object.Destroy(instance, 20f);
        }

        private static bool HasPluginScript(GameObject prefab)
        {
            foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().Assembly != typeof(EffectManager).Assembly) return true;
            return false;
        }
    }

    public static class Util
    {
        // Sound: recorded in StandIn.Played; 0 is no playing sound.
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (!string.IsNullOrEmpty(soundString)) StandIn.Played.Add("sound " + soundString + " on " + (gameObject ? gameObject.name : "nothing"));
            return 0u;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        // Screen shake: does nothing.
        public static void CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale) { }
    }

    public class ScaleParticleSystemDuration : MonoBehaviour
    {
        public float newDuration = 1f;
    }
}

// A curved line drawn between two points (lightning bolts); the game has it in the global namespace.
public class BezierCurveLine : MonoBehaviour
{
    public Vector3 p1;
    public Vector3 v0;
    public Vector3 v1;

    // Drawing: does nothing.
    public void UpdateBezier(float deltaTime) { }
}

namespace StandIn
{
    /// <summary>The pure effects of the game, as they would have been seen or heard: the latest lines, oldest first, with the game time.</summary>
    public static class Played
    {
        private const int keep = 500;
        private static readonly List<string> lines = new List<string>();

        public static IReadOnlyList<string> Lines => lines;

        public static void Clear() => lines.Clear();

        internal static void Add(string line)
        {
            if (lines.Count >= keep) lines.RemoveAt(0);
            lines.Add("t=" + F(Time.time) + " " + line);
        }

        internal static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        internal static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }
}
