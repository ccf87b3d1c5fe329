using Xunit;

namespace SquareHeroes.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds()
        {
            Assert.True(true);
        }
    }
}
