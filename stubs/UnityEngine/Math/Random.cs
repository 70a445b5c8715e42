// Stand-in for UnityEngine's Random (the engine can't be had here): deterministic from a seed (System.Random).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random(0);
        static readonly object s_Lock = new object();

        static float Next() { lock (s_Lock) return (float)s_Rng.NextDouble(); }

        /// <summary>Uniform in [0, 1).</summary>
        public static float value => Next();

        /// <summary>Uniform in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next();

        /// <summary>Uniform in [min, max); min when they are equal; (max, min] when max is below min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (s_Lock)
            {
                if (maxExclusive > minInclusive) return s_Rng.Next(minInclusive, maxExclusive);
                if (maxExclusive == minInclusive) return minInclusive;
                return minInclusive - s_Rng.Next(0, minInclusive - maxExclusive);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Next() * 2f - 1f, Next() * 2f - 1f, Next() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        /// <summary>Uniformly distributed rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = Next(), u2 = Next() * 2f * Mathf.PI, u3 = Next() * 2f * Mathf.PI;
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }
    }
}
