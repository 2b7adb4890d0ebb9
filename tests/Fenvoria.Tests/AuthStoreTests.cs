/*
 * Exercises AuthStore's persistence of a session in AppPaths.AuthFile: a round trip through Save,
 * Load and Clear, files that must load as signed out, and the freshness check on the ID token's
 * expiry.
 */
using Fenvoria.Auth;
using Fenvoria.Settings;
using Xunit;

namespace Fenvoria.Tests;

/// <summary>AuthStore reads and writes the one data/auth.json, as the sign-in tests do.</summary>
[Collection("Loopback")]
public class AuthStoreTests : IDisposable
{
    /// <summary>
    /// Clearing after every test leaves no auth file behind for the other tests in the Loopback
    /// collection, which use the same path.
    /// </summary>
    public void Dispose() => AuthStore.Clear();

    [Fact]
    public void SaveThenLoad_RoundTripsTheSession()
    {
        var session = new AuthStore.Session
        {
            RefreshToken = "refresh-1",
            Email = "player@example.com",
            IdToken = "id-1",
            IdTokenExpiresAtMs = 1_800_000_000_000,
            DisplayName = "Player",
        };

        Assert.True(AuthStore.Save(session));
        var loaded = AuthStore.Load();

        Assert.NotNull(loaded);
        Assert.Equal("refresh-1", loaded!.RefreshToken);
        Assert.Equal("player@example.com", loaded.Email);
        Assert.Equal("id-1", loaded.IdToken);
        Assert.Equal(1_800_000_000_000, loaded.IdTokenExpiresAtMs);
        Assert.Equal("Player", loaded.DisplayName);

        AuthStore.Clear();
        Assert.Null(AuthStore.Load());
    }

    /// <summary>
    /// A file holding only an email, only a refresh token, a JSON null or broken JSON must each
    /// load as null rather than throw.
    /// </summary>
    [Theory]
    [InlineData("{\"email\":\"player@example.com\"}")]
    [InlineData("{\"refreshToken\":\"refresh-1\"}")]
    [InlineData("null")]
    [InlineData("{not json")]
    public void Load_TreatsAnIncompleteFileAsSignedOut(string json)
    {
        // EnsureDirs creates the data folder first, since File.WriteAllText throws when the folder
        // is missing.
        AppPaths.EnsureDirs();
        File.WriteAllText(AppPaths.AuthFile, json);

        Assert.Null(AuthStore.Load());
    }

    [Fact]
    public void IsIdTokenFresh_NeedsMoreThanTheSlackLeft()
    {
        // The default slack lies between 240 and 400 seconds: 240 s left is stale, 400 s is fresh,
        // a 60 s slack makes 240 s fresh, and a session with no expiry set is stale.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        Assert.False(new AuthStore.Session { IdTokenExpiresAtMs = now + 240_000 }.IsIdTokenFresh());
        Assert.True(new AuthStore.Session { IdTokenExpiresAtMs = now + 400_000 }.IsIdTokenFresh());
        Assert.True(new AuthStore.Session { IdTokenExpiresAtMs = now + 240_000 }.IsIdTokenFresh(slackSeconds: 60));
        Assert.False(new AuthStore.Session().IsIdTokenFresh());
    }
}

