using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenvoria.Logging;
using Fenvoria.Settings;

namespace Fenvoria.Auth;

/// <summary>
/// Persists the signed-in session (refresh token, email and related fields) as JSON under
/// data/auth.json. A missing or incomplete file is treated as signed out.
/// </summary>
public static class AuthStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>One persisted session: refresh token and email are required; the id-token,
    /// its expiry and the profile fields are optional.</summary>
    public sealed class Session
    {
        [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("idToken")] public string IdToken { get; set; } = "";
        [JsonPropertyName("idTokenExpiresAt")] public long IdTokenExpiresAtMs { get; set; } = 0;
        [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
        [JsonPropertyName("photoURL")] public string? PhotoUrl { get; set; }

        /// <summary>
        /// A 240 s remaining lifetime is stale under the default 300 s slack. With the default
        /// slack, an unset expiry of 0 is never fresh.
        /// </summary>
        public bool IsIdTokenFresh(int slackSeconds = 300) =>
            IdTokenExpiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > slackSeconds * 1000L;
    }

    public static Session? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.AuthFile))
                return null;
            using var stream = File.OpenRead(AppPaths.AuthFile);
            Session? s = JsonSerializer.Deserialize<Session>(stream, JsonOptions);
            // A JSON null literal deserializes to null and is treated as signed out.
            if (s is null || string.IsNullOrEmpty(s.RefreshToken) || string.IsNullOrEmpty(s.Email))
            {
                Log.Warn("auth.json present but missing required fields; treating as signed out");
                return null;
            }
            return s;
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to read auth.json (treating as signed out — user can re-login): {ex.Message}");
            return null;
        }
    }

    public static bool Save(Session session)
    {
        // Argument errors are thrown before the try, so they reach the caller. I/O failures only
        // return false.
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (string.IsNullOrEmpty(session.RefreshToken)) throw new ArgumentException("refreshToken must be set", nameof(session));
        if (string.IsNullOrEmpty(session.Email)) throw new ArgumentException("email must be set", nameof(session));
        try
        {
            AppPaths.EnsureDirs();
            // Write to temp + atomic-rename so a crash mid-write can't truncate auth.json.
            string tmp = AppPaths.AuthFile + ".tmp";
            // The stream must be closed before File.Move, because the move fails while the temp
            // file is open.
            using (FileStream stream = File.Create(tmp))
            {
                JsonSerializer.Serialize(stream, session, JsonOptions);
            }
            File.Move(tmp, AppPaths.AuthFile, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to save auth.json: {ex.Message}");
            return false;
        }
    }

    public static void Clear()
    {
        try
        {
            // A failed delete is only logged. The file then stays, and Load will still read it.
            if (File.Exists(AppPaths.AuthFile))
                File.Delete(AppPaths.AuthFile);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not delete auth.json: {ex.Message}");
        }
    }

    /// <summary>
    /// v0.2 → v0.3 migration: an existing data/credentials.json from v0.2 (user's own Gemini API key)
    /// is no longer used. The key is not migrated; the stale file is deleted (logged).
    /// </summary>
    public static void DeleteLegacyCredentialsIfPresent()
    {
        // Failures are logged, not thrown, so the caller continues regardless.
        try
        {
            if (File.Exists(AppPaths.CredentialsFile))
            {
                File.Delete(AppPaths.CredentialsFile);
                Log.Info("Deleted legacy data/credentials.json (v0.2 Gemini API key) — v0.3 uses Google SSO instead");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not delete legacy credentials.json: {ex.Message}");
        }
    }
}
