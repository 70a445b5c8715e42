// Stand-in for UnityEngine's renderers and MeshFilter (the engine can't be had here): they hold their mesh, materials and flags; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materialSlots = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>The first material slot; setting it on an empty renderer makes that slot.</summary>
        public Material sharedMaterial
        {
            get => materialSlots.Length > 0 ? materialSlots[0] : null;
            set
            {
                if (materialSlots.Length == 0) materialSlots = new Material[1];
                materialSlots[0] = value;
            }
        }

        // A copy in and out, as the engine hands them.
        public Material[] sharedMaterials
        {
            get => (Material[])materialSlots.Clone();
            set => materialSlots = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public enum SkinQuality { Auto, Bone2 = 2 }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class ParticleSystemRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
