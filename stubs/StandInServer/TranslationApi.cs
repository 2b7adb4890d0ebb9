// Part of the stand-in server for development on this machine.
// Stands in for the translation API: balances, the sign-up bonus, and text, image and voice
// translation. It cannot translate (that needs a language model); each answer marks the input
// with the target language, e.g. "[Japanese] line", and charges the caller's balance.

using System.Text.Json;

namespace StandInServer;

/// <summary>
/// Each route reads the JSON body through Api and answers 400 for a malformed request before the
/// balance is touched. Only after that does it charge a fixed cost through State.TryCharge,
/// answering 402 when the balance is short, so rejected requests cost nothing. The voice route
/// charges before its loudness check, so silent audio is still paid for and gets noSpeech instead
/// of a translation.
/// </summary>
public static class TranslationApi
{
    public const int SignupBonus = 2000;
    public const int TranslateCost = 10;
    public const int ImageCost = 30;
    public const int VoiceCost = 20;

    public static void Map(RouteGroupBuilder api, State state)
    {
        api.MapPost("/claim-signup-bonus", (HttpContext http) =>
        {
            var granted = state.ClaimBonus(http.CurrentUser(), SignupBonus, out var balance);
            return Results.Json(new { balance, granted });
        });

        api.MapPost("/translate", async (HttpContext http) =>
        {
            var (ok, body, error) = await Api.ReadObjectAsync(http.Request);
            if (!ok) return Api.Error(400, error);
            if (!body.TryGetProperty("lines", out var linesEl) || linesEl.ValueKind != JsonValueKind.Array
                || linesEl.GetArrayLength() == 0
                || linesEl.EnumerateArray().Any(l => l.ValueKind != JsonValueKind.String))
                return Api.Error(400, "'lines' must be a non-empty array of strings");
            var target = Api.Str(body, "targetLanguage");
            if (string.IsNullOrWhiteSpace(target)) return Api.Error(400, "'targetLanguage' is required");

            if (!state.TryCharge(http.CurrentUser(), TranslateCost, out var balance))
                return InsufficientBalance();
            var translations = linesEl.EnumerateArray().Select(l => $"[{target}] {l.GetString()}").ToArray();
            return Results.Json(new { translations, balance, model = ModelOf(body) });
        });

        api.MapPost("/translate-image", async (HttpContext http) =>
        {
            var (ok, body, error) = await Api.ReadObjectAsync(http.Request);
            if (!ok) return Api.Error(400, error);
            var target = Api.Str(body, "targetLanguage");
            if (string.IsNullOrWhiteSpace(target)) return Api.Error(400, "'targetLanguage' is required");
            var format = Api.Str(body, "imageFormat");
            if (format != null && format != "jpeg") return Api.Error(400, $"imageFormat '{format}' is not supported; send 'jpeg'");
            var image = DecodeBase64(Api.Str(body, "imageBase64"));
            if (image is null) return Api.Error(400, "'imageBase64' must be non-empty base64");
            if (!Jpeg.TryReadSize(image, out var width, out var height))
                return Api.Error(400, "image is not a JPEG");

            if (!state.TryCharge(http.CurrentUser(), ImageCost, out var balance))
                return InsufficientBalance();
            var original = $"(image {width}x{height})";
            var pairs = new[] { new { original, translation = $"[{target}] {original}" } };
            return Results.Json(new { pairs, balance, model = ModelOf(body) });
        });

        api.MapPost("/translate-voice", async (HttpContext http) =>
        {
            var (ok, body, error) = await Api.ReadObjectAsync(http.Request);
            if (!ok) return Api.Error(400, error);
            var target = Api.Str(body, "targetLanguage");
            if (string.IsNullOrWhiteSpace(target)) return Api.Error(400, "'targetLanguage' is required");
            var audio = DecodeBase64(Api.Str(body, "audioBase64"));
            if (audio is null) return Api.Error(400, "'audioBase64' must be non-empty base64");
            var wav = Wav.TryRead(audio, out var wavError);
            if (wav is null) return Api.Error(400, wavError);

            if (!state.TryCharge(http.CurrentUser(), VoiceCost, out var balance))
                return InsufficientBalance();
            if (Loudness.Rms(wav.Samples.Span) < Loudness.SpeechThreshold)
                return Results.Json(new { noSpeech = true, balance });
            var speech = Loudness.SpeechSeconds(wav.Samples.Span, wav.SampleRate, wav.Channels);
            return Results.Json(new
            {
                translation = $"[{target}] ({speech:0.0} s of speech heard in {wav.Seconds:0.0} s of audio)",
                balance,
                noSpeech = false,
            });
        });
    }

    public static IResult InsufficientBalance() => Api.Error(402, "InsufficientBalance");

    /// <summary>The model the request asked for, or a name saying no model ran.</summary>
    private static string ModelOf(JsonElement body) => Api.Str(body, "model") is { Length: > 0 } m ? m : "stand-in";

    private static byte[]? DecodeBase64(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            var bytes = Convert.FromBase64String(text);
            return bytes.Length > 0 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
