using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvoria.Auth;

/// <summary>
/// Firebase Authentication over its REST API: the secure-token refresh that keeps a session's id
/// token fresh, and the two calls of the email-link sign-in (<see cref="EmailLinkSignInFlow"/>).
/// </summary>
public sealed class FirebaseAuthClient
{
    /// <summary>
    /// Web API key of the Firebase project, sent as ?key= on every call.
    /// Override with FENVORIA_FIREBASE_API_KEY.
    /// </summary>
    public static readonly string ApiKey = Environment.GetEnvironmentVariable("FENVORIA_FIREBASE_API_KEY")
        ?? "FIREBASE_WEB_API_KEY_PLACEHOLDER";

    /// <summary>
    /// Base of the account calls (accounts:sendOobCode, accounts:signInWithEmailLink) and of the
    /// token refresh. FENVORIA_AUTH_BASE="http://127.0.0.1:5080" sends both to that one base (the
    /// stand-in server); like FENVORIA_API_BASE it must not end with a slash.
    /// </summary>
    public static readonly string IdentityBase = Environment.GetEnvironmentVariable("FENVORIA_AUTH_BASE")
        ?? "https://identitytoolkit.googleapis.com";
    public static readonly string SecureTokenBase = Environment.GetEnvironmentVariable("FENVORIA_AUTH_BASE")
        ?? "https://securetoken.googleapis.com";

    // Exceeding the 30 s budget surfaces as Kind "Timeout".
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Kind is "InvalidCredential" (refresh token rejected: the caller signs the user out),
    /// "Timeout", "NetworkUnavailable", or else the service's error code (e.g. "EXPIRED_OOB_CODE"),
    /// which the email-link flow maps to its own kinds.
    /// </summary>
    public sealed class FirebaseAuthException : Exception
    {
        public string Kind { get; }

        public FirebaseAuthException(string kind, string message, Exception? inner = null) : base(message, inner)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Exchanges the session's refresh token for a new id token and updates IdToken,
    /// IdTokenExpiresAtMs and the rotated RefreshToken on the same object; the caller persists it.
    /// </summary>
    public async Task RefreshAsync(AuthStore.Session session, CancellationToken ct)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = session.RefreshToken,
        });
        TokenPayload p;
        try
        {
            p = await PostAsync<TokenPayload>(SecureTokenBase + "/v1/token", form, ct).ConfigureAwait(false);
        }
        catch (FirebaseAuthException ex) when (ex.Kind is "INVALID_REFRESH_TOKEN" or "TOKEN_EXPIRED" or "USER_NOT_FOUND" or "USER_DISABLED")
        {
            throw new FirebaseAuthException("InvalidCredential", ex.Message, ex);
        }
        // An empty refresh token would make AuthStore.Save throw, so a reply without both tokens
        // fails here and leaves the session as it was.
        if (string.IsNullOrEmpty(p.IdToken) || string.IsNullOrEmpty(p.RefreshToken))
            throw new FirebaseAuthException("MalformedResponse", "token refresh response missing tokens");
        session.IdToken = p.IdToken;
        session.RefreshToken = p.RefreshToken;
        session.IdTokenExpiresAtMs = ExpiresAtMs(p.ExpiresIn);
    }

    /// <summary>Asks the service to email a sign-in link that leads the browser to continueUrl.</summary>
    internal async Task SendSignInLinkAsync(string email, string continueUrl, CancellationToken ct)
    {
        var body = JsonContent.Create(new Dictionary<string, object>
        {
            ["requestType"] = "EMAIL_SIGNIN",
            ["email"] = email,
            ["continueUrl"] = continueUrl,
            ["canHandleCodeInApp"] = true,
        });
        await PostAsync<JsonElement>(IdentityBase + "/v1/accounts:sendOobCode", body, ct).ConfigureAwait(false);
    }

    /// <summary>Exchanges the email and the link's one-time code for a new session.</summary>
    internal async Task<AuthStore.Session> SignInWithEmailLinkAsync(string email, string oobCode, CancellationToken ct)
    {
        var body = JsonContent.Create(new Dictionary<string, object> { ["email"] = email, ["oobCode"] = oobCode });
        var p = await PostAsync<EmailLinkPayload>(IdentityBase + "/v1/accounts:signInWithEmailLink", body, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(p.IdToken) || string.IsNullOrEmpty(p.RefreshToken))
            throw new FirebaseAuthException("MalformedResponse", "sign-in response missing tokens");
        return new AuthStore.Session
        {
            RefreshToken = p.RefreshToken,
            Email = string.IsNullOrEmpty(p.Email) ? email : p.Email,
            IdToken = p.IdToken,
            IdTokenExpiresAtMs = ExpiresAtMs(p.ExpiresIn),
            DisplayName = p.DisplayName,
            PhotoUrl = p.PhotoUrl,
        };
    }

    // expiresIn is a string of seconds ("3600").
    private static long ExpiresAtMs(string? expiresIn) =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + long.Parse(expiresIn ?? "3600", CultureInfo.InvariantCulture) * 1000;

    private static async Task<T> PostAsync<T>(string url, HttpContent content, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsync(url + "?key=" + Uri.EscapeDataString(ApiKey), content, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Only the HttpClient timeout lands here; a cancelled ct propagates as
            // OperationCanceledException.
            throw new FirebaseAuthException("Timeout", "Sign-in service request timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new FirebaseAuthException("NetworkUnavailable", $"Network error: {ex.Message}", ex);
        }

        using (resp)
        {
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Errors read {"error":{"code":400,"message":"CODE"}}; the message may go on after
                // the code ("CODE : detail"), so the kind is its first word.
                string? message = ErrorMessage(text);
                string kind = string.IsNullOrEmpty(message) ? $"Http{(int)resp.StatusCode}" : message.Split(' ')[0];
                throw new FirebaseAuthException(kind, message ?? $"HTTP {(int)resp.StatusCode}");
            }
            return JsonSerializer.Deserialize<T>(text)
                ?? throw new FirebaseAuthException("MalformedResponse", "empty response from the sign-in service");
        }
    }

    private static string? ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch (Exception)
        {
            // Not JSON, or not the service's error shape (e.g. a proxy's page).
            return null;
        }
    }

    private sealed class TokenPayload
    {
        [JsonPropertyName("id_token")] public string? IdToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public string? ExpiresIn { get; set; }
    }

    private sealed class EmailLinkPayload
    {
        [JsonPropertyName("idToken")] public string? IdToken { get; set; }
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expiresIn")] public string? ExpiresIn { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
        [JsonPropertyName("photoUrl")] public string? PhotoUrl { get; set; }
    }
}
