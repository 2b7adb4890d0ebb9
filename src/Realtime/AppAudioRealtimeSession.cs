using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fenvoria.Auth;
using Fenvoria.Logging;
using Fenvoria.Translation;

namespace Fenvoria.Realtime;

/// <summary>
/// Full-mode duplex client for the bytedance-seed s2s broker.
///
/// SELF-HEALING long-lived connection. We supervise the socket:
/// if the network drops (Wi-Fi flap, backgrounded app, transient TLS error)
/// the supervisor silently re-handshakes and resumes, rather than ending the
/// translation for good.
///
/// Lifecycle: the caller feeds `SendAudioAsync(...)` with 24kHz mono PCM
/// from WASAPI loopback. The session queues frames only once it is ready.
/// Inbound `session.output_audio.delta` (translated audio) and
/// `session.output_transcript.delta` (incremental subtitle text) fire events;
/// the caller plays audio through its output sink and renders subtitles.
/// </summary>
public sealed class AppAudioRealtimeSession : IDisposable
{
    private readonly string _targetLang;
    private readonly bool _subtitles;

    // ── supervisor/lifecycle ────────────────────────────────────────
    private CancellationTokenSource _cts;
    private Task _superviseLoop;
    private volatile bool _ready;     // has ever reached session.created
    private volatile bool _stopped;   // caller asked to shut down
    private const int MaxReconnects = 8;
    private int _reconnects;
    private ClientWebSocket _ws = new();

    // Bounded send queue: drop oldest past this depth so a slow/reconnecting
    // edge can't grow unbounded and replay stale audio.
    private const int MaxQueued = 3;
    private readonly object _qLock = new();
    private readonly Queue<byte[]> _q = new();
    private readonly SemaphoreSlim _qSignal = new(0, int.MaxValue);
    private readonly StringBuilder _line = new();
    private readonly object _lineLock = new();
    private Task _drainLoop;
    private Timer _finalizeTimer;
    private long _lineStartMs;
    private const int FinalizeIdleMs = 1500;
    private const int MaxLineChars = 60;
    private const int MaxLineMs = 7000;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private int _dead;
    public event Action Ready;
    public event Action<byte[]> TranslatedAudio;
    public event Action<string> SubtitleDelta;
    /// <summary>
    /// Fires when an accumulated subtitle line is finalized — either the line
    /// grew too long/old or the idle gap elapsed (flush).
    /// </summary>
    public event Action<string> SubtitleFinalized;
    public event Action<string> Failed;
    public event Action Closed;

    /// <summary>
    /// Fires when the connection drops mid-session and the supervisor starts
    /// re-handshaking. Use this just to flip a small dot to amber — never a
    /// toast or an interruption. The supervisor handles retry internally.
    /// </summary>
    public event Action Reconnecting;

    /// <summary>
    /// Fires when the supervisor successfully re-handshakes after a
    /// Reconnecting episode. Use this to flip the dot back to green.
    /// </summary>
    public event Action Resumed;

    public bool IsRunning => _ws.State == WebSocketState.Open;

    public AppAudioRealtimeSession(string targetLanguageIso, bool subtitlesEnabled)
    {
        // Safety net at the network boundary: never pass an empty/invalid
        // language to the live edge (it yields an empty session and silence).
        _targetLang = string.IsNullOrWhiteSpace(targetLanguageIso) ? "en" : targetLanguageIso.Trim();
        _subtitles = subtitlesEnabled;
    }

    private static Uri ResolveWsEndpoint()
    {
        var baseUrl = FenvoriaServerClient.BaseUrl.TrimEnd('/');
        // The HTTP base address maps to the matching WebSocket scheme; any other scheme is kept as
        // is.
        if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            baseUrl = "wss://" + baseUrl[("https://".Length)..];
        else if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            baseUrl = "ws://" + baseUrl[("http://".Length)..];
        return new Uri(baseUrl + "/api/rt");
    }

    /// <summary>
    /// Returns (token, errorOrNull). Refreshes if the cached ID token is within
    /// 5 min of expiry. Does NOT touch the UI dot (the caller drives that from
    /// the returned reason).
    /// </summary>
    private async Task<(string token, string error)> AuthAsync(CancellationToken ct)
    {
        var session = AuthService.Shared.GetSession();
        if (session == null || string.IsNullOrEmpty(session.IdToken)) return (null, "not_signed_in");
        // The token is refreshed if it expires within 300 seconds and rejected if it is still not
        // fresh after refresh.
        if (!session.IsIdTokenFresh(300))          // 300s skew
        {
            try { await new FirebaseAuthClient().RefreshAsync(session, ct).ConfigureAwait(false); AuthService.Shared.PersistSession(session); }
            catch (Exception ex) { Log.Warn("AppAudioRealtimeSession token refresh failed: " + ex.Message); return (null, "token_stale"); }
            if (!session.IsIdTokenFresh(300)) return (null, "token_stale");
        }
        return (session.IdToken, null);
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _superviseLoop = Task.Run(() => SuperviseAsync(_cts.Token));
        _drainLoop = Task.Run(() => DrainLoopAsync(_cts.Token)); // single sender
        return Task.CompletedTask;
    }

    private async Task SuperviseAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_stopped)
        {
            // 1) auth
            var (token, authErr) = await AuthAsync(ct).ConfigureAwait(false);
            if (authErr != null) { MarkDead(authErr); return; }

            // 2) connect.
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
            try { await ws.ConnectAsync(ResolveWsEndpoint(), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { try { ws.Dispose(); } catch { } return; }
            catch (Exception ex)
            {
                try { ws.Dispose(); } catch { }
                var m = ex.Message ?? "";
                // Status codes are read from the exception message text, so 402 and 401/403 end
                // the session without spending the retry budget; any other failure is retried.
                if (m.Contains("402")) { MarkDead("insufficient_energy"); return; }
                if (m.Contains("401") || m.Contains("403")) { MarkDead("not_signed_in"); return; }
                if (!await ShouldRetryAsync(ct, "connect failed: " + m)) return;
                continue;
            }

            // Publishing the new socket here switches the drain loop and SendRawAsync to it; until
            // then they still see the previous, non-open socket and skip their sends. The previous
            // socket has ended and is disposed once replaced.
            var previous = _ws;
            _ws = ws; // expose to SendAudioAsync/StopAsync
            try { previous.Dispose(); } catch { }

            if (!_ready)
                Log.Info($"AppAudioRealtimeSession: connected (target={_targetLang}, subtitles={_subtitles})");
            else
            {
                Log.Info($"AppAudioRealtimeSession: reconnected (#{_reconnects}, resuming)");
                try { Resumed?.Invoke(); } catch { }
            }

            // 3) stream until the socket drops or we asked to stop.
            var endReason = await ReceiveUntilClosedAsync(ws, ct).ConfigureAwait(false);

            // An explicit local Stop ends cleanly. A terminal broker message
            // has already ended the session. A remote drop, close, or EOF is
            // retried within the budget; MarkDead is emitted only when the
            // retry budget is exhausted.
            if (_stopped || ct.IsCancellationRequested) { MarkDead(""); return; }
            // A Terminal result has already run MarkDead inside the message handler, so the
            // supervisor just exits.
            if (endReason == EndReason.Terminal) return;
            if (!await ShouldRetryAsync(ct, "remote closed mid-session")) return;
        }
        // Reached when _stopped was set between iterations; a cancelled token means whoever
        // cancelled already handled shutdown.
        if (!ct.IsCancellationRequested) MarkDead("");
    }

    private enum EndReason { RemoteDrop, Terminal }

    private async Task<bool> ShouldRetryAsync(CancellationToken ct, string why)
    {
        if (_stopped || ct.IsCancellationRequested) return false;
        // The counter is never reset on a successful resume, so MaxReconnects bounds the total
        // retries over the whole session rather than consecutive failures.
        if (++_reconnects > MaxReconnects)
        {
            Log.Warn($"AppAudioRealtimeSession: reconnect budget exhausted " +
                     $"({_reconnects - 1}/{MaxReconnects}) — {why}");
            MarkDead("stream_error");
            return false;
        }
        Log.Warn($"AppAudioRealtimeSession: {why} → reconnect {_reconnects}/{MaxReconnects}");
        // drop queued stale audio so resume isn't replayed old frames
        lock (_qLock) _q.Clear();
        // Reconnecting fires only after the first session.created, so failures before that stay
        // silent until the budget runs out.
        if (_ready) { try { Reconnecting?.Invoke(); } catch { } }
        // Backoff grows one second per attempt and caps at five: attempts 1..8 wait 1, 2, 3, 4, 5,
        // 5, 5, 5 seconds.
        try { await Task.Delay(Math.Min(5, _reconnects) * 1000, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        return true;
    }

    /// <summary>Queue a PCM chunk for sending. Safe to call before Start()
    /// (frames are dropped until the session is ready) and demand is bounded so
    /// a down/reconnecting edge can't grow the queue unbounded.</summary>
    public Task SendAudioAsync(ReadOnlyMemory<byte> pcm24kMonoLe, CancellationToken ct = default)
    {
        // Frames are discarded rather than queued until the first session.created sets _ready, and
        // for good once MarkDead has run; callers get a completed task either way.
        if (Volatile.Read(ref _dead) != 0 || !_ready) return Task.CompletedTask;
        var msg = new
        {
            type = "session.input_audio_buffer.append",
            audio = Convert.ToBase64String(pcm24kMonoLe.Span)
        };
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg));
        lock (_qLock)
        {
            // The queue holds at most MaxQueued (3) encoded frames; a fourth append evicts the
            // oldest, so after a stall only the three newest chunks go out, still in order.
            if (_q.Count >= MaxQueued) _q.Dequeue(); // drop oldest, keep freshest
            _q.Enqueue(data);
        }
        try { _qSignal.Release(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>Single consumer that owns the socket send path. Preserves order,
    /// bounds the queue, never blocked while holding a lock the sender needs.</summary>
    private async Task DrainLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _qSignal.WaitAsync(ct).ConfigureAwait(false);
                byte[] frame;
                lock (_qLock) frame = _q.Count > 0 ? _q.Dequeue() : null;
                // A frame dequeued while the socket is not open is dropped, not requeued, so a
                // reconnect starts with no backlog.
                if (frame == null || _ws.State != WebSocketState.Open) continue;
                await _sendGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // State is checked again after taking the gate because the socket may have
                    // closed while this loop waited for a control send.
                    if (_ws.State == WebSocketState.Open)
                        await _ws.SendAsync(frame, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                }
                catch (Exception ex) { Log.Warn("AppAudioRealtimeSession audio send failed: " + ex.Message); }
                finally { _sendGate.Release(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Control-path send (session.update/close) — goes through the
    /// send gate, never inline on a resume/reader path that held _qLock.</summary>
    private async Task SendRawAsync(string json, CancellationToken ct)
    {
        var data = Encoding.UTF8.GetBytes(json);
        // The gate serializes every SendAsync on the socket, since a ClientWebSocket allows only
        // one outstanding send at a time.
        try { await _sendGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.SendAsync(data, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Warn("AppAudioRealtimeSession send failed: " + ex.Message); }
        finally { _sendGate.Release(); }
    }

    /// <summary>Terminal: budget exhausted or auth dead. Fires Failed (reason
    /// string drives the dot/toast) + Closed. Idempotent.</summary>
    private void MarkDead(string reason)
    {
        // Exchange makes the first caller win; later calls from the supervisor, StopAsync or the
        // error handler return without firing events again.
        if (Interlocked.Exchange(ref _dead, 1) != 0) return;
        Log.Warn("AppAudioRealtimeSession: ended" + (string.IsNullOrEmpty(reason) ? " (clean)" : " (" + reason + ")"));
        // Cancelling the shared token ends the supervisor, the drain loop and any pending receive
        // together.
        try { _cts?.Cancel(); } catch { }
        // An empty reason is a clean end: only Closed fires, never Failed.
        if (!string.IsNullOrEmpty(reason)) { try { Failed?.Invoke(reason); } catch { } }
        try { Closed?.Invoke(); } catch { }
    }

    /// <summary>Reads until the socket drops. Returns RemoteDrop on a transient
    /// close (supervisor retries) or Terminal (error from broker, or a close
    /// after a local stop; supervisor stops).</summary>
    private async Task<EndReason> ReceiveUntilClosedAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        var acc = new MemoryStream();
        try
        {
            // Each socket gets its own loop; acc is reset per message so fragmented frames are
            // joined into one complete JSON payload.
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                acc.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Log.Info($"AppAudioRealtimeSession remote close: {r.CloseStatus} {r.CloseStatusDescription}");
                        // A remote close is treated as transient even if it carries a normal
                        // status, leaving the supervisor to decide whether to retry.
                        return EndReason.RemoteDrop;
                    }
                    acc.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);

                var done = HandleServerMessage(acc.ToArray());
                if (done == EndReason.Terminal) return EndReason.Terminal;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warn("AppAudioRealtimeSession recv ended: " + ex.Message); }
        // Exceptions and cancellation land here; a local stop reports Terminal so no reconnect is
        // attempted.
        return _stopped ? EndReason.Terminal : EndReason.RemoteDrop;
    }

    // Returns Terminal iff the message ends the session (client should tear
    // down); null otherwise, including for unparseable messages.
    private EndReason? HandleServerMessage(byte[] data)
    {
        JsonDocument parsed;
        try { parsed = JsonDocument.Parse(data); }
        catch { return null; }
        using var doc = parsed;
        var root = doc.RootElement;
        // Messages without a string "type" are ignored rather than ending the session.
        if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return null;
        var t = typeEl.GetString();

        switch (t)
        {
            case "session.created":
                // Re-assert output language on EVERY (re)connect — not only
                // the first; otherwise a reattached session keeps whatever
                // language it was last set to.
                var so = new
                {
                    type = "session.update",
                    session = new { translation_settings = new { target_language = _targetLang } }
                };
                // Fire-and-forget so the reader is not blocked on the send gate while the drain
                // loop holds it.
                _ = SendRawAsync(JsonSerializer.Serialize(so), _cts?.Token ?? CancellationToken.None);
                Log.Info("AppAudioRealtimeSession: session.created → set output language=" + _targetLang);
                // Ready fires once per instance; later session.created messages on reconnect only
                // re-send the language.
                if (!_ready) { _ready = true; try { Ready?.Invoke(); } catch { } }
                return null;

            case "session.output_audio.delta":
                if (root.TryGetProperty("delta", out var b64El) && b64El.ValueKind == JsonValueKind.String)
                {
                    var b64 = b64El.GetString();
                    if (!string.IsNullOrEmpty(b64))
                    {
                        byte[] audio = null;
                        try { audio = Convert.FromBase64String(b64); } catch { audio = null; }
                        if (audio is { Length: > 0 })
                            try { TranslatedAudio?.Invoke(audio); } catch { }
                    }
                }
                return null;

            case "session.output_transcript.delta":
                // Accumulate into a line → finalize it once it reaches
                // MaxLineChars or has been open for MaxLineMs, or after ~1.5s
                // without a new delta.
                if (_subtitles && root.TryGetProperty("delta", out var deltaEl) &&
                    deltaEl.ValueKind == JsonValueKind.String)
                {
                    var piece = deltaEl.GetString();
                    if (!string.IsNullOrEmpty(piece))
                    {
                        bool flushNow;
                        lock (_lineLock)
                        {
                            // The line's age is measured from its first piece; _lineStartMs is
                            // reset to zero on each flush.
                            if (_line.Length == 0) _lineStartMs = Environment.TickCount64;
                            _line.Append(piece);
                            // For example, a 58-char line plus a 5-char piece reaches 63 and
                            // flushes at once, even if only 2s old.
                            flushNow = _line.Length >= MaxLineChars ||
                                       Environment.TickCount64 - _lineStartMs >= MaxLineMs;
                        }
                        // The raw piece is raised before any flush, so listeners see each delta
                        // and then the finished line that contains it.
                        try { SubtitleDelta?.Invoke(piece); } catch { }
                        if (flushNow) FlushLine();
                        else ArmFinalizeTimer();
                    }
                }
                return null;

            case "session.closed":
                Log.Info("AppAudioRealtimeSession: session.closed");
                FlushLine();
                // session.closed ends the session only after a local stop; otherwise the socket
                // keeps being read and a later drop is retried.
                if (_stopped) { MarkDead(""); return EndReason.Terminal; }
                return null;

            case "error":
                var payload = root.TryGetProperty("error", out var ep) ? ep.GetRawText() : root.GetRawText();
                Log.Warn("AppAudioRealtimeSession server error: " + payload);
                // MarkDead raises Failed once, guarded, so a throwing handler cannot turn the
                // terminal error into a reconnect.
                MarkDead("server_error");
                return EndReason.Terminal;

            default:
                return null;
        }
    }

    /// <summary>
    /// (Re)start the idle-gap flush timer. Each arriving transcript delta
    /// resets it, so the line only finalizes after ~1.5s of silence from the
    /// model.
    /// </summary>
    private void ArmFinalizeTimer()
    {
        var existing = _finalizeTimer;
        if (existing == null)
            _finalizeTimer = new Timer(_ => FlushLine(), null, FinalizeIdleMs, Timeout.Infinite);
        else
            try { existing.Change(FinalizeIdleMs, Timeout.Infinite); } catch { }
    }

    /// <summary>Finalize the accumulated line: emit it in full and reset.</summary>
    private void FlushLine()
    {
        string line;
        // The line is copied and cleared under the lock, and the event is raised outside it so
        // handlers cannot block new deltas.
        lock (_lineLock) { line = _line.ToString(); _line.Clear(); _lineStartMs = 0; }
        // Whitespace-only lines are dropped, so a timer firing after a size-based flush emits
        // nothing.
        if (!string.IsNullOrWhiteSpace(line))
            try { SubtitleFinalized?.Invoke(line); } catch { }
    }

    public async Task StopAsync()
    {
        _stopped = true;
        // The close message and close handshake are attempted only on an open socket; either
        // failing still leads to the clean MarkDead below. They go out before the cancel, since
        // cancelling aborts the socket.
        if (_ws.State == WebSocketState.Open)
        {
            try
            {
                var msg = new { type = "session.close" };
                await SendRawAsync(JsonSerializer.Serialize(msg), CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }
        try { _cts?.Cancel(); } catch { }
        MarkDead("");   // explicit stop → clean, no Failed, dot off
    }

    public void Dispose()
    {
        _stopped = true;
        try { _cts?.Cancel(); } catch { }
        try { _finalizeTimer?.Dispose(); } catch { }
        try { _ws.Dispose(); } catch { }
        _cts?.Dispose();
        _sendGate.Dispose();
        try { _qSignal.Dispose(); } catch { }
    }
}
