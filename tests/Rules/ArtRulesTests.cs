/*
 * Tests for the binary model pack reader, blockout visibility conditions and skin palette
 * resolution. A local writer emits a small valid SMP1 pack from a Spec whose fields can be bent
 * one at a time, so each rejection changes one thing in a file the reader otherwise accepts. The
 * round-trip fact reads every section back from that layout, and the rejection facts patch bytes
 * at fixed offsets within it. Visibility is checked against a fixed per-tier choice array. Palette
 * facts check that overrides apply field by field and that the pack's material values are copied,
 * not shared.
 */
using System;
using System.IO;
using System.Text;
using SalvagerMod.Art;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class ModelPackTests
    {
        /// <summary>
        /// The defaults describe a pack the reader accepts: material 0 of one, bone 1 of two, and
        /// three indices within three vertices.
        /// </summary>
        private sealed class Spec
        {
            public string Magic = "SMP1";
            public int Version = 2, Material, BoneCount = 2;
            public int[] Indices = { 0, 1, 2 };
            public byte Bone = 1;
        }

        // Little-endian SMP1 layout, as ModelPack.Read expects it.
        private static byte[] Write(Spec s)
        {
            // The stream outlives the writer's using block, and ToArray still returns the bytes
            // after disposal closes it.
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // Strings carry an Int32 UTF-8 byte count, not BinaryWriter's own 7-bit-encoded
                // length prefix.
                void Str(string t) { w.Write(Encoding.UTF8.GetByteCount(t)); w.Write(Encoding.UTF8.GetBytes(t)); }
                void F(params float[] v) { foreach (float f in v) w.Write(f); }
                void I(params int[] v) { foreach (int n in v) w.Write(n); }

                // The magic is raw ASCII with no length prefix; the reader compares it
                // case-sensitively, as "smp1" fails.
                w.Write(Encoding.ASCII.GetBytes(s.Magic));
                // Magic fills bytes 0–3 and the version bytes 4–7, so the bone count sits at
                // offset 8 and the first bone name's length at offset 12.
                I(s.Version, s.BoneCount);
                for (int i = 0; i < s.BoneCount; i++) Str("bone" + i);

                I(1); // materials
                Str("orange");
                // The round trip reads floats five to eight back as Emission and the last four as
                // EmPower, Smoothness, SpecularStrength and SpecularExponent.
                F(1f, 0.5f, 0f, 1f, 0.2f, 0.1f, 0f, 1f, 3f, 0.6f, 0.4f, 24f);
                // Read back as VertexColors, CastShadows and DoubleSided.
                w.Write(new byte[] { 1, 0, 1 });

                I(1); // pivots: id, bone, parent, pos, anim, stow
                // The empty parent string reads back as an empty string, not null.
                Str("YawL"); Str("bone1"); Str("");
                F(0.1f, 1.8f, -0.05f);
                Str("yaw");
                F(0f, 0f, 0f, 1f);

                I(1); // modules
                Str("torso");
                // The round trip reads this back as minTier 1, maxTier 4, shoulder -1, overdrive
                // 1, and chassis true from the 7.
                I(1, 4, -2, -2, -1, -2, 1, 7); // condition; any nonzero flag is true
                // The skin mask is written only for version 2, so version 1 modules keep a mask of
                // 0.
                if (s.Version >= 2) I(0b101);
                Str("YawL");
                // Material index and vertex count; with only one material, indices 1 and -1 are
                // rejected.
                I(s.Material, 3);
                // Nine floats, three per vertex, matching the vertex count of 3.
                F(0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f); // positions
                F(0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f); // normals
                w.Write(new byte[12]);                 // colors
                // Only the second byte varies; Bone 2 is rejected with two bones but accepted with
                // three.
                w.Write(new byte[] { 0, s.Bone, 0, 0, 1, 0 });
                w.Write(new byte[] { 255, 128, 0 });   // weight0
                // The reader rejects indices outside 0–2 and a list of only two indices.
                I(s.Indices.Length);
                I(s.Indices);

                I(1); // sockets: child, core, bone, pos, rot
                // The reader returns the -2 core value unchanged.
                Str("gun"); I(-2); Str("bone1");
                F(0f, 0f, 0.5f, 0f, 0f, 0f, 1f);

                I(1); // lights: id, bone, pos, color, intensity, range, condition
                Str("eye"); Str("bone0");
                // Eight floats; the round trip checks the seventh as Intensity 2.5 and the eighth
                // as Range 4.
                F(0f, 1.9f, 0.2f, 1f, 0.6f, 0.1f, 2.5f, 4f);
                I(0, 4, -2, -2, -2, -2, 0, 0);
                if (s.Version >= 2) I(4);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// The Spec is serialised first, so any InvalidDataException must come from ModelPack.Read.
        /// </summary>
        private static void Bad(Spec s) => Assert.Throws<InvalidDataException>(() => ModelPack.Read(Write(s)));

        [Fact]
        public void Read_RoundTripsVersion2AndVersion1()
        {
            var p = ModelPack.Read(Write(new Spec()));
            Assert.Equal(2, p.FileVersion);
            Assert.Equal(new[] { "bone0", "bone1" }, p.Bones);
            var mat = Assert.Single(p.Materials);
            Assert.Equal(new[] { 0.2f, 0.1f, 0f, 1f }, mat.Emission);
            Assert.Equal((3f, 0.6f, 0.4f, 24f), (mat.EmPower, mat.Smoothness, mat.SpecularStrength, mat.SpecularExponent));
            Assert.Equal((true, false, true), (mat.VertexColors, mat.CastShadows, mat.DoubleSided));
            var pv = p.PivotById("YawL");
            Assert.Equal(("bone1", "", "yaw", 1.8f), (pv.Bone, pv.Parent, pv.Anim, pv.Pos[1]));

            var m = Assert.Single(p.Modules);
            Assert.Equal(("torso", "YawL", 3, 0b101), (m.Id, m.Pivot, m.VertexCount, m.SkinMask));
            Assert.Equal((1, 4, -1, 1, true), (m.Cond.minTier, m.Cond.maxTier, m.Cond.shoulder, m.Cond.overdrive, m.Cond.chassis));
            Assert.Equal((1f, 1f), (m.Positions[3], m.Normals[8]));
            Assert.Equal(new byte[] { 255, 128, 0 }, m.Weight0);
            Assert.Equal(new[] { 0, 1, 2 }, m.Indices);
            Assert.Equal((-2, "bone1", 0.5f), (p.Sockets[0].Core, p.Sockets[0].Bone, p.Sockets[0].Pos[2]));
            var l = Assert.Single(p.Lights);
            Assert.Equal(("bone0", 2.5f, 4f, 4, false), (l.Bone, l.Intensity, l.Range, l.SkinMask, l.Cond.chassis));

            // Version 1 has no skin masks: they stay 0 (every skin).
            p = ModelPack.Read(Write(new Spec { Version = 1 }));
            Assert.Equal((1, 0, 0), (p.FileVersion, p.Modules[0].SkinMask, p.Lights[0].SkinMask));
            Assert.Equal(("YawL", 4f), (p.Modules[0].Pivot, p.Lights[0].Range));
        }

        [Fact]
        public void Read_RejectsBadHeaderCountsAndReferences()
        {
            Bad(new Spec { Magic = "SMP2" });
            Bad(new Spec { Magic = "smp1" });
            // Input too short to hold the magic is reported as invalid data, not as an end of
            // stream.
            Assert.Throws<InvalidDataException>(() => ModelPack.Read(new byte[] { (byte)'S', (byte)'M' }));
            // Only versions 1 and 2 are accepted.
            Bad(new Spec { Version = 0 });
            Bad(new Spec { Version = 3 });
            // 256 bones is the largest count accepted.
            Bad(new Spec { BoneCount = 257 });
            Assert.NotNull(ModelPack.Read(Write(new Spec { BoneCount = 256 })));
            byte[] data = Write(new Spec());
            // Patching the bone count to -1 after writing tests the reader's own range check.
            BitConverter.GetBytes(-1).CopyTo(data, 8);    // bone count
            Assert.Throws<InvalidDataException>(() => ModelPack.Read(data));
            data = Write(new Spec());
            // A first bone name length of 4097 is rejected before any name bytes are read.
            BitConverter.GetBytes(4097).CopyTo(data, 12); // first bone name length
            Assert.Throws<InvalidDataException>(() => ModelPack.Read(data));

            Bad(new Spec { Material = 1 });
            Bad(new Spec { Material = -1 });
            Bad(new Spec { Indices = new[] { 0, 1, 3 } });
            Bad(new Spec { Indices = new[] { 0, -1, 2 } });
            Bad(new Spec { Indices = new[] { 0, 1 } });
            Bad(new Spec { Bone = 2 });
            Assert.NotNull(ModelPack.Read(Write(new Spec { Bone = 2, BoneCount = 3 })));
        }

        [Fact]
        public void Read_RejectsEveryTruncationAndTrailingData()
        {
            byte[] full = Write(new Spec());
            // Every prefix of a valid pack must fail. Under four bytes the error is
            // InvalidDataException; from there on the reader's EndOfStreamException surfaces
            // unchanged.
            for (int len = 0; len < full.Length; len++)
            {
                byte[] cut = full[..len];
                if (len < 4)
                    Assert.Throws<InvalidDataException>(() => ModelPack.Read(cut));
                else
                    Assert.Throws<EndOfStreamException>(() => ModelPack.Read(cut));
            }
            // One extra byte after a complete pack is rejected too, so the reader requires the
            // data to end exactly.
            Assert.Throws<InvalidDataException>(() => ModelPack.Read([.. full, 0]));
        }
    }

    public class RobotBlockoutModelTests
    {
        /// <summary>
        /// Defaults make a condition that passes at every tier 0–4 with no slot, overdrive or
        /// chassis requirement.
        /// </summary>
        private static BlockoutCond C(int minTier = 0, int maxTier = 4, int core = BlockoutCond.Any, int mod = BlockoutCond.Any,
            int shoulder = BlockoutCond.Any, int apex = BlockoutCond.Any, int over = 0, bool chassis = false)
        {
            return new BlockoutCond(minTier, maxTier, core, mod, shoulder, apex, over, chassis);
        }

        // Indexed by tier: core 0, mod 1, shoulder 2, apex 0.
        private static readonly int[] Picks = { -1, 0, 1, 2, 0 };

        /// <summary>
        /// A null choices array is replaced by Picks here; the last fact below passes null to
        /// IsVisible directly.
        /// </summary>
        private static bool Vis(BlockoutCond c, int tier, int[] choices = null, bool overdrive = false, bool robot = false)
        {
            return RobotBlockoutModel.IsVisible(c, tier, choices ?? Picks, overdrive, robot);
        }

        [Fact]
        public void IsVisible_ChassisTierAndOverdrive()
        {
            Assert.True(Vis(C(), 0));
            // A chassis condition shows only when the final flag is true.
            Assert.False(Vis(C(chassis: true), 2));
            Assert.True(Vis(C(chassis: true), 2, robot: true));
            // The tier range is inclusive: 2 and 3 show, 1 and 4 do not.
            Assert.False(Vis(C(2, 3), 1));
            Assert.True(Vis(C(2, 3), 2));
            Assert.False(Vis(C(2, 3), 4));
            // over 1 needs overdrive, over 2 needs it off, and 0 ignores it.
            Assert.False(Vis(C(over: 1), 2));
            Assert.True(Vis(C(over: 1), 2, overdrive: true));
            Assert.False(Vis(C(over: 2), 2, overdrive: true));
            Assert.True(Vis(C(over: 2), 2));
        }

        [Fact]
        public void IsVisible_SlotsCountOnlyOnceTheirTierIsReached()
        {
            Assert.True(Vis(C(core: 0), 1));
            Assert.False(Vis(C(core: 1), 1));
            // At tier 1 a core is on record, so a None requirement fails.
            Assert.False(Vis(C(core: BlockoutCond.None), 1));
            Assert.True(Vis(C(core: BlockoutCond.None), 0));   // choice on record, tier not reached
            Assert.False(Vis(C(core: 0), 0));
            Assert.True(Vis(C(shoulder: 2), 3));
            Assert.False(Vis(C(shoulder: 2), 2));
            Assert.True(Vis(C(apex: 0), 4));
            Assert.False(Vis(C(apex: 0), 3));

            var none = new int[0];
            // An empty choices array counts every slot as having no choice.
            Assert.True(Vis(C(core: BlockoutCond.None), 4, none));
            Assert.False(Vis(C(core: 0), 4, none));
            Assert.True(Vis(C(shoulder: BlockoutCond.None), 4, new[] { -1, 0 })); // past the array: none
            // Passing null straight to IsVisible is accepted and treated as no choice for the apex
            // slot.
            Assert.True(RobotBlockoutModel.IsVisible(C(apex: BlockoutCond.None), 4, null, false, false));
        }
    }

    public class SkinPalettesTests
    {
        [Fact]
        public void TryParseHex_SixHexDigitsWithOptionalHash()
        {
            // Each channel is the hex byte divided by 255: 0x80 gives 128/255.
            Assert.True(SkinPalettes.TryParseHex("#FF8000", out float[] rgb));
            Assert.Equal(new[] { 1f, 128f / 255f, 0f }, rgb);
            Assert.True(SkinPalettes.TryParseHex("00ff7f", out rgb));
            Assert.Equal(new[] { 0f, 1f, 127f / 255f }, rgb);

            // Rejects null, empty, wrong length, non-hex digits, a sign, a doubled hash and
            // surrounding whitespace.
            foreach (string bad in new[] { null, "", "#FFF", "#FF80001", "#GG0000", "#-12345", "##FF800", " FF800", "FF800 " })
            {
                Assert.False(SkinPalettes.TryParseHex(bad, out rgb), bad);
                // On failure the out array is null, not a partly filled one.
                Assert.Null(rgb);
            }
        }

        private static PackMaterial Mat(bool vertexColors = true) => new PackMaterial
        {
            Key = "orange", Color = new[] { 0.1f, 0.2f, 0.3f, 1f }, Emission = new[] { 0.4f, 0.5f, 0.6f, 1f },
            EmPower = 2f, Smoothness = 0.5f, SpecularStrength = 0.3f, SpecularExponent = 20f, VertexColors = vertexColors,
        };

        [Fact]
        public void Resolve_PackValuesCopiedWithoutAnOverride()
        {
            var pm = Mat();
            var r = SkinPalettes.Resolve(pm, null);
            // The four-component pack colors come back as three components, alpha dropped.
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, r.Color);
            Assert.Equal(new[] { 0.4f, 0.5f, 0.6f }, r.Emission);
            Assert.Equal((2f, 0.5f, 0.3f, 20f), (r.EmPower, r.Smoothness, r.SpecularStrength, r.SpecularExponent));
            Assert.True(r.VertexColors);
            // Writing into the result does not reach the pack material, so Resolve returns copies.
            r.Color[0] = 9f;
            Assert.Equal(0.1f, pm.Color[0]);

            var clean = new SkinPalette { weathering = false, materials = new[] { new SkinMaterialOverride { key = "Orange", color = "#FFFFFF" } } };
            r = SkinPalettes.Resolve(pm, clean);
            // weathering false turns VertexColors off even though the pack enables them.
            Assert.False(r.VertexColors);
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, r.Color); // keys are case-sensitive

            // A default palette cannot turn VertexColors on when the pack material has them off.
            Assert.False(SkinPalettes.Resolve(Mat(vertexColors: false), new SkinPalette()).VertexColors);
            // A null materials array leaves every pack value in place.
            Assert.Equal(2f, SkinPalettes.Resolve(pm, new SkinPalette { materials = null }).EmPower);
        }

        [Fact]
        public void Resolve_OverridesOnlyWhatIsSet()
        {
            // The null entry is skipped without throwing, and two entries share the key "orange".
            var palette = new SkinPalette
            {
                materials = new[]
                {
                    null,
                    new SkinMaterialOverride { key = "orange", color = "#FF0000", emission = "nope", emPower = 0f, specular = 0.9f },
                    new SkinMaterialOverride { key = "orange", color = "#0000FF", smoothness = 0.1f },
                },
            };
            var r = SkinPalettes.Resolve(Mat(), palette);
            Assert.Equal(new[] { 1f, 0f, 0f }, r.Color);          // first entry for the key wins
            Assert.Equal(new[] { 0.4f, 0.5f, 0.6f }, r.Emission); // unparsable: pack's
            // emPower 0 is a real override, smoothness -1 keeps the pack's, the exponent is never overridden.
            Assert.Equal((0f, 0.5f, 0.9f, 20f), (r.EmPower, r.Smoothness, r.SpecularStrength, r.SpecularExponent));

            // The palette is mutated and resolved again: a parsable emission now overrides, and
            // emPower -1 falls back to the pack's 2.
            palette.materials[1].emission = "#00FF00";
            palette.materials[1].emPower = -1f;
            r = SkinPalettes.Resolve(Mat(), palette);
            Assert.Equal(new[] { 0f, 1f, 0f }, r.Emission);
            Assert.Equal(2f, r.EmPower);
        }
    }
}
