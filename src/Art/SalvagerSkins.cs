/*
 * Lazily loads the skin palette set from an embedded JSON resource the first time Set is read,
 * then caches it. A missing resource, bad JSON or an empty skins list is caught and logged, and a
 * single default palette takes its place. Count, ForIndex and NameOf all read through Set, so
 * whichever is called first triggers the load.
 */
using System;
using System.IO;
using UnityEngine;

namespace SalvagerMod.Art
{
    /// <summary>Loads the palette table from the embedded JSON resource.</summary>
    internal static class SalvagerSkins
    {
        public const string ResourceName = "SalvagerMod.SkinPalettes.json";

        private static SkinPaletteSet set;
        private static bool loaded;

        public static SkinPaletteSet Set
        {
            get
            {
                if (loaded)
                {
                    return set;
                }
                // The flag is raised before the attempt, so a failed load is not retried: later
                // reads get the fallback set built in the catch.
                loaded = true;
                try
                {
                    using (var stream = typeof(SalvagerSkins).Assembly.GetManifestResourceStream(ResourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        set = JsonUtility.FromJson<SkinPaletteSet>(reader.ReadToEnd());
                    }
                    if (set == null || set.skins == null || set.skins.Length == 0)
                    {
                        throw new Exception("no skins in the file");
                    }
                }
                catch (Exception e)
                {
                    Log.Error("[Salvager] skin palettes not loaded (" + e.Message + "); only the default skin is available");
                    set = new SkinPaletteSet { skins = new[] { new SkinPalette { id = "rust", name = "Rust Bucket", blurb = "" } } };
                }
                return set;
            }
        }

        public static int Count => Set.skins.Length;

        /// <summary>The palette for a stored skin index; null means the model's own colours.</summary>
        public static SkinPalette ForIndex(int index)
        {
            // Index 0 and out-of-range indices give null, so slot 0 always means the model's own
            // colours.
            if (index <= 0 || index >= Count)
            {
                return null;
            }
            var p = Set.skins[index];
            // A palette with no overrides that also keeps weathering would change nothing, so it
            // also yields null.
            return p != null && p.materials != null && (p.materials.Length > 0 || !p.weathering) ? p : null;
        }

        /// <summary>
        /// Unlike ForIndex, index 0 has a name here; an out-of-range index such as 7 renders as
        /// "#7".
        /// </summary>
        public static string NameOf(int index) => index >= 0 && index < Count ? Set.skins[index].name : "#" + index;
    }
}
