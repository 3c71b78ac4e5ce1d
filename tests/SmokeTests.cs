using Xunit;
namespace MyCapture.Tests {
    public class SmokeTests {
        [Fact] public void Names() { System.Version v; Assert.True(AppInfo.IsOurName("마이캡처_v2.0.3", out v)); }
    }
}
