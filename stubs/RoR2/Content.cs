// Stand-in for the game's content loading, defs and catalogs (the game can't be had here): content packs, providers, lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        internal float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = fraction;
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        internal float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = fraction;
    }

    public class FinalizeAsyncArgs
    {
        internal float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = fraction;
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();

        public void Add(T[] newAssets)
        {
            if (newAssets != null) assets.AddRange(newAssets);
        }

        internal T[] ToArray() => assets.ToArray();

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Everything one provider adds to the game.
    public class ContentPack
    {
        /// <summary>
        /// Only these eleven kinds of asset are carried here, while the game's ContentPack also has
        /// collections such as itemDefs and equipmentDefs, so content of those kinds has nowhere to
        /// go in this stub.
        /// </summary>
        public string identifier = "";
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.networkSoundEventDefs.Add(src.networkSoundEventDefs.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>
        /// Loads the game's content and every provider's: asks the subscribers for their providers, runs each one's three
        /// steps to the end, fills the catalogs from the game's pack and theirs, then raises RoR2Application.onLoad.
        /// </summary>
        internal static void LoadContent(ContentPack gamePack)
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack> { gamePack };
            foreach (var provider in providers)
            {
                RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                RunToEnd(provider.GenerateContentPackAsync(args));
                RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(args.output);
            }
            Catalogs.Fill(packs);
            RoR2Application.RaiseOnLoad();
        }

        // Enumerates the step and every IEnumerator it yields, depth first, until all are done.
        private static void RunToEnd(IEnumerator step)
        {
            var stack = new Stack<IEnumerator>();
            if (step != null) stack.Push(step);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }

    // Fills each catalog from the loaded packs, in pack order, and gives every def its index.
    internal static class Catalogs
    {
        internal static void Fill(List<ContentPack> packs)
        {
            var bodies = new List<GameObject>();
            var masters = new List<GameObject>();
            var projectiles = new List<GameObject>();
            var survivors = new List<SurvivorDef>();
            var skills = new List<SkillDef>();
            var families = new List<SkillFamily>();
            var states = new List<Type>();
            var buffs = new List<BuffDef>();
            var effects = new List<EffectDef>();
            var sounds = new List<NetworkSoundEventDef>();
            // unlockableDefs are never gathered into a catalog in this stub, while the game
            // registers them in UnlockableCatalog.
            foreach (var pack in packs)
            {
                bodies.AddRange(pack.bodyPrefabs);
                masters.AddRange(pack.masterPrefabs);
                projectiles.AddRange(pack.projectilePrefabs);
                survivors.AddRange(pack.survivorDefs);
                skills.AddRange(pack.skillDefs);
                families.AddRange(pack.skillFamilies);
                states.AddRange(pack.entityStateTypes);
                buffs.AddRange(pack.buffDefs);
                effects.AddRange(pack.effectDefs);
                sounds.AddRange(pack.networkSoundEventDefs);
            }
            BodyCatalog.SetBodyPrefabs(bodies.ToArray());
            MasterCatalog.SetMasterPrefabs(masters.ToArray());
            ProjectileCatalog.SetProjectilePrefabs(projectiles.ToArray());
            SurvivorCatalog.SetSurvivorDefs(survivors.ToArray());
            EffectCatalog.SetEffectDefs(effects.ToArray());
            EntityStateCatalog.SetStateTypes(states.ToArray());
            // Skill defs, skill families, buffs and network sound events only get their index
            // written here; the game also keeps each kind in its own catalog (SkillCatalog,
            // BuffCatalog, NetworkSoundEventCatalog) for lookup by index, which this stub does not
            // have.
            for (int i = 0; i < skills.Count; i++) if (skills[i]) skills[i].skillIndex = i;
            for (int i = 0; i < families.Count; i++) if (families[i]) families[i].catalogIndex = i;
            for (int i = 0; i < buffs.Count; i++) if (buffs[i]) buffs[i].buffIndex = (BuffIndex)i;
            for (int i = 0; i < sounds.Count; i++) if (sounds[i]) sounds[i].index = (NetworkSoundEventIndex)i;
        }
    }
}

namespace RoR2
{
    public enum SurvivorIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum NetworkSoundEventIndex { Invalid = -1 }

    /// <summary>
    /// Empty in this stub; the game's UnlockableDef carries its own data, such as a name token.
    /// </summary>
    public class UnlockableDef : ScriptableObject
    {
    }

    /// <summary>
    /// Empty in this stub; the game's ItemDef carries the item's tier, tokens, icon and tags.
    /// </summary>
    public class ItemDef : ScriptableObject
    {
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public Sprite iconSprite;

        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public class EffectDef
    {
        public GameObject prefab;

        public EffectDef(GameObject prefab) { this.prefab = prefab; }

        public EffectIndex index { get; internal set; } = EffectIndex.Invalid;
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index { get; internal set; } = NetworkSoundEventIndex.Invalid;
    }

    // A playable character: its body, character-select display and texts.
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor = Color.white;
        public string displayNameToken = "";
        public string descriptionToken = "";
        public string outroFlavorToken = "";
        public string mainEndingEscapeFailureFlavorToken = "";
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;

        public string cachedName
        {
            get => name;
            set => name = value;
        }

        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    // Vanilla defs the plugin borrows; StandIn.AssetWorld fills them.
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Slow50;
            public static BuffDef Entangle;
        }

        public static class Items
        {
            public static ItemDef HealthDecay;
        }
    }

    public class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;

        /// <summary>
        /// Always returns this fixed string, while the game returns the id of its own build.
        /// </summary>
        public static string GetBuildId() => "stand-in";

        internal static void RaiseOnLoad() => onLoad?.Invoke();
    }

    // Legacy path-keyed assets, from the stand-in's asset world (StandIn.AssetWorld registers them).
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => StandIn.Assets.Load(path, typeof(T)) as T;
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        internal static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                var body = prefabs[i] ? prefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodyPrefabs.Length; i++)
                if (bodyPrefabs[i] && bodyPrefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
            => bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }

        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponents<GenericSkill>() : null;
        }
    }

    public static class MasterCatalog
    {
        private static GameObject[] masterPrefabs = Array.Empty<GameObject>();

        internal static void SetMasterPrefabs(GameObject[] prefabs) => masterPrefabs = prefabs;

        internal static GameObject[] allMasters => masterPrefabs;

        public static GameObject FindMasterPrefab(string name)
        {
            foreach (var prefab in masterPrefabs)
                if (prefab && prefab.name == name) return prefab;
            return null;
        }
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();

        internal static SurvivorDef[] allSurvivorDefs => survivorDefs;

        internal static void SetSurvivorDefs(SurvivorDef[] defs)
        {
            survivorDefs = defs;
            for (int i = 0; i < defs.Length; i++)
                if (defs[i]) defs[i].survivorIndex = (SurvivorIndex)i;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return null;
            foreach (var def in survivorDefs)
                if (def && def.bodyPrefab == bodyPrefab) return def;
            return null;
        }
    }

    public static class SkinCatalog
    {
        // The number of skins on the body prefab's model.
        public static int GetBodySkinCount(BodyIndex bodyIndex)
        {
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            var skins = prefab ? prefab.GetComponentInChildren<ModelSkinController>(true) : null;
            return skins && skins.skins != null ? skins.skins.Length : 0;
        }
    }

    public static class EffectCatalog
    {
        private static EffectDef[] effectDefs = Array.Empty<EffectDef>();

        internal static void SetEffectDefs(EffectDef[] defs)
        {
            effectDefs = defs;
            for (int i = 0; i < defs.Length; i++)
                if (defs[i] != null) defs[i].index = (EffectIndex)i;
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab) return EffectIndex.Invalid;
            foreach (var def in effectDefs)
                if (def != null && def.prefab == effectPrefab) return def.index;
            return EffectIndex.Invalid;
        }
    }

    // The projectile prefabs of the loaded packs (the stand-in's host and tests look them up).
    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = Array.Empty<GameObject>();

        internal static void SetProjectilePrefabs(GameObject[] prefabs) => projectilePrefabs = prefabs;

        /// <summary>The prefab's index, or -1.</summary>
        public static int GetProjectileIndex(GameObject projectilePrefab)
            => projectilePrefab ? Array.IndexOf(projectilePrefabs, projectilePrefab) : -1;
    }

    // The entity state types of the loaded packs (the stand-in's host and tests look them up).
    public static class EntityStateCatalog
    {
        private static Type[] stateTypes = Array.Empty<Type>();

        internal static void SetStateTypes(Type[] types) => stateTypes = types;

        /// <summary>The type's index, or -1.</summary>
        public static int GetStateIndex(Type stateType) => stateType != null ? Array.IndexOf(stateTypes, stateType) : -1;
    }
}
