using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>
/// One loopback HTTP server for the tests of the server, sign-in and update clients. The program
/// reads FENVORIA_API_BASE, FENVORIA_AUTH_BASE and FENVORIA_UPDATE_MANIFEST_URL once, so they point
/// here before any test runs, and each test sets <see cref="Handler"/>. The tests that use it share the "Loopback" collection, which
/// also serialises their use of AuthService.Shared and data/auth.json.
/// </summary>
public static class LoopbackServer
{
    public static string Base { get; private set; } = "";

    /// <summary>Answers each request; the response is closed after it returns.</summary>
    public static Func<HttpListenerContext, Task> Handler = ctx => Reply(ctx, 404, "{}");

    [ModuleInitializer]
    internal static void Start()
    {
        Base = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        Environment.SetEnvironmentVariable("FENVORIA_API_BASE", Base);
        Environment.SetEnvironmentVariable("FENVORIA_AUTH_BASE", Base);
        Environment.SetEnvironmentVariable("FENVORIA_UPDATE_MANIFEST_URL", Base + "/api/release");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try { await Handler(ctx); }
                    finally { ctx.Response.Close(); }
                });
            }
        });
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static async Task Reply(HttpListenerContext ctx, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public static string ReadBody(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Polls until the condition holds, for at most 10 s.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 10 s");
            await Task.Delay(20);
        }
    }
}

[CollectionDefinition("Loopback")]
public class LoopbackCollection { }
