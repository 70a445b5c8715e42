/*
 * Builds a fixed set of plain and glowing Unity materials once from the game's HGStandard shader,
 * which is loaded synchronously through Addressables, and hands them out by enum value. Ensure has
 * to succeed before For or Primitive receive a usable material, because until then every static
 * material field is null. Primitive creates collider-free primitive shapes that wear one of these
 * materials.
 */
using UnityEngine;
using R2API;

namespace SalvagerMod.Art
{
    // Placeholder materials built from a vanilla HGStandard shader.
    public static class PlaceholderMaterials
    {
        public static Material Orange, Gunmetal, Steel, Dark, Plate;
        public static Material AmberGlow, CyanGlow, RedGlow, HotOrangeGlow;

        static bool loaded;

        public static bool Ensure()
        {
            // Only the first call does any loading. Later calls report success by whether Orange
            // was created, so a missing shader keeps returning false without retrying.
            if (loaded) return Orange != null;
            loaded = true;
            // WaitForCompletion blocks the calling thread until the asset load finishes.
            var shader = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader")
                .WaitForCompletion();
            if (shader == null)
            {
                Log.Error("[Salvager] HGStandard shader not found; placeholder visuals will not render.");
                return false;
            }

            Orange    = Make(shader, "matSalvagerPH_Orange",  new Color(0.78f, 0.427f, 0.145f), Color.black, 0f);
            Gunmetal  = Make(shader, "matSalvagerPH_Gunmetal", new Color(0.275f, 0.294f, 0.302f), Color.black, 0f);
            Steel     = Make(shader, "matSalvagerPH_Steel",    new Color(0.522f, 0.51f,  0.478f), Color.black, 0f);
            Dark      = Make(shader, "matSalvagerPH_Dark",     new Color(0.149f, 0.161f, 0.169f), Color.black, 0f);
            Plate     = Make(shader, "matSalvagerPH_Plate",    new Color(0.792f, 0.761f, 0.69f),  Color.black, 0f);

            AmberGlow    = Make(shader, "matSalvagerPH_Amber",    new Color(0.918f, 0.702f, 0.302f), new Color(0.918f, 0.702f, 0.302f), 2.5f);
            CyanGlow     = Make(shader, "matSalvagerPH_Cyan",     new Color(0.259f, 0.776f, 0.835f), new Color(0.259f, 0.776f, 0.835f), 3f);
            RedGlow      = Make(shader, "matSalvagerPH_Red",      new Color(0.84f,  0.28f,  0.12f),  new Color(1f, 0.35f, 0.1f),         5f);
            HotOrangeGlow= Make(shader, "matSalvagerPH_HotOrange",new Color(1f,     0.55f,  0.15f),  new Color(1f, 0.5f,  0.1f),         6f);
            return true;
        }

        /// <summary>
        /// Any value not listed, including Orange itself, falls through to Orange. The result is
        /// null if Ensure has not succeeded.
        /// </summary>
        public static Material For(BlockoutMat m) => m switch
        {
            BlockoutMat.Gunmetal => Gunmetal,
            BlockoutMat.Steel => Steel,
            BlockoutMat.Dark => Dark,
            BlockoutMat.AmberGlow => AmberGlow,
            BlockoutMat.CyanGlow => CyanGlow,
            BlockoutMat.RedGlow => RedGlow,
            BlockoutMat.HotOrangeGlow => HotOrangeGlow,
            BlockoutMat.Plate => Plate,
            _ => Orange
        };

        static Material Make(Shader shader, string name, Color color, Color emission, float emPower)
        {
            var m = new Material(shader) { name = name };
            m.SetColor("_Color", color);
            // Emission is set only when the power is positive, so the five plain materials (power
            // 0) keep the shader's default emission settings.
            if (emPower > 0f)
            {
                m.SetColor("_EmColor", emission);
                m.SetFloat("_EmPower", emPower);
            }
            return m;
        }

        // Create a GameObject from a Unity primitive, stripping its collider.
        public static GameObject Primitive(PrimitiveType type, string name, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider right away rather than at the end of the
            // frame.
            if (col != null) Object.DestroyImmediate(col);
            go.name = name;
            var r = go.GetComponent<Renderer>();
            // Assigning sharedMaterial avoids a per-renderer copy, so every primitive given the
            // same material shares one instance.
            if (r != null) r.sharedMaterial = mat;
            return go;
        }
    }
}
