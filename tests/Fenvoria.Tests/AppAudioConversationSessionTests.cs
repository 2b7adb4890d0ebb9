using Fenvoria.Auth;
using Fenvoria.Realtime;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>The conversation session's lifecycle against /api/rt on the loopback server.</summary>
[Collection("Loopback")]
public class AppAudioConversationSessionTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public AppAudioConversationSessionTests()
    {
        AuthStore.Save(new AuthStore.Session
        {
            RefreshToken = "refresh-rt",
            Email = "user@example.com",
            IdToken = "id-rt",
            IdTokenExpiresAtMs = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(),
        });
        AuthService.Shared.LoadSavedSession();
    }

    public void Dispose() => AuthService.Shared.SignOut();

    [Fact]
    public async Task LiveSessionClosing_EndsTheSession()
    {
        // The broker accepts and stays silent, so no audio device is opened.
        var accepted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        LoopbackServer.Handler = async ctx =>
        {
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            accepted.TrySetResult();
            try { await ws.ReceiveAsync(new byte[1024], CancellationToken.None); } catch { }
        };
        using var session = new AppAudioConversationSession(null, "ja", monitorEnabled: false);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Ended += () => ended.TrySetResult();
        using var cts = new CancellationTokenSource();

        await session.StartAsync(cts.Token);
        await accepted.Task.WaitAsync(Wait);
        await Task.Delay(500); // the client is reading the socket
        // Cancelling the caller's token closes the live session.
        cts.Cancel();
        await ended.Task.WaitAsync(Wait);

        Assert.False(session.IsActive);
    }
}
