using RoR2;
using UnityEngine;

namespace SalvagerMod.Modules
{
    internal static class Asset
    {
        /// <summary>
        /// One of the game's crosshairs by name, e.g. "Standard".
        /// </summary>
        internal static GameObject LoadCrosshair(string crosshairName)
        {
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
        }
    }
}
