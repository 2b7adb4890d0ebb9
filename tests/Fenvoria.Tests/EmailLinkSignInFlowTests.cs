/*
 * Drives the email-link sign-in against the loopback server. The handler stands in for the sign-in
 * service and records the continue URL sent with the link request, and the callback given to
 * SignInWithEmailLinkAsync plays the browser by requesting that URL with a code. The tests cover a
 * successful sign-in with its saved session and bonus balance, codes the service rejects, and
 * cancellation while the flow waits for the browser.
 */
using System.Net;
using System.Text.Json;
using Fenvoria.Auth;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>
/// The email-link sign-in as the dialog runs it, through AuthService.SignInWithEmailLinkAsync; the
/// test plays the browser that opens the emailed link.
/// </summary>
[Collection("Loopback")]
public class EmailLinkSignInFlowTests : IDisposable
{
    private const string Email = "user@example.com";
    /// <summary>
    /// One static client with a 10 s timeout plays the browser, so a request that gets no answer
    /// fails instead of hanging.
    /// </summary>
    private static readonly HttpClient Browser = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Set by the handler from the link request and read by OpenLink; the tests rely on that
    /// request arriving before the browser callback runs.
    /// </summary>
    private string? _continueUrl;

    public EmailLinkSignInFlowTests() => AuthService.Shared.SignOut();

    public void Dispose() => AuthService.Shared.SignOut();

    /// <summary>The sign-in service: records the link request; the exchange answers signInReply.</summary>
    private void Serve(int signInStatus, string signInReply)
    {
        LoopbackServer.Handler = async ctx =>
        {
            var body = LoopbackServer.ReadBody(ctx);
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/v1/accounts:sendOobCode":
                    var sent = JsonDocument.Parse(body).RootElement;
                    Assert.Equal("EMAIL_SIGNIN", sent.GetProperty("requestType").GetString());
                    Assert.Equal(Email, sent.GetProperty("email").GetString());
                    _continueUrl = sent.GetProperty("continueUrl").GetString();
                    await LoopbackServer.Reply(ctx, 200, $$"""{"email":"{{Email}}"}""");
                    break;
                case "/v1/accounts:signInWithEmailLink":
                    var code = JsonDocument.Parse(body).RootElement.GetProperty("oobCode").GetString();
                    // Only the code the browser sends, code-1, gets the status under test; any
                    // other code gets 400.
                    await LoopbackServer.Reply(ctx, code == "code-1" ? signInStatus : 400, signInReply);
                    break;
                case "/api/claim-signup-bonus":
                    // The bonus claim is expected to carry the ID token returned by the exchange.
                    Assert.Equal("Bearer id-1", ctx.Request.Headers["Authorization"]);
                    await LoopbackServer.Reply(ctx, 200, """{"balance":300,"granted":true}""");
                    break;
                default:
                    await LoopbackServer.Reply(ctx, 404, "{}");
                    break;
            }
        };
    }

    /// <summary>What the emailed link does: the browser lands on continueUrl with the code.</summary>
    private Task<HttpResponseMessage> OpenLink() =>
        Browser.GetAsync(_continueUrl + "?mode=signIn&oobCode=code-1");

    [Fact]
    public async Task LinkOpenedInBrowser_SavesSessionAndTakesTheBonusBalance()
    {
        Serve(200, """{"idToken":"id-1","refreshToken":"refresh-1","expiresIn":"3600","email":"user@example.com"}""");
        Task<HttpResponseMessage>? browser = null;

        // WaitAsync caps the whole flow at 10 s so a stalled flow fails the test; the callback
        // keeps the browser's request task so the page it got can be checked.
        var session = await AuthService.Shared.SignInWithEmailLinkAsync(Email, () => browser = OpenLink(), CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(10));

        Assert.StartsWith("http://127.0.0.1:", _continueUrl);
        var page = await browser!;
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Equal("id-1", session.IdToken);
        Assert.True(session.IsIdTokenFresh());
        Assert.Same(session, AuthService.Shared.GetSession());
        Assert.Equal("refresh-1", AuthStore.Load()?.RefreshToken);
        // The balance comes from the bonus claim made after sign-in and can land after the session
        // is returned, so it is polled for.
        await LoopbackServer.WaitUntil(() => AuthService.Shared.Balance == 300);
    }

    [Theory]
    [InlineData("EXPIRED_OOB_CODE", "Expired")]
    [InlineData("INVALID_OOB_CODE", "NotFound")]
    public async Task ExpiredOrUsedCode_GivesItsKind(string code, string kind)
    {
        Serve(400, $$$"""{"error":{"code":400,"message":"{{{code}}}"}}""");
        Task<HttpResponseMessage>? browser = null;

        var ex = await Assert.ThrowsAsync<EmailLinkSignInFlow.EmailLinkSignInException>(
            () => AuthService.Shared.SignInWithEmailLinkAsync(Email, () => browser = OpenLink(), CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(kind, ex.Kind);
        // Awaiting the browser shows it still got a response after the code was rejected, and
        // keeps the request from outliving the test.
        await browser!;
        Assert.False(AuthService.Shared.IsSignedIn);
        Assert.Null(AuthStore.Load());
    }

    [Fact]
    public async Task Cancelling_WhileWaiting_ThrowsOperationCanceledAndClosesTheListener()
    {
        Serve(200, "{}");
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => AuthService.Shared.SignInWithEmailLinkAsync(Email, () => cts.CancelAfter(100), cts.Token)
                .WaitAsync(TimeSpan.FromSeconds(10)));

        // Opening the link afterwards must fail to connect, which shows the flow closed its
        // listener on cancellation.
        await Assert.ThrowsAsync<HttpRequestException>(OpenLink);
        Assert.False(AuthService.Shared.IsSignedIn);
    }
}
