// Stand-in for UnityEngine.AddressableAssets (the engine can't be had here): loads hand out the game's assets from the StandIn.Assets registry.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Loads at once; the handle only holds the result (null, with an error logged, for an unknown key).
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>(StandIn.Assets.Load(key?.ToString(), typeof(TObject)));
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";

        public AssetReference() { }

        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual string AssetGUID => m_AssetGUID;
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;

        internal AsyncOperationHandle(object asset) { result = asset is TObject t ? t : default; }

        public TObject WaitForCompletion() => result;
    }
}
