/*
 * Parses a binary model pack into plain data objects that ConceptModel consumes. Read walks the
 * sections in one fixed order: magic and version, then bones, materials, pivots, modules, sockets
 * and lights. Each section is preceded by a count that must fall within a per-section limit. Read
 * throws on bad material, vertex or bone indices, on incomplete triangles and on any trailing
 * bytes. Version 1 files lack skin masks, which then stay 0 and match every skin. SkinMatches,
 * SocketFor and PivotById are lookups used after loading.
 */
using System;
using System.IO;
using System.Text;

namespace SalvagerMod.Art
{
    // Reader for the SMP1 model pack.
    // Little-endian throughout, no padding.
    public sealed class PackMaterial
    {
        public string Key;
        public float[] Color = new float[4];
        public float[] Emission = new float[4];
        public float EmPower, Smoothness, SpecularStrength, SpecularExponent;
        public bool VertexColors, CastShadows, DoubleSided;
    }

    public sealed class PackPivot
    {
        public string Id, Bone, Parent;
        public float[] Pos = new float[3];
        public string Anim;
        public float[] Stow = new float[4];   // rest->stow localRotation quaternion
    }

    public sealed class PackModule
    {
        public string Id, Pivot;   // null/empty: skinned; else: rigid, parented under that pivot
        public BlockoutCond Cond;
        public int Material;
        public int VertexCount;
        public int SkinMask;
        public float[] Positions, Normals;   // 3n each, model space
        public byte[] Colors;        // 4n
        public byte[] BoneIndices;   // 2n
        public byte[] Weight0;       // n (weight1 = 255 - weight0)
        public int[] Indices;        // 3k
    }

    public sealed class PackSocket
    {
        public string Child, Bone;
        public int Core;
        public float[] Pos = new float[3];
        public float[] Rot = new float[4];
    }

    public sealed class PackLight
    {
        public string Id, Bone;
        public float[] Pos = new float[3];
        public float[] Color = new float[3];   // linear
        public float Intensity, Range;
        public BlockoutCond Cond;
        public int SkinMask;
    }

    public sealed class ModelPack
    {
        /// <summary>
        /// The highest file version Read accepts; 1 is the lowest.
        /// </summary>
        public const int Version = 2;
        public int FileVersion;
        public string[] Bones;
        public PackMaterial[] Materials;
        public PackPivot[] Pivots;
        public PackModule[] Modules;
        public PackSocket[] Sockets;
        public PackLight[] Lights;

        // A mask of 0 matches every skin; otherwise bit n selects skin n.
        public static bool SkinMatches(int mask, int skin)
        {
            // Skins outside 0..30 match only mask 0. Example: mask 5 (bits 0 and 2) matches skins
            // 0 and 2.
            return mask == 0 || (skin >= 0 && skin < 31 && (mask & (1 << skin)) != 0);
        }

        /// <summary>
        /// Strings are a byte count of at most 4096 followed by UTF-8 text, and numbers are read
        /// little-endian by BinaryReader. Fixed-size reads past the end throw EndOfStreamException,
        /// so a truncated file does not yield a partial pack.
        /// </summary>
        public static ModelPack Read(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                var magic = r.ReadBytes(4);
                // The magic is the four ASCII bytes "SMP1".
                if (magic.Length != 4 || magic[0] != 'S' || magic[1] != 'M' || magic[2] != 'P' || magic[3] != '1')
                    throw new InvalidDataException("not a Salvager model pack");
                int version = r.ReadInt32();
                if (version < 1 || version > Version)
                    throw new InvalidDataException($"model pack version {version}, expected 1..{Version}");
                var pack = new ModelPack { FileVersion = version };

                // Bone names are the targets of the modules' per-vertex bone indices, which are
                // checked against this count below.
                pack.Bones = new string[Count(r, 256)];
                for (int i = 0; i < pack.Bones.Length; i++)
                    pack.Bones[i] = Str(r);

                pack.Materials = new PackMaterial[Count(r, 256)];
                for (int i = 0; i < pack.Materials.Length; i++)
                {
                    var pm = new PackMaterial { Key = Str(r) };
                    for (int k = 0; k < 4; k++) pm.Color[k] = r.ReadSingle();
                    for (int k = 0; k < 4; k++) pm.Emission[k] = r.ReadSingle();
                    pm.EmPower = r.ReadSingle();
                    pm.Smoothness = r.ReadSingle();
                    pm.SpecularStrength = r.ReadSingle();
                    pm.SpecularExponent = r.ReadSingle();
                    pm.VertexColors = r.ReadByte() != 0;
                    pm.CastShadows = r.ReadByte() != 0;
                    pm.DoubleSided = r.ReadByte() != 0;
                    pack.Materials[i] = pm;
                }

                pack.Pivots = new PackPivot[Count(r, 4096)];
                for (int i = 0; i < pack.Pivots.Length; i++)
                {
                    var pv = new PackPivot { Id = Str(r), Bone = Str(r), Parent = Str(r) };
                    for (int k = 0; k < 3; k++) pv.Pos[k] = r.ReadSingle();
                    pv.Anim = Str(r);
                    for (int k = 0; k < 4; k++) pv.Stow[k] = r.ReadSingle();
                    pack.Pivots[i] = pv;
                }

                pack.Modules = new PackModule[Count(r, 65536)];
                for (int i = 0; i < pack.Modules.Length; i++)
                {
                    var pm = new PackModule { Id = Str(r) };
                    pm.Cond = Cond(r);
                    // Version 1 modules carry no skin mask, so SkinMask stays 0 and the module
                    // shows for every skin.
                    if (version >= 2) pm.SkinMask = r.ReadInt32();
                    pm.Pivot = Str(r);
                    pm.Material = r.ReadInt32();
                    if (pm.Material < 0 || pm.Material >= pack.Materials.Length)
                        throw new InvalidDataException($"module {pm.Id}: material {pm.Material}");
                    // The per-vertex arrays follow in this order, sized from the vertex count: 3
                    // position floats, 3 normal floats, 4 colour bytes, 2 bone index bytes and 1
                    // weight byte.
                    int n = pm.VertexCount = Count(r, 1048576);
                    pm.Positions = Floats(r, n * 3);
                    pm.Normals = Floats(r, n * 3);
                    pm.Colors = Bytes(r, n * 4);
                    pm.BoneIndices = Bytes(r, n * 2);
                    pm.Weight0 = Bytes(r, n);
                    pm.Indices = new int[Count(r, 4194304)];
                    for (int k = 0; k < pm.Indices.Length; k++)
                    {
                        int index = r.ReadInt32();
                        // Each index is range-checked as it is read, so a bad file throws here
                        // instead of inside Mesh.SetTriangles.
                        if (index < 0 || index >= n)
                            throw new InvalidDataException($"module {pm.Id}: index {index} out of {n}");
                        pm.Indices[k] = index;
                    }
                    if (pm.Indices.Length % 3 != 0)
                        throw new InvalidDataException($"module {pm.Id}: {pm.Indices.Length} indices");
                    // Bone indices are single bytes, so at most 256 pack bones are addressable,
                    // which matches the Count limit on Bones.
                    foreach (byte bone in pm.BoneIndices)
                        if (bone >= pack.Bones.Length)
                            throw new InvalidDataException($"module {pm.Id}: bone {bone}");
                    pack.Modules[i] = pm;
                }

                pack.Sockets = new PackSocket[Count(r, 4096)];
                for (int i = 0; i < pack.Sockets.Length; i++)
                {
                    // In the file the fields come in the order Child, Core, Bone, unlike their
                    // declaration order.
                    var ps = new PackSocket { Child = Str(r), Core = r.ReadInt32(), Bone = Str(r) };
                    for (int k = 0; k < 3; k++) ps.Pos[k] = r.ReadSingle();
                    for (int k = 0; k < 4; k++) ps.Rot[k] = r.ReadSingle();
                    pack.Sockets[i] = ps;
                }

                pack.Lights = new PackLight[Count(r, 4096)];
                for (int i = 0; i < pack.Lights.Length; i++)
                {
                    var pl = new PackLight { Id = Str(r), Bone = Str(r) };
                    for (int k = 0; k < 3; k++) pl.Pos[k] = r.ReadSingle();
                    for (int k = 0; k < 3; k++) pl.Color[k] = r.ReadSingle();
                    pl.Intensity = r.ReadSingle();
                    pl.Range = r.ReadSingle();
                    pl.Cond = Cond(r);
                    if (version >= 2) pl.SkinMask = r.ReadInt32();
                    pack.Lights[i] = pl;
                }

                // Rejecting leftover bytes catches a pack whose layout does not match what this
                // reader expects for its version.
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new InvalidDataException("trailing data in model pack");
                return pack;
            }
        }

        // The socket for child under the installed core (-1 for none); a
        // socket with core -2 serves as the fallback for any core.
        public PackSocket SocketFor(string child, int installedCore)
        {
            PackSocket fallback = null;
            // Any negative installed core is normalized to -1. An exact core match returns at
            // once; otherwise the last Any socket for child is returned, or null if there is none.
            int core = installedCore < 0 ? -1 : installedCore;
            foreach (var s in Sockets)
            {
                if (!string.Equals(s.Child, child, StringComparison.Ordinal)) continue;
                if (s.Core == core) return s;
                if (s.Core == BlockoutCond.Any) fallback = s;
            }
            return fallback;
        }

        /// <summary>
        /// Uses ordinal == comparison; the first pivot with the id wins, and null means no match.
        /// </summary>
        public PackPivot PivotById(string id)
        {
            foreach (var pv in Pivots)
                if (pv.Id == id) return pv;
            return null;
        }

        /// <summary>
        /// Eight ints in file order; chassis is read as an int and counts as true when non-zero.
        /// </summary>
        private static BlockoutCond Cond(BinaryReader r)
        {
            int minTier = r.ReadInt32();
            int maxTier = r.ReadInt32();
            int core = r.ReadInt32();
            int mod = r.ReadInt32();
            int shoulder = r.ReadInt32();
            int apex = r.ReadInt32();
            int overdrive = r.ReadInt32();
            int chassis = r.ReadInt32();
            return new BlockoutCond(minTier, maxTier, core, mod, shoulder, apex, overdrive, chassis != 0);
        }

        /// <summary>
        /// Every count is bounded before an array is allocated, so a corrupt count throws
        /// InvalidDataException instead of causing a huge allocation.
        /// </summary>
        private static int Count(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException($"bad count {n}");
            return n;
        }

        /// <summary>
        /// The byte length is capped at 4096. A zero length gives the empty string, which
        /// ConceptModel treats as no pivot or no parent.
        /// </summary>
        private static string Str(BinaryReader r)
        {
            int n = Count(r, 4096);
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        private static float[] Floats(BinaryReader r, int n)
        {
            var values = new float[n];
            for (int i = 0; i < n; i++) values[i] = r.ReadSingle();
            return values;
        }

        private static byte[] Bytes(BinaryReader r, int n)
        {
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so this
            // length check turns a short read into EndOfStreamException.
            var values = r.ReadBytes(n);
            if (values.Length != n) throw new EndOfStreamException();
            return values;
        }
    }
}
