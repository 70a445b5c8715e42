/*
 * Loads the survivor's portrait and icons from PNG files embedded in the assembly as
 * SalvagerMod.Icons.<name>.png, and fetches four vanilla Toolbot effect prefabs by Addressables
 * address. Init fills the static fields; LoadSprite wraps LoadTexture, and SkinIcon wraps
 * LoadSprite with skinIcon as the fallback, so SkinIcon returns null in that case until Init has
 * run. A missing or undecodable asset logs an error and leaves its field null instead of throwing.
 */
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SalvagerMod.Survivors.Salvager
{
    /// <summary>
    /// Salvager-side assets: portrait and icons from the embedded PNG resources, plus
    /// the reused vanilla effect prefabs.
    /// </summary>
    public static class SalvagerAssets
    {
        /// <summary>
        /// The portrait stays a Texture rather than a Sprite; it is null if its resource is
        /// missing.
        /// </summary>
        public static Texture portrait;
        public static Sprite passiveIcon;
        public static Sprite scrapcasterIcon;
        public static Sprite harpoonIcon;
        public static Sprite thrustersIcon;
        public static Sprite overdriveIcon;
        public static Sprite overdriveBuffIcon;
        public static Sprite markBuffIcon;
        public static Sprite skinIcon;
        public static Sprite railSpikeIcon;
        public static Sprite pistonLeapIcon;
        public static Sprite impaledBuffIcon;

        // Vanilla effect prefabs, loaded once at Init.
        public static GameObject scrapcasterTracer, scrapcasterImpact;
        public static GameObject harpoonTracer, harpoonImpact;

        public static void Init()
        {
            portrait = LoadTexture("texSalvagerPortrait");
            passiveIcon = LoadSprite("texPassiveIcon");
            scrapcasterIcon = LoadSprite("texScrapcasterIcon");
            harpoonIcon = LoadSprite("texHarpoonIcon");
            thrustersIcon = LoadSprite("texThrustersIcon");
            overdriveIcon = LoadSprite("texOverdriveIcon");
            overdriveBuffIcon = LoadSprite("texOverdriveBuffIcon");
            markBuffIcon = LoadSprite("texReclamationMarkIcon");
            skinIcon = LoadSprite("texSkinIcon");
            railSpikeIcon = LoadSprite("texRailSpikeIcon");
            pistonLeapIcon = LoadSprite("texPistonLeapIcon");
            impaledBuffIcon = LoadSprite("texImpaledBuffIcon");
            scrapcasterTracer = LoadVanilla("RoR2/Base/Toolbot/TracerToolbotNails.prefab");
            scrapcasterImpact = LoadVanilla("RoR2/Base/Toolbot/ImpactNailgun.prefab");
            harpoonTracer = LoadVanilla("RoR2/Base/Toolbot/TracerToolbotRebar.prefab");
            harpoonImpact = LoadVanilla("RoR2/Base/Toolbot/ImpactSpear.prefab");
        }

        private static GameObject LoadVanilla(string address)
        {
            // WaitForCompletion blocks until the asset is loaded, so Init returns with the prefabs
            // resolved or logged as missing.
            var prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            if (!prefab) Log.Error("[SalvagerAssets] vanilla asset missing: " + address);
            return prefab;
        }

        /// <summary>Per-variant skin icon when one is embedded, else the shared skin icon.</summary>
        internal static Sprite SkinIcon(string id)
        {
            string resource = "texSkin_" + id;
            var assembly = typeof(SalvagerAssets).Assembly;
            // Checking for the resource first means a variant without its own icon falls back
            // silently, without LoadTexture's not-found error.
            if (assembly.GetManifestResourceInfo("SalvagerMod.Icons." + resource + ".png") == null) return skinIcon;
            return LoadSprite(resource) ?? skinIcon;
        }

        internal static Sprite LoadSprite(string name)
        {
            var texture = LoadTexture(name);
            if (!texture) return null;
            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        internal static Texture2D LoadTexture(string name)
        {
            string resource = "SalvagerMod.Icons." + name + ".png";
            using (var stream = typeof(SalvagerAssets).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Log.Error("[SalvagerAssets] embedded resource not found: " + resource);
                    return null;
                }
                var data = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops; a zero
                // return ends the loop and leaves the rest of the buffer zeroed.
                while (read < data.Length)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // PNG's own dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data))
                {
                    Log.Error("[SalvagerAssets] could not decode " + resource);
                    return null;
                }
                texture.name = name;
                // Clamp keeps edge pixels from wrapping onto the opposite side when the icon is
                // sampled.
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
        }
    }
}
