// Stand-in for UnityEngine's Light (the engine can't be had here): it holds its type, colour, intensity, range and shadows; nothing is lit.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public enum LightType { Point = 2 }

    public enum LightShadows { None }
}
