// Part of the stand-in server for development on this machine.
// Stands in for live audio translation: the WebSocket /api/rt. It cannot translate speech, so
// it speaks the received audio back and sends a transcript naming the target language and the
// length of speech heard, charging the balance 500 per minute of audio received.

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace StandInServer;

public static class LiveAudio
{
    public const int CostPerMinute = 500;
    private const int SampleRate = 24_000; // PCM s16le mono
    private const int MaxMessageBytes = 8 * 1024 * 1024;

    public static void Map(RouteGroupBuilder api, State state)
    {
        // The group's filter has already answered 401 without a valid bearer token.
        api.MapGet("/rt", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
                return Api.Error(400, "WebSocket upgrade required");
            var user = http.CurrentUser();
            if (state.BalanceOf(user) <= 0)
                return TranslationApi.InsufficientBalance();

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            try
            {
                await RunAsync(socket, user, state, http.RequestAborted);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // The program went away mid-session.
            }
            return Results.Empty;
        });
    }

    private static async Task RunAsync(WebSocket socket, User user, State state, CancellationToken ct)
    {
        // Until session.update says otherwise, the same default the program falls back to.
        var target = "en";
        long samplesReceived = 0;
        long charged = 0;

        await SendAsync(socket, new { type = "session.created" }, ct);

        while (socket.State == WebSocketState.Open)
        {
            var message = await ReceiveAsync(socket, ct);
            if (message is null)
            {
                // The program closed the socket (or sent something this stand-in does not take).
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                return;
            }

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(message);
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }
            switch (Api.Str(root, "type"))
            {
                case "session.update":
                    if (root.TryGetProperty("session", out var session)
                        && session.ValueKind == JsonValueKind.Object
                        && session.TryGetProperty("translation_settings", out var settings)
                        && Api.Str(settings, "target_language") is { Length: > 0 } lang)
                        target = lang;
                    break;

                case "session.input_audio_buffer.append":
                    byte[] pcm;
                    try { pcm = Convert.FromBase64String(Api.Str(root, "audio") ?? ""); }
                    catch (FormatException) { pcm = []; }
                    if (pcm.Length == 0 || pcm.Length % 2 != 0)
                    {
                        await EndAsync(socket, "invalid_audio", ct);
                        return;
                    }

                    // 500 per minute of audio, charged in whole units as the audio adds up.
                    samplesReceived += pcm.Length / 2;
                    var owed = samplesReceived * CostPerMinute / (SampleRate * 60L);
                    var balance = state.ChargeUpTo(user, (int)(owed - charged));
                    charged = owed;
                    if (balance <= 0)
                    {
                        // A spent balance ends the session with a plain close; the program's
                        // reconnect is then refused with 402 above.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "balance_ended", ct);
                        return;
                    }

                    if (Loudness.Rms(pcm) >= Loudness.SpeechThreshold)
                    {
                        var speech = Loudness.SpeechSeconds(pcm, SampleRate, 1);
                        await SendAsync(socket, new { type = "session.output_audio.delta", delta = Convert.ToBase64String(pcm) }, ct);
                        await SendAsync(socket, new { type = "session.output_transcript.delta", delta = $"[{target}] {speech:0.00} s of speech. " }, ct);
                    }
                    break;

                case "session.close":
                    await SendAsync(socket, new { type = "session.closed" }, ct);
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "session closed", ct);
                    return;
            }
        }
    }

    private static async Task EndAsync(WebSocket socket, string error, CancellationToken ct)
    {
        await SendAsync(socket, new { type = "error", error }, ct);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, error, ct);
    }

    private static Task SendAsync(WebSocket socket, object message, CancellationToken ct) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);

    /// <summary>One whole text message, or null when the socket closes or the message is not text or too big.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > MaxMessageBytes || result.MessageType != WebSocketMessageType.Text)
            {
                await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "text messages up to 8 MB", ct);
                return null;
            }
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
