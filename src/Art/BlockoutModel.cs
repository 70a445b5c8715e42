/*
 * Byte-backed enums naming the primitive shapes, materials and animation kinds a blockout part can
 * use. Every member has an explicit value, so reordering members does not change the numbers that
 * are stored.
 */
using RoR2;
using UnityEngine;

namespace SalvagerMod.Art
{
    public enum BlockoutShape : byte
    {
        Cube = 0,
        Cylinder = 1,
        Sphere = 2,
        Wedge = 3,
        ChamferBox = 4,
        Frustum = 5,
        Ring = 6,
        Prism = 7,
    }

    public enum BlockoutMat : byte
    {
        Orange = 0,
        Gunmetal = 1,
        Steel = 2,
        Dark = 3,
        AmberGlow = 4,
        CyanGlow = 5,
        RedGlow = 6,
        HotOrangeGlow = 7,
        Plate = 8,
    }

    public enum BlockoutAnim : byte
    {
        None = 0,
        ShredderRotor = 1,
        SiegeSlide = 2,
        ArcCore = 3,
        GlowLight = 4,
    }
}
