/*
 * Checks that a sign-out pushed by the server undoes a restored session: after AuthService loads a
 * saved session and fetches its balance, HandleServerSignOut must clear the session, the balance
 * and the auth file, and raise Changed once.
 */
using Fenvoria.Auth;
using Fenvoria.Settings;
using Xunit;

namespace Fenvoria.Tests;

[Collection("Loopback")]
public class AuthServiceTests : IDisposable
{
    /// <summary>
    /// AuthService.Shared is one shared instance, so signing out on construction and on disposal
    /// keeps sessions from leaking between tests.
    /// </summary>
    public AuthServiceTests() => AuthService.Shared.SignOut();

    public void Dispose() => AuthService.Shared.SignOut();

    [Fact]
    public async Task HandleServerSignOut_ClearsSessionFileAndBalance()
    {
        // Start-up: the saved session is loaded and its balance read from the subscription.
        AuthStore.Save(new AuthStore.Session
        {
            RefreshToken = "refresh-1",
            Email = "user@example.com",
            IdToken = "id-1",
            IdTokenExpiresAtMs = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(),
        });
        LoopbackServer.Handler = ctx => LoopbackServer.Reply(ctx,
            ctx.Request.Url!.AbsolutePath == "/api/billing/subscription" ? 200 : 404,
            """{"balance":77,"subscription":null}""");
        AuthService.Shared.LoadSavedSession();
        // The balance is fetched asynchronously after LoadSavedSession returns, so the test polls
        // for it.
        await LoopbackServer.WaitUntil(() => AuthService.Shared.Balance == 77);
        int changes = 0;
        Action counted = () => Interlocked.Increment(ref changes);
        // The handler is removed in finally so it does not stay attached to the shared instance if
        // the call throws.
        AuthService.Shared.Changed += counted;

        try
        {
            AuthService.Shared.HandleServerSignOut();
        }
        finally
        {
            AuthService.Shared.Changed -= counted;
        }

        Assert.False(AuthService.Shared.IsSignedIn);
        Assert.Null(AuthService.Shared.GetSession());
        Assert.Null(AuthService.Shared.Balance);
        Assert.False(File.Exists(AppPaths.AuthFile));
        Assert.Equal(1, changes);
    }
}
