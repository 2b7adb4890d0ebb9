// Part of the stand-in server for development on this machine.
// Stands in for the accounts store behind the sign-in service, the translation API and billing:
// users and their balances, one-time sign-in codes, the tokens handed out, and the checkout
// pages issued. Everything lives in memory and is gone when the server stops.

using System.Security.Cryptography;

namespace StandInServer;

public sealed class User
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public int Balance { get; set; }
    public bool BonusClaimed { get; set; }
}

/// <summary>A one-time sign-in code and the "email" that carried it.</summary>
public sealed class SignInCode
{
    public required string Code { get; init; }
    public required string Email { get; init; }
    public required string ContinueUrl { get; init; }
    public required string Link { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public bool Used { get; set; }
}

public sealed record IdToken(User User, DateTimeOffset ExpiresAt);

public sealed record Checkout(string Id, User User, string ProductId, DateTimeOffset CreatedAt);

public sealed class State
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);
    public const int IdTokenLifetimeSeconds = 3600;

    // All fields below are guarded by Lock.
    public readonly object Lock = new();
    private readonly Dictionary<string, User> _usersByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SignInCode> _codes = new(StringComparer.Ordinal);
    private readonly List<SignInCode> _outbox = new();
    private readonly Dictionary<string, IdToken> _idTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, User> _refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Checkout> _checkouts = new(StringComparer.Ordinal);

    /// <summary>URL-safe random string from <paramref name="bytes"/> random bytes.</summary>
    public static string RandomString(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ── Sign-in ──────────────────────────────────────────────────────────

    public SignInCode IssueCode(string email, string continueUrl, string serverBase)
    {
        var code = RandomString(24);
        var entry = new SignInCode
        {
            Code = code,
            Email = email,
            ContinueUrl = continueUrl,
            Link = serverBase + "/emailSignIn?oobCode=" + code,
            IssuedAt = DateTimeOffset.UtcNow,
        };
        lock (Lock)
        {
            _codes[code] = entry;
            _outbox.Add(entry);
        }
        return entry;
    }

    public SignInCode? FindCode(string code)
    {
        lock (Lock) return _codes.GetValueOrDefault(code);
    }

    public List<SignInCode> OutboxNewestFirst()
    {
        lock (Lock) return Enumerable.Reverse(_outbox).ToList();
    }

    /// <summary>
    /// Uses the code for <paramref name="email"/>. Returns the error name the sign-in service
    /// gives, or null with the user (created on first sign-in) on success.
    /// </summary>
    public string? RedeemCode(string email, string code, out User? user, out bool isNewUser)
    {
        user = null;
        isNewUser = false;
        lock (Lock)
        {
            if (!_codes.TryGetValue(code, out var entry)
                || entry.Used
                || !string.Equals(entry.Email, email, StringComparison.OrdinalIgnoreCase))
                return "INVALID_OOB_CODE";
            if (DateTimeOffset.UtcNow - entry.IssuedAt > CodeLifetime)
                return "EXPIRED_OOB_CODE";

            entry.Used = true;
            if (!_usersByEmail.TryGetValue(email, out user))
            {
                user = new User { Id = RandomString(21), Email = email.ToLowerInvariant() };
                _usersByEmail[email] = user;
                isNewUser = true;
            }
            return null;
        }
    }

    /// <summary>Issues a fresh id token and refresh token for the user.</summary>
    public (string idToken, string refreshToken) IssueTokens(User user)
    {
        var idToken = RandomString(48);
        var refreshToken = RandomString(48);
        lock (Lock)
        {
            _idTokens[idToken] = new IdToken(user, DateTimeOffset.UtcNow.AddSeconds(IdTokenLifetimeSeconds));
            _refreshTokens[refreshToken] = user;
        }
        return (idToken, refreshToken);
    }

    /// <summary>Takes the refresh token out of use; returns its user, or null if unknown.</summary>
    public User? ConsumeRefreshToken(string refreshToken)
    {
        lock (Lock) return _refreshTokens.Remove(refreshToken, out var user) ? user : null;
    }

    /// <summary>
    /// The user behind an "Authorization: Bearer ..." header value, or null with the reason.
    /// </summary>
    public User? Authenticate(string? authorization, out string error)
    {
        error = "";
        const string prefix = "Bearer ";
        if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            error = "missing bearer token";
            return null;
        }
        var token = authorization[prefix.Length..].Trim();
        lock (Lock)
        {
            if (!_idTokens.TryGetValue(token, out var entry))
            {
                error = "unknown id token";
                return null;
            }
            if (entry.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                error = "id token expired";
                return null;
            }
            return entry.User;
        }
    }

    // ── Balance ──────────────────────────────────────────────────────────

    public int BalanceOf(User user)
    {
        lock (Lock) return user.Balance;
    }

    /// <summary>Takes <paramref name="cost"/> from the balance if it covers it.</summary>
    public bool TryCharge(User user, int cost, out int balance)
    {
        lock (Lock)
        {
            if (user.Balance < cost)
            {
                balance = user.Balance;
                return false;
            }
            user.Balance -= cost;
            balance = user.Balance;
            return true;
        }
    }

    /// <summary>Takes up to <paramref name="amount"/>, never going below zero; returns the new balance.</summary>
    public int ChargeUpTo(User user, int amount)
    {
        lock (Lock)
        {
            user.Balance -= Math.Min(amount, Math.Max(user.Balance, 0));
            return user.Balance;
        }
    }

    /// <summary>Grants the bonus the first time only; returns whether it was granted now.</summary>
    public bool ClaimBonus(User user, int bonus, out int balance)
    {
        lock (Lock)
        {
            var granted = !user.BonusClaimed;
            if (granted)
            {
                user.BonusClaimed = true;
                user.Balance += bonus;
            }
            balance = user.Balance;
            return granted;
        }
    }

    // ── Billing pages ────────────────────────────────────────────────────

    public Checkout NewCheckout(User user, string productId)
    {
        var checkout = new Checkout("chk_" + RandomString(12), user, productId, DateTimeOffset.UtcNow);
        lock (Lock) _checkouts[checkout.Id] = checkout;
        return checkout;
    }

    public Checkout? FindCheckout(string id)
    {
        lock (Lock) return _checkouts.GetValueOrDefault(id);
    }
}
