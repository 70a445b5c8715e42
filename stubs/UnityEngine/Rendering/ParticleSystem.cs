// Stand-in for UnityEngine's ParticleSystem and Gradient (the engine can't be had here): the system holds its start colour and colour over lifetime; no particle is emitted.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only colour settings exist here, while Unity's ParticleSystem also plays, emits and
    /// simulates particles.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeColor = new MinMaxGradient(new Gradient());

        // The modules are handles: writing through them changes the system.
        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;

            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) => this.system = system;

            public bool enabled
            {
                get => system.colorOverLifetimeEnabled;
                set => system.colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.colorOverLifetimeColor;
                set => system.colorOverLifetimeColor = value;
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode gradientMode;
            private Gradient minGradient, maxGradient;
            private Color minColor, maxColor;

            public MinMaxGradient(Color color) : this() { gradientMode = ParticleSystemGradientMode.Color; maxColor = color; }
            public MinMaxGradient(Color min, Color max) : this() { gradientMode = ParticleSystemGradientMode.TwoColors; minColor = min; maxColor = max; }
            public MinMaxGradient(Gradient gradient) : this() { gradientMode = ParticleSystemGradientMode.Gradient; maxGradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { gradientMode = ParticleSystemGradientMode.TwoGradients; minGradient = min; maxGradient = max; }

            public ParticleSystemGradientMode mode { get => gradientMode; set => gradientMode = value; }
            // The single colour and gradient are the "max" ones, as in the engine.
            public Color color => maxColor;
            /// <summary>
            /// This and the other colour and gradient properties of this struct only have getters
            /// here, while Unity lets each of them be set.
            /// </summary>
            public Color colorMin => minColor;
            public Color colorMax => maxColor;
            public Gradient gradient => maxGradient;
            public Gradient gradientMin => minGradient;
            public Gradient gradientMax => maxGradient;
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [Serializable]
    public class Gradient
    {
        // White and opaque from start to end until keys are set, as in the engine.
        private GradientColorKey[] colors = { new GradientColorKey { color = Color.white, time = 0f }, new GradientColorKey { color = Color.white, time = 1f } };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey { alpha = 1f, time = 0f }, new GradientAlphaKey { alpha = 1f, time = 1f } };

        public GradientMode mode { get; set; }

        // Copies, as the engine hands them.
        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

        /// <summary>
        /// Any number of keys is accepted here, while Unity limits a gradient to eight colour keys
        /// and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
    }

    /// <summary>
    /// Only Blend exists here, while Unity's GradientMode also has Fixed.
    /// </summary>
    public enum GradientMode { Blend }
}
