// Stand-in for the game's utility namespaces (the game can't be had here): Grumpy's pool, and placeholders for namespaces only imported.
using System.Collections.Generic;
using UnityEngine;

namespace Grumpy
{
    // A pool of reusable objects; returned objects wait, inactive, to be handed out again.
    public class GenericPool<T> where T : Component
    {
        private readonly List<T> pooled = new List<T>();

        public void ReturnObject(T item)
        {
            if (!item) return;
            item.gameObject.SetActive(false);
            pooled.Add(item);
        }
    }
}

namespace HG
{
    // Placeholder: the plugin only imports this namespace and uses none of its members.
    public static class HGNamespace { }
}

namespace HGCSharpUtils
{
    // Placeholder: the plugin only imports this namespace and uses none of its members.
    public static class HGCSharpUtilsNamespace { }
}

namespace RoR2.Networking
{
    // Placeholder: the plugin only imports this namespace and uses none of its members.
    public static class NetworkingNamespace { }
}
