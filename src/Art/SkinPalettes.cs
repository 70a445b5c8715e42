using System;
using System.Globalization;
using UnityEngine;

namespace SalvagerMod.Art
{
    /// <summary>One material's replacement values. Anything left unset keeps the pack's value.</summary>
    [Serializable]
    public sealed class SkinMaterialOverride
    {
        /// <summary>Pack material key, e.g. "orange".</summary>
        public string key;
        /// <summary>Hex colour, "#RRGGBB", or empty to keep the pack's value.</summary>
        public string color;
        /// <summary>
        /// Hex emission colour in the same form as color; empty or unparsable keeps the pack's
        /// emission.
        /// </summary>
        public string emission;
        /// <summary>-1 keeps the pack's value.</summary>
        public float emPower = -1f;
        /// <summary>-1 keeps the pack's value.</summary>
        public float smoothness = -1f;
        /// <summary>-1 keeps the pack's value.</summary>
        public float specular = -1f;
    }

    /// <summary>
    /// One selectable skin: an identity for menus plus per-material overrides keyed by pack
    /// material key.
    /// </summary>
    [Serializable]
    public sealed class SkinPalette
    {
        public string id;
        public string name;
        public string blurb;
        /// <summary>True keeps the pack's weathering vertex-colour pass (rust, dirt, frost).
        /// False renders a skin as clean paint: only its overrides and authored detail.</summary>
        public bool weathering = true;
        /// <summary>
        /// Keys are matched exactly and case-sensitively; with duplicate keys only the first entry
        /// is used.
        /// </summary>
        public SkinMaterialOverride[] materials = Array.Empty<SkinMaterialOverride>();

        public SkinMaterialOverride Find(string key)
        {
            if (materials == null)
            {
                return null;
            }
            foreach (var m in materials)
            {
                if (m != null && m.key == key)
                {
                    return m;
                }
            }
            return null;
        }
    }

    [Serializable]
    public sealed class SkinPaletteSet
    {
        public SkinPalette[] skins = Array.Empty<SkinPalette>();
    }

    /// <summary>What the skin set does to one pack material.</summary>
    public struct ResolvedMaterial
    {
        public float[] Color;
        public float[] Emission;
        public float EmPower;
        public float Smoothness;
        public float SpecularStrength;
        public float SpecularExponent;
        public bool VertexColors;
    }

    /// <summary>Turns palette entries into material values.</summary>
    public static class SkinPalettes
    {
        /// <summary>
        /// Accepts "#RRGGBB" or "RRGGBB" only; for example "#FF8000" gives {1, 0.502, 0}. Any other
        /// length or non-hex text returns false with rgb null.
        /// </summary>
        public static bool TryParseHex(string hex, out float[] rgb)
        {
            rgb = null;
            if (string.IsNullOrEmpty(hex))
            {
                return false;
            }
            string h = hex.StartsWith("#") ? hex.Substring(1) : hex;
            if (h.Length != 6)
            {
                return false;
            }
            // Hex digits only (no sign, no surrounding whitespace), so six of them always fit in an int
            // without overflow.
            if (!int.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int v))
            {
                return false;
            }
            rgb = new float[]
            {
                ((v >> 16) & 0xff) / 255f,
                ((v >> 8) & 0xff) / 255f,
                (v & 0xff) / 255f,
            };
            return true;
        }

        /// <summary>
        /// The pack arrays are copied so that edits to the result never reach the pack material.
        /// Weathering is dropped only when a palette turns it off, and a null palette keeps the
        /// pack's flag.
        /// </summary>
        public static ResolvedMaterial Resolve(PackMaterial pm, SkinPalette palette)
        {
            var r = new ResolvedMaterial
            {
                Color = new float[] { pm.Color[0], pm.Color[1], pm.Color[2] },
                Emission = new float[] { pm.Emission[0], pm.Emission[1], pm.Emission[2] },
                EmPower = pm.EmPower,
                Smoothness = pm.Smoothness,
                SpecularStrength = pm.SpecularStrength,
                SpecularExponent = pm.SpecularExponent,
                VertexColors = pm.VertexColors && (palette == null || palette.weathering),
            };
            var o = palette?.Find(pm.Key);
            if (o == null)
            {
                return r;
            }
            if (TryParseHex(o.color, out float[] c))
            {
                r.Color = c;
            }
            if (TryParseHex(o.emission, out float[] e))
            {
                r.Emission = e;
            }
            // Only the value -1 or below keeps the pack's value, so 0 is a real override, for
            // example emission turned fully off.
            if (o.emPower > -1f)
            {
                r.EmPower = o.emPower;
            }
            if (o.smoothness > -1f)
            {
                r.Smoothness = o.smoothness;
            }
            if (o.specular > -1f)
            {
                // The palette can set specular strength only; the exponent always comes from the
                // pack.
                r.SpecularStrength = o.specular;
            }
            return r;
        }

        /// <summary>The light tracks the recolour: the pack's own light takes the palette's emission
        /// colour of the emissive material closest to that light, so a recoloured glow is not lit by
        /// the old lamp colour. With no palette, or with no emissive material, the pack's light is
        /// unchanged.</summary>
        public static float[] LightColor(float[] lightColor, PackMaterial[] mats, SkinPalette palette)
        {
            var output = new float[] { lightColor[0], lightColor[1], lightColor[2] };
            if (palette == null || mats == null)
            {
                return output;
            }
            PackMaterial emissive = null;
            // Nearest means the smallest squared RGB distance between a material's emission and
            // the light's colour. A tie keeps the earlier material.
            float best = float.MaxValue;
            foreach (var m in mats)
            {
                // Materials with zero emission power are never chosen, even if their emission
                // colour matches the light exactly.
                if (m.EmPower <= 0f)
                {
                    continue;
                }
                float d = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float dd = m.Emission[i] - lightColor[i];
                    d += dd * dd;
                }
                if (d < best)
                {
                    best = d;
                    emissive = m;
                }
            }
            if (emissive == null)
            {
                return output;
            }
            var o = palette.Find(emissive.Key);
            if (o == null || !TryParseHex(o.emission, out float[] tint))
            {
                return output;
            }
            // The parsed tint is returned in place of the copy, so the light loses any channels
            // beyond RGB.
            return tint;
        }
    }
}
