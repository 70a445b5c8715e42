// Stand-in for UnityEngine's LayerMask and BoneWeight (the engine can't be had here): plain value types.
using System;

namespace UnityEngine
{
    /// <summary>Bit mask of physics layers (bit i = layer i).</summary>
    [Serializable]
    public struct LayerMask
    {
        public int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public override string ToString() => m_Mask.ToString();
    }

    /// <summary>Up to four bone influences of one skinned-mesh vertex.</summary>
    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;

        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
        public bool Equals(BoneWeight o) =>
            boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3 &&
            weight0.Equals(o.weight0) && weight1.Equals(o.weight1) && weight2.Equals(o.weight2) && weight3.Equals(o.weight3);
        public override bool Equals(object obj) => obj is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0.GetHashCode() ^ (boneIndex1.GetHashCode() << 2) ^ weight0.GetHashCode() ^ (weight1.GetHashCode() >> 2);
    }
}
