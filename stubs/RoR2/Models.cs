// Stand-in for the game's model components (the game can't be had here): model locator, character model, skins, child locator.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    // Points a body at its model object.
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    // The renderers and lights of a body's model, with their default looks.
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
    }

    public class SkinDefParams : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public string nameToken = "";
        public string unlockableName = "";
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
    }

    // The skins a model can wear.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        [NonSerialized] public int currentSkinIndex = -1;

        public event Action<int> onSkinApplied;

        // Stand-in: records the choice and raises onSkinApplied; the skin's looks come later.
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length) return;
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    // The character-select preview of a survivor.
    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public struct SkillChangeResponse
        {
        }

        public struct SkinChangeResponse
        {
        }

        public GameObject bodyPrefab;
        public SkillChangeResponse[] skillChangeResponses = Array.Empty<SkillChangeResponse>();
        public SkinChangeResponse[] skinChangeResponses = Array.Empty<SkinChangeResponse>();
    }

    // The local player's gameplay camera: the rig and its scene camera.
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        // Stand-in: each stage gets the local player's rig as it starts (AssetWorld hooks this at boot); it goes with the
        // run's scene. Its view is never drawn (renders are blank), so it doesn't follow the body.
        internal static void PlaceInStage(Stage stage)
        {
            var go = new GameObject("Main Camera");
            var rig = go.AddComponent<CameraRigController>();
            rig.sceneCam = go.AddComponent<Camera>();
        }
    }
}

// Named children of a model (muzzles, jets, ...); the game has it in the global namespace.
public class ChildLocator : MonoBehaviour
{
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

    public int FindChildIndex(string childName)
    {
        for (int i = 0; i < transformPairs.Length; i++)
            if (transformPairs[i].name == childName) return i;
        return -1;
    }

    public Transform FindChild(string childName)
    {
        int i = FindChildIndex(childName);
        return i >= 0 ? transformPairs[i].transform : null;
    }
}
