using SalvagerMod.Progression;
using Xunit;

namespace SalvagerMod.Tests.Rules
{
    public class EvolutionSettingsTests
    {
        [Fact]
        public void Placeholder() { Assert.True(true); }
    }
}
