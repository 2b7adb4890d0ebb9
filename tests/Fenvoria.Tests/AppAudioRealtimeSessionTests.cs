/*
 * Each test installs its own request handler on LoopbackServer.Handler, drives an
 * AppAudioRealtimeSession through its public events, and then checks both sides: what the session
 * raised, and what the fake broker recorded in _received, _authorization and _serverClosed. The
 * constructor saves and loads a signed-in session, and Dispose signs it out again.
 * AuthService.Shared is shared state, so without that step a later test in the Loopback collection
 * would start already signed in.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Fenvoria.Auth;
using Fenvoria.Realtime;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>
/// The live app-audio session against /api/rt on the loopback server: the realtime session takes
/// its ws:// endpoint from FenvoriaServerClient.BaseUrl (FENVORIA_API_BASE, set by LoopbackServer)
/// and its bearer token from AuthService's session.
/// </summary>
[Collection("Loopback")]
public class AppAudioRealtimeSessionTests : IDisposable
{
    /// <summary>
    /// Every await on a session event is bounded by this, so a session that never answers fails the
    /// test after 10 s instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Messages the server received, in order.</summary>
    private readonly ConcurrentQueue<JsonElement> _received = new();
    /// <summary>
    /// Completes once per connection: with the close status after session.close, with the socket's
    /// status when the client's close ends the loop, or with null when the socket throws.
    /// Asynchronous continuations keep the awaiting test code off the handler's thread.
    /// </summary>
    private readonly TaskCompletionSource<WebSocketCloseStatus?> _serverClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The header value seen on the upgrade request; the first test expects "Bearer id-rt", the id
    /// token saved in the constructor.
    /// </summary>
    private string? _authorization;

    public AppAudioRealtimeSessionTests()
    {
        // A signed-in session whose id token is fresh, so the session connects without a refresh.
        AuthStore.Save(new AuthStore.Session
        {
            RefreshToken = "refresh-rt",
            Email = "user@example.com",
            IdToken = "id-rt",
            IdTokenExpiresAtMs = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(),
        });
        // Save only writes the stored session, and this call makes AuthService.Shared use it; the
        // hour of validity means no refresh request reaches the handler.
        AuthService.Shared.LoadSavedSession();
    }

    public void Dispose() => AuthService.Shared.SignOut();

    /// <summary>
    /// Serves /api/rt as the broker does: session.created on connect; each appended chunk comes
    /// back as translated audio followed by two transcript deltas; session.close is answered with
    /// session.closed and a normal close. Other requests (the balance read) get 404.
    /// </summary>
    private void ServeBroker()
    {
        LoopbackServer.Handler = async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath != "/api/rt" || !ctx.Request.IsWebSocketRequest)
            {
                await LoopbackServer.Reply(ctx, 404, "{}");
                return;
            }
            _authorization = ctx.Request.Headers["Authorization"];
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                await SendAsync(ws, new { type = "session.created" });
                // The loop ends when ReceiveAsync sees the client's close frame and returns null.
                while (await ReceiveAsync(ws) is { } msg)
                {
                    _received.Enqueue(msg);
                    switch (msg.GetProperty("type").GetString())
                    {
                        case "session.input_audio_buffer.append":
                            // The appended base64 audio is echoed back unchanged, so the test can
                            // compare the bytes it sent with the bytes TranslatedAudio delivers.
                            await SendAsync(ws, new { type = "session.output_audio.delta", delta = msg.GetProperty("audio").GetString() });
                            await SendAsync(ws, new { type = "session.output_transcript.delta", delta = "Hello" });
                            await SendAsync(ws, new { type = "session.output_transcript.delta", delta = " there" });
                            break;
                        case "session.close":
                            await SendAsync(ws, new { type = "session.closed" });
                            // After closing, the handler records ws.CloseStatus; the first test
                            // expects NormalClosure here, which shows the client answered the
                            // close handshake.
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                            _serverClosed.TrySetResult(ws.CloseStatus);
                            return;
                    }
                }
                _serverClosed.TrySetResult(ws.CloseStatus);
            }
            catch (Exception)
            {
                // The client dropped the connection without a close handshake.
                _serverClosed.TrySetResult(null);
            }
        };
    }

    private static Task SendAsync(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next whole text message, or null once the client closes.</summary>
    private static async Task<JsonElement?> ReceiveAsync(WebSocket ws)
    {
        // A message longer than 64 KiB arrives over several reads, which are appended to the
        // stream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        // Clone gives an element that no longer depends on the JsonDocument it was parsed from, so
        // it can be queued and read later.
        return JsonDocument.Parse(message.ToArray()).RootElement.Clone();
    }

    [Fact]
    public async Task Session_SetsLanguage_StreamsAudio_FinalizesSubtitleLine_StopSendsClose()
    {
        ServeBroker();
        using var session = new AppAudioRealtimeSession("ja", subtitlesEnabled: true);
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var audio = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var line = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var failures = new ConcurrentQueue<string>();
        // Both values come from Environment.TickCount64 in milliseconds. lastDeltaMs is
        // overwritten on each delta, so it ends up holding the time of the " there" delta.
        long lastDeltaMs = 0, finalizedMs = 0;
        session.Ready += () => ready.TrySetResult();
        session.TranslatedAudio += pcm => audio.TrySetResult(pcm);
        session.SubtitleDelta += _ => lastDeltaMs = Environment.TickCount64;
        session.SubtitleFinalized += text => { finalizedMs = Environment.TickCount64; line.TrySetResult(text); };
        session.Failed += failures.Enqueue;
        session.Closed += () => closed.TrySetResult();

        await session.StartAsync();
        await ready.Task.WaitAsync(Wait);
        // These bytes have no meaning to the fake broker; they only need to survive the base64
        // round trip both ways.
        byte[] pcm = [1, 0, 2, 0, 255, 127];
        await session.SendAudioAsync(pcm);

        Assert.Equal(pcm, await audio.Task.WaitAsync(Wait));
        // The two transcript deltas, "Hello" and " there", must arrive joined as a single
        // finalized subtitle line.
        Assert.Equal("Hello there", await line.Task.WaitAsync(Wait));
        // Finalized by the idle timer (1.5 s after the last delta), not by length or age.
        Assert.InRange(finalizedMs - lastDeltaMs, 1300, 5000);

        // StopAsync is expected to send session.close; the broker answers it with session.closed
        // and a normal close, which should raise Closed.
        await session.StopAsync().WaitAsync(Wait);
        await closed.Task.WaitAsync(Wait);

        Assert.Equal(WebSocketCloseStatus.NormalClosure, await _serverClosed.Task.WaitAsync(Wait));
        Assert.Equal("Bearer id-rt", _authorization);
        var received = _received.ToArray();
        // Exactly three messages in this order: session.update carrying the target language before
        // any audio, then the one append, then session.close, with nothing extra.
        Assert.Equal(3, received.Length);
        Assert.Equal("session.update", received[0].GetProperty("type").GetString());
        Assert.Equal("ja", received[0].GetProperty("session").GetProperty("translation_settings")
            .GetProperty("target_language").GetString());
        Assert.Equal("session.input_audio_buffer.append", received[1].GetProperty("type").GetString());
        Assert.Equal(pcm, Convert.FromBase64String(received[1].GetProperty("audio").GetString()!));
        Assert.Equal("session.close", received[2].GetProperty("type").GetString());
        Assert.Empty(failures);
    }

    [Fact]
    public async Task Connect_Answered402_EndsWithInsufficientEnergy()
    {
        // Every request, including the WebSocket upgrade, gets a plain HTTP 402, so no socket is
        // ever opened.
        LoopbackServer.Handler = ctx => LoopbackServer.Reply(ctx, 402, """{"error":"InsufficientBalance"}""");
        using var session = new AppAudioRealtimeSession("ja", subtitlesEnabled: true);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Failed += reason => failed.TrySetResult(reason);
        session.Closed += () => closed.TrySetResult();

        await session.StartAsync();

        // The session must turn the 402 into the failure reason "insufficient_energy" and still
        // raise Closed afterwards.
        Assert.Equal("insufficient_energy", await failed.Task.WaitAsync(Wait));
        await closed.Task.WaitAsync(Wait);
    }
}
