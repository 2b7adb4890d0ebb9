/*
 * Checks that UpdateService compares dotted versions part by part as numbers, and that CheckAsync
 * sets its state from a release manifest served by the loopback HTTP server.
 */
using Fenvoria.Update;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which matters because they swap the static
/// loopback handler and share UpdateService.Shared.
/// </summary>
[Collection("Loopback")]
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

    [Theory]
    [InlineData(1, "ab12", UpdateService.CheckState.UpdateAvailable)]
    [InlineData(0, "ab12", UpdateService.CheckState.UpToDate)]
    [InlineData(1, "0000000000000000000000000000000000000000000000000000000000000000", UpdateService.CheckState.Failed)]
    public async Task CheckAsync_ReadsTheLoopbackFeed(int majorAhead, string sha256, UpdateService.CheckState expected)
    {
        var service = UpdateService.Shared;
        var current = service.CurrentVersion.Split('.');
        // Keeps the minor and patch parts and raises the major by majorAhead, so a current 1.4.2
        // gives 2.4.2 or 1.4.2; the current version must have at least three dot-separated parts.
        var version = $"{int.Parse(current[0]) + majorAhead}.{current[1]}.{current[2]}";
        var manifest = $$"""{"version":"{{version}}","downloadUrl":"{{LoopbackServer.Base}}/update.zip","sha256":"{{sha256}}"}""";
        LoopbackServer.Handler = ctx => ctx.Request.Url!.AbsolutePath == "/api/release"
            ? LoopbackServer.Reply(ctx, 200, manifest)
            : LoopbackServer.Reply(ctx, 404, "{}");

        await service.CheckAsync();

        Assert.Equal(expected, service.State);
        Assert.Equal(expected == UpdateService.CheckState.UpdateAvailable, service.HasUpdate);
        if (expected != UpdateService.CheckState.Failed) Assert.Equal(version, service.Latest?.Version);
    }
}
