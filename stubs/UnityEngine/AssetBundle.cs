// Stand-in for UnityEngine's AssetBundle (the engine can't be had here): a type the plugin names; no bundle is ever loaded.
namespace UnityEngine
{
    public class AssetBundle : Object
    {
    }
}
