/*
 * Tests FirebaseAuthClient.RefreshAsync against the loopback server: a good reply rotates the
 * tokens on the session passed in, and a rejected refresh token raises an InvalidCredential error
 * and leaves the session as it was.
 */
using System.Web;
using Fenvoria.Auth;
using Xunit;

namespace Fenvoria.Tests;

[Collection("Loopback")]
public class FirebaseAuthClientTests
{
    /// <summary>
    /// An expiry of zero makes the ID token stale from the start.
    /// </summary>
    private readonly AuthStore.Session _session = new()
    {
        RefreshToken = "refresh-1",
        Email = "user@example.com",
        IdToken = "id-1",
        IdTokenExpiresAtMs = 0,
    };

    [Fact]
    public async Task Refresh_UpdatesTheSameSessionWithTheRotatedTokens()
    {
        // The handler captures the request so the form-encoded body and the key query parameter
        // can be checked after the call.
        string? path = null, key = null, form = null;
        LoopbackServer.Handler = async ctx =>
        {
            path = ctx.Request.Url!.AbsolutePath;
            key = ctx.Request.QueryString["key"];
            form = LoopbackServer.ReadBody(ctx);
            await LoopbackServer.Reply(ctx, 200,
                """{"id_token":"id-2","refresh_token":"refresh-2","expires_in":"3600"}""");
        };

        await new FirebaseAuthClient().RefreshAsync(_session, CancellationToken.None);

        Assert.Equal("/v1/token", path);
        Assert.Equal(FirebaseAuthClient.ApiKey, key);
        var fields = HttpUtility.ParseQueryString(form!);
        Assert.Equal("refresh_token", fields["grant_type"]);
        Assert.Equal("refresh-1", fields["refresh_token"]);
        Assert.Equal("id-2", _session.IdToken);
        Assert.Equal("refresh-2", _session.RefreshToken);
        // Fresh under the server client's 300 s slack: about an hour from now.
        Assert.True(_session.IsIdTokenFresh(3500));
        // Slacks of 3500 and 3700 s bracket the 3600 s expires_in, pinning the new expiry within
        // 100 s either side of an hour.
        Assert.False(_session.IsIdTokenFresh(3700));
    }

    [Fact]
    public async Task Refresh_RejectedRefreshToken_IsInvalidCredential()
    {
        LoopbackServer.Handler = ctx => LoopbackServer.Reply(ctx, 400,
            """{"error":{"code":400,"message":"INVALID_REFRESH_TOKEN"}}""");

        var ex = await Assert.ThrowsAsync<FirebaseAuthClient.FirebaseAuthException>(
            () => new FirebaseAuthClient().RefreshAsync(_session, CancellationToken.None));

        Assert.Equal("InvalidCredential", ex.Kind);
        // The session keeps its old refresh token when the refresh fails.
        Assert.Equal("refresh-1", _session.RefreshToken);
    }
}
