using SalvagerMod.Art;
using Xunit;

namespace SalvagerMod.Tests.Art
{
    // The skin palettes the plugin ships (src/SkinPalettes.json, embedded), read back through SalvagerSkins.
    public class SkinsTests
    {
        [Fact]
        public void ShippedTable_LoadsRustFirstThenTheOthers()
        {
            var skins = SalvagerSkins.Set.skins;
            // More than the one-skin fallback, so the resource was found and parsed.
            Assert.True(SalvagerSkins.Count >= 2);
            Assert.Equal(("rust", "Rust Bucket"), (skins[0].id, skins[0].name));
            Assert.Equal("cobalt", skins[1].id);
            Assert.All(skins, s => Assert.False(string.IsNullOrEmpty(s.id)));
        }

        [Fact]
        public void ForIndex_DefaultAndOutOfRangeKeepTheModelsColours()
        {
            Assert.Null(SalvagerSkins.ForIndex(0));
            Assert.Null(SalvagerSkins.ForIndex(-1));
            Assert.Null(SalvagerSkins.ForIndex(SalvagerSkins.Count));
            Assert.Same(SalvagerSkins.Set.skins[1], SalvagerSkins.ForIndex(1));
            Assert.Equal("#" + SalvagerSkins.Count, SalvagerSkins.NameOf(SalvagerSkins.Count));
        }

        [Fact]
        public void SecondPalette_RecoloursThePackMaterialAndKeepsWhatItLeavesOut()
        {
            var pm = new PackMaterial { Key = "orange", Color = new[] { 0.8f, 0.4f, 0.1f, 1f }, EmPower = 0.5f, Smoothness = 0.2f, VertexColors = true };
            var r = SkinPalettes.Resolve(pm, SalvagerSkins.ForIndex(1));
            Assert.Equal(new[] { 0x2F / 255f, 0x5F / 255f, 0xA8 / 255f }, r.Color);
            Assert.Equal(0.6f, r.Smoothness);
            // emPower is absent from the entry: its -1 initialiser keeps the pack's value.
            Assert.Equal(0.5f, r.EmPower);
            Assert.False(r.VertexColors);
        }
    }
}
