using Fenvoria.Update;
using Xunit;

namespace Fenvoria.Tests;

public class UpdateServiceTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.5", 1)]
    [InlineData("v1.2.3", "1.2.3-beta", 0)]
    [InlineData("1.2", "1.2.1", -1)]
    [InlineData("2.0.0", "10.0.0", -1)]
    public void CompareVersions_ComparesPartsNumerically(string a, string b, int expected)
    {
        Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(a, b)));
    }
}
