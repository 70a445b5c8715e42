// Stand-in for the game's effects and sound (the game can't be had here): pure effects, so they are kept as data or do nothing.
using System;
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

    public static class EffectManager
    {
        // The stand-in keeps no effect pools: every effect is a fresh instance.
        public static bool UsePools => false;

        public static bool ShouldUsePooledEffect(GameObject effectPrefab) => false;

        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject effectPrefab, Transform parentTransform, bool inResetLocal) => null;

        // Stand-in: computes nothing yet (later issue): the effect instance with its EffectData.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }

        // Stand-in: computes nothing yet (later issue).
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) { }

        // Stand-in: computes nothing yet (later issue).
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) { }

        // Sound: does nothing.
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit) { }
    }

    public static class Util
    {
        // Sound: does nothing; 0 is no playing sound.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;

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
