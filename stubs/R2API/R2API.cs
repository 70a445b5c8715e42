// Stand-in for the R2API library (it can't be had here): the network-compatibility attribute, prefab cloning and language tokens.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A deep clone kept as a prefab (out of the scene), networked when registerNetwork.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = StandIn.Cloner.ClonePrefab(g, nameToSet);
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class LanguageAPI
    {
        /// <summary>Adds a token to the game's table, so Language.GetString returns the text.</summary>
        public static void Add(string key, string value)
        {
            Language.strings[key] = value;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [System.AttributeUsage(System.AttributeTargets.Assembly | System.AttributeTargets.Class)]
    public class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
