using Xunit;

namespace IxbeNor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Starts()
        {
            using (Scene scene = new Scene())
            {
                Assert.IsType<LindSecond>(scene.Wear(scene.Local, 2));
            }
        }
    }
}
