/*
 * Tests FenvoriaServerClient against the loopback server: each test installs a handler that logs
 * every request's path, bearer header and body, then checks both what the client sent and how it
 * read the reply. The client is built with delegates over this instance's session, so a refresh, a
 * persist and a sign-out show up as field changes and counters. Covered are each endpoint's
 * request and reply shape, image downscaling, status-to-kind mapping, sign-out on 401, one retry
 * on 500 and one shared token refresh for concurrent calls.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Fenvoria.Auth;
using Fenvoria.Translation;
using SkiaSharp;
using Xunit;

namespace Fenvoria.Tests;

[Collection("Loopback")]
public class FenvoriaServerClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from this signed-in session
    /// with an ID token valid for an hour.
    /// </summary>
    private AuthStore.Session? _session = new()
    {
        RefreshToken = "refresh-1",
        Email = "user@example.com",
        IdToken = "id-1",
        IdTokenExpiresAtMs = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(),
    };
    /// <summary>
    /// Counted with Interlocked because the callbacks can run on pool threads during concurrent
    /// calls.
    /// </summary>
    private int _persisted;
    private int _signedOut;

    /// <summary>Requests seen by the server: path, bearer token and JSON body.</summary>
    private readonly ConcurrentQueue<(string path, string? auth, string body)> _requests = new();

    /// <summary>
    /// The client reads the session through a getter over the field, so it sees _session become
    /// null once the sign-out callback runs.
    /// </summary>
    private FenvoriaServerClient Client() => new(
        new FirebaseAuthClient(),
        () => _session,
        _ => Interlocked.Increment(ref _persisted),
        () => { Interlocked.Increment(ref _signedOut); _session = null; });

    /// <summary>Every request is answered with the given status and JSON.</summary>
    private void Serve(int status, string json) => Serve(_ => (status, json));

    private void Serve(Func<JsonElement, (int status, string json)> answer)
    {
        LoopbackServer.Handler = async ctx =>
        {
            string body = LoopbackServer.ReadBody(ctx);
            _requests.Enqueue((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], body));
            // Clone detaches the element from its JsonDocument; an empty body passes a default
            // element instead of failing to parse.
            var (status, json) = answer(body.Length > 0 ? JsonDocument.Parse(body).RootElement.Clone() : default);
            await LoopbackServer.Reply(ctx, status, json);
        };
    }

    [Fact]
    public async Task Translate_SendsLinesTargetAndModel_ReturnsTranslationsAndBalance()
    {
        Serve(200, """{"translations":["Hallo","Welt"],"balance":95,"model":"m1"}""");

        // The checks below read lines, targetLanguage and model from the sent body, and
        // translations and balance from the result.
        var resp = await Client().TranslateAsync(["Hello", "World"], "German", "Game", "gemini-3.5-flash");

        Assert.Equal(["Hallo", "Welt"], resp.Translations);
        Assert.Equal(95, resp.Balance);
        var (path, auth, body) = Assert.Single(_requests);
        Assert.Equal("/api/translate", path);
        Assert.Equal("Bearer id-1", auth);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal(["Hello", "World"], sent.GetProperty("lines").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("German", sent.GetProperty("targetLanguage").GetString());
        Assert.Equal("gemini-3.5-flash", sent.GetProperty("model").GetString());
    }

    [Fact]
    public async Task TranslateImage_LargerThanBudget_ArrivesDownscaledAsJpeg()
    {
        Serve(200, """{"pairs":[{"original":"a","translation":"b"}],"balance":90}""");
        // 2400×1800 is 4,320,000 pixels against 2,073,600 for 1920×1080; the factor sqrt(0.48) ≈
        // 0.693 gives about 1662.8 by 1247.1, expected as 1663 by 1247.
        using var bitmap = new SKBitmap(2400, 1800);

        var resp = await Client().TranslateImageAsync(bitmap, "German", "Game");

        Assert.Equal([("a", "b")], resp.Pairs);
        var sent = JsonDocument.Parse(Assert.Single(_requests).body).RootElement;
        Assert.Equal("jpeg", sent.GetProperty("imageFormat").GetString());
        var bytes = Convert.FromBase64String(sent.GetProperty("imageBase64").GetString()!);
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        // 2400×1800 scaled by sqrt(1920·1080 / (2400·1800)) keeps the aspect within the budget.
        Assert.Equal(new SKSizeI(1663, 1247), codec.Info.Size);
    }

    [Fact]
    public async Task TranslateVoice_ReturnsTranslation_AndNoSpeechWithoutOne()
    {
        Serve(200, """{"translation":"Guten Tag","balance":80}""");
        var spoken = await Client().TranslateVoiceAsync([1, 2, 3], "German", "Game");
        Assert.Equal("Guten Tag", spoken.Translation);
        Assert.False(spoken.NoSpeech);

        // A no-speech reply has no translation and must not count as malformed.
        Serve(200, """{"noSpeech":true,"balance":80}""");
        var silent = await Client().TranslateVoiceAsync([1, 2, 3], "German", "Game");
        Assert.True(silent.NoSpeech);
        Assert.Equal(80, silent.Balance);
        Assert.All(_requests, r => Assert.Equal("/api/translate-voice", r.path));
    }

    [Fact]
    public async Task ClaimSignupBonus_ReturnsGrantAndBalance()
    {
        Serve(200, """{"balance":500,"granted":true}""");

        var resp = await Client().ClaimSignupBonusAsync();

        Assert.True(resp.Granted);
        Assert.Equal(500, resp.Balance);
        Assert.Equal("/api/claim-signup-bonus", Assert.Single(_requests).path);
    }

    [Fact]
    public async Task GetMySubscription_WithAndWithoutOne()
    {
        Serve(200, """{"balance":40,"subscription":null}""");
        var none = await Client().GetMySubscriptionAsync();
        Assert.Null(none.Subscription);
        Assert.Equal(40, none.Balance);

        Serve(200, """{"balance":900,"subscription":{"tier":"pro","status":"active","periodEndMs":1700000000000}}""");
        var pro = await Client().GetMySubscriptionAsync();
        Assert.Equal("pro", pro.Subscription!.Tier);
        Assert.Equal("active", pro.Subscription.Status);
        Assert.Equal(1700000000000, pro.Subscription.PeriodEndMs);
        Assert.Equal(900, pro.Balance);
    }

    [Fact]
    public async Task CreateCheckout_ReturnsUrl_AndAReplyWithoutOneIsMalformed()
    {
        Serve(200, """{"checkoutUrl":"http://127.0.0.1/checkout/1","checkoutId":"c1"}""");
        var resp = await Client().CreateCheckoutAsync("prod_PRO_MONTHLY_PLACEHOLDER");
        Assert.Equal("http://127.0.0.1/checkout/1", resp.CheckoutUrl);
        Assert.Equal("prod_PRO_MONTHLY_PLACEHOLDER",
            JsonDocument.Parse(Assert.Single(_requests).body).RootElement.GetProperty("productId").GetString());

        // A 200 reply without checkoutUrl is rejected as MalformedResponse instead of returning a
        // null URL.
        Serve(200, """{"checkoutId":"c2"}""");
        var ex = await Assert.ThrowsAsync<FenvoriaServerClient.ServerException>(
            () => Client().CreateCheckoutAsync("prod_PRO_MONTHLY_PLACEHOLDER"));
        Assert.Equal("MalformedResponse", ex.Kind);
    }

    [Fact]
    public async Task ChangePlan_SendsProduct_ReadsKindTierAndBalance()
    {
        // The answer depends on the productId sent, so the expected values come back only if the
        // client passed the product through.
        Serve(body => (200, body.GetProperty("productId").GetString() == "prod_POWER_MONTHLY_PLACEHOLDER"
            ? """{"kind":"upgrade","tier":"power","balance":1200}"""
            : """{"kind":"unexpected"}"""));

        var resp = await Client().ChangePlanAsync("prod_POWER_MONTHLY_PLACEHOLDER");

        Assert.Equal("upgrade", resp.Kind);
        Assert.Equal("power", resp.Tier);
        Assert.Equal(1200, resp.Balance);
        Assert.Equal("/api/billing/subscription/change", Assert.Single(_requests).path);
    }

    [Fact]
    public async Task Unauthorized_SignsOutAndThrowsNotAuthenticated_WithoutRetry()
    {
        // A 401 clears the session through the sign-out callback and throws at once; exactly one
        // request and one sign-out are expected.
        Serve(401, """{"error":"invalid token"}""");

        await Assert.ThrowsAsync<FenvoriaServerClient.NotAuthenticatedException>(
            () => Client().TranslateAsync(["Hello"], "German", "Game"));

        Assert.Equal(1, _signedOut);
        Assert.Single(_requests);
    }

    [Fact]
    public async Task ServerError_IsRetriedOnceThenRaised()
    {
        // A 500 is sent a second time and then raised with its status, so two requests reach the
        // server.
        Serve(500, """{"error":"boom"}""");

        var ex = await Assert.ThrowsAsync<FenvoriaServerClient.ServerException>(
            () => Client().TranslateAsync(["Hello"], "German", "Game"));

        Assert.Equal(500, ex.HttpStatus);
        Assert.Equal(2, _requests.Count);
    }

    [Theory]
    [InlineData(402, "InsufficientBalance")]
    [InlineData(412, "FailedPrecondition")]
    [InlineData(502, "Upstream")]
    public async Task ErrorStatus_MapsToTheKindCallersBranchOn(int status, string kind)
    {
        // The error field becomes the exception message, and none of these statuses signs the user
        // out.
        Serve(status, """{"error":"no_active_subscription"}""");

        var ex = await Assert.ThrowsAsync<FenvoriaServerClient.ServerException>(
            () => Client().ChangePlanAsync("prod_PRO_MONTHLY_PLACEHOLDER"));

        Assert.Equal(kind, ex.Kind);
        Assert.Equal("no_active_subscription", ex.Message);
        Assert.Equal(0, _signedOut);
    }

    [Fact]
    public async Task StaleToken_IsRefreshedOnceBeforeConcurrentCalls()
    {
        // Sixty seconds left is inside the client's freshness slack, so the token counts as stale
        // and must be refreshed before use.
        _session!.IdTokenExpiresAtMs = DateTimeOffset.UtcNow.AddSeconds(60).ToUnixTimeMilliseconds();
        int refreshes = 0;
        LoopbackServer.Handler = async ctx =>
        {
            // Token refreshes are counted apart and kept out of _requests, so the queue holds only
            // the two translate calls.
            if (ctx.Request.Url!.AbsolutePath == "/v1/token")
            {
                Interlocked.Increment(ref refreshes);
                await LoopbackServer.Reply(ctx, 200,
                    """{"id_token":"id-2","refresh_token":"refresh-2","expires_in":"3600"}""");
                return;
            }
            _requests.Enqueue((ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Authorization"], LoopbackServer.ReadBody(ctx)));
            await LoopbackServer.Reply(ctx, 200, """{"translations":["x"],"balance":1}""");
        };

        var client = Client();
        // Both calls start together; a single refresh and a single persist show that the second
        // call waited for the first refresh rather than starting its own.
        await Task.WhenAll(
            client.TranslateAsync(["a"], "German", "Game"),
            client.TranslateAsync(["b"], "German", "Game"));

        Assert.Equal(1, refreshes);
        Assert.Equal(1, _persisted);
        // The refresh rotated the tokens on the same session object, and both calls then used the
        // new ID token.
        Assert.Equal("refresh-2", _session.RefreshToken);
        Assert.Equal(2, _requests.Count);
        Assert.All(_requests, r => Assert.Equal("Bearer id-2", r.auth));
    }
}
