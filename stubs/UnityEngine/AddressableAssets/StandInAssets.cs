// The stand-in's own registry of the game's assets by key (no part of the engine): Addressables and the game's resource loaders read it.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Assets
    {
        private static readonly Dictionary<string, Func<object>> factories = new Dictionary<string, Func<object>>();
        private static readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        /// <summary>
        /// Registers the asset behind a key (replacing any earlier one). The factory runs at the first load and its result
        /// is kept; a GameObject asset should be built as a prefab (StandIn.Cloner.MakePrefab) so no message runs on it.
        /// </summary>
        public static void Register(string key, Func<object> factory)
        {
            factories[key] = factory;
            loaded.Remove(key);
        }

        /// <summary>
        /// The asset of that key and type, or null with an error logged as the engine does for an unknown key.
        /// An asset destroyed meanwhile (StandIn.Loop.Reset) is built again.
        /// </summary>
        public static object Load(string key, Type type)
        {
            if (key == null || !factories.TryGetValue(key, out var factory))
            {
                Debug.LogError("InvalidKeyException: no asset for Key=" + (key ?? "null") + ", Type=" + type.FullName);
                return null;
            }
            if (!loaded.TryGetValue(key, out var asset) || (asset is Object o && !o))
            {
                try { asset = factory(); }
                catch (Exception e) { Debug.LogException(e); return null; }
                loaded[key] = asset;
            }
            if (asset != null && !type.IsInstanceOfType(asset))
            {
                Debug.LogError("InvalidKeyException: the asset of Key=" + key + " is a " + asset.GetType().FullName + ", not a " + type.FullName);
                return null;
            }
            return asset;
        }
    }
}
