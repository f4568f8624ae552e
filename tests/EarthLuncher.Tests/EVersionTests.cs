using Xunit;

namespace EarthLuncher.Tests
{
    // CheckForUpdates installs only when IsDifferentThan says the server's version differs
    public class EVersionTests
    {
        [Fact]
        public void ParsesFourPartsElseZero()
        {
            Assert.Equal("1.2.3.4", new EVersion("1.2.3.4").ToString());
            // The first three parts are not kept; every part becomes zero.
            Assert.Equal("0.0.0.0", new EVersion("1.2.3").ToString());
        }

        [Theory]
        [InlineData("1.2.3.4", false)]
        [InlineData("2.2.3.4", true)]
        [InlineData("1.3.3.4", true)]
        [InlineData("1.2.4.4", true)]
        [InlineData("1.2.3.5", true)]
        public void DiffersWhenAnyPartDiffers(string online, bool different)
        {
            Assert.Equal(different, new EVersion(online).IsDifferentThan(new EVersion("1.2.3.4")));
        }
    }
}
