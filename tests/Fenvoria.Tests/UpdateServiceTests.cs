using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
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

    // UpdateService.Shared reads its feed address once, so the port is chosen and the variable set
    // before any test touches the class.
    private static int _port;

    [ModuleInitializer]
    internal static void PointFeedAtLoopback()
    {
        _port = FreePort();
        Environment.SetEnvironmentVariable("FENVORIA_UPDATE_MANIFEST_URL", $"http://127.0.0.1:{_port}/api/release");
    }

    [Theory]
    [InlineData(1, "ab12", UpdateService.CheckState.UpdateAvailable)]
    [InlineData(0, "ab12", UpdateService.CheckState.UpToDate)]
    [InlineData(1, "0000000000000000000000000000000000000000000000000000000000000000", UpdateService.CheckState.Failed)]
    public async Task CheckAsync_ReadsTheLoopbackFeed(int majorAhead, string sha256, UpdateService.CheckState expected)
    {
        var service = UpdateService.Shared;
        var current = service.CurrentVersion.Split('.');
        var version = $"{int.Parse(current[0]) + majorAhead}.{current[1]}.{current[2]}";
        var manifest = $$"""{"version":"{{version}}","downloadUrl":"http://127.0.0.1:{{_port}}/update.zip","sha256":"{{sha256}}"}""";
        using var server = Serve(_port, "/api/release", Encoding.UTF8.GetBytes(manifest));

        await service.CheckAsync();

        Assert.Equal(expected, service.State);
        Assert.Equal(expected == UpdateService.CheckState.UpdateAvailable, service.HasUpdate);
        if (expected != UpdateService.CheckState.Failed) Assert.Equal(version, service.Latest?.Version);
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers GET <paramref name="path"/> with <paramref name="body"/> and anything else with 404, until disposed.</summary>
    internal static HttpListener Serve(int port, string path, byte[] body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; } // listener closed
                if (ctx.Request.Url!.AbsolutePath == path)
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
