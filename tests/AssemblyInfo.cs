using Xunit;

// The booted stand-in game and the plugin keep statics (SalvagerConfig, the catalogs, the scene): tests run one at a
// time, the booted game's collection first, so tests that re-Init SalvagerConfig or reset the loop run after it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SalvagerMod.Tests.Host.BootedGameFirst", "SalvagerMod.Tests")]
