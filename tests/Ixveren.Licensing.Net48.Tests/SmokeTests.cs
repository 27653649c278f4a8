using Xunit;
namespace Ixveren.Licensing.Net48.Tests;
public class SmokeTests
{
    [Fact]
    public void Verifies()
    {
        var key = new TestKey();
        var v = key.Verifier().Verify(key.Token(new { sub = "lic:5" }));
        Assert.Equal(5, v.LicenceId);
    }
}
