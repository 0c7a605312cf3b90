using Xunit;

namespace OnlineWorkshops.Tests
{
    public class GarageTests
    {
        [Fact]
        public void BootPatchesEverySiteAndASecondStartPatchesFromTheCache()
        {
            var first = new Run("status");
            Assert.Contains("Initializing MP script", first.Output);
            Assert.Contains("[notification] ~g~Online Workshops ready", first.Output);
            Assert.Contains("edition = Legacy, target script = personal_carmod_shop", first.Log);
            Assert.Equal(10, System.Text.RegularExpressions.Regex.Matches(first.Log, ": patched @0x").Count);
            Assert.Contains("cache saved", first.Log);

            var second = new Run("status", dir: first.Dir);
            Assert.Contains("Online Workshops ready", second.Output);
            Assert.DoesNotContain("auto-patching", second.Log);
        }
    }
}
