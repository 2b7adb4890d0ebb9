using Fenvoria.Logging;
using Fenvoria.Translation;

namespace Fenvoria.Auth;

/// <summary>
/// The app-wide sign-in state: the live session (loaded from auth.json at start-up, set by the
/// email-link sign-in, cleared on sign-out or when the server ends it) and the balance the server
/// last reported. Worker threads call it, so it locks its state and raises <see cref="Changed"/> on
/// whichever thread made the change; the window marshals.
/// </summary>
public sealed class AuthService
{
    public static AuthService Shared { get; } = new();

    private readonly object _lock = new();
    private readonly FirebaseAuthClient _firebase = new();
    private readonly FenvoriaServerClient _server;
    private AuthStore.Session? _session;
    private int? _balance;

    /// <summary>Raised, from any thread, when the session or the balance changes.</summary>
    public event Action? Changed;

    private AuthService()
    {
        _server = new FenvoriaServerClient(_firebase, GetSession, PersistSession, HandleServerSignOut);
    }

    public bool IsSignedIn => GetSession() != null;

    /// <summary>Null until the server has reported it for the current session.</summary>
    public int? Balance
    {
        get { lock (_lock) return _balance; }
    }

    /// <summary>
    /// The live session object: the server client refreshes it in place and then calls
    /// <see cref="PersistSession"/>.
    /// </summary>
    public AuthStore.Session? GetSession()
    {
        lock (_lock) return _session;
    }

    /// <summary>
    /// Saves the session after a refresh. A session signed out while its refresh was in flight
    /// is not written back, so the sign-out sticks across a restart.
    /// </summary>
    public void PersistSession(AuthStore.Session session)
    {
        if (ReferenceEquals(session, GetSession()))
            AuthStore.Save(session);
    }

    /// <summary>
    /// Called once at start-up: takes the saved session and reads its balance in the background.
    /// </summary>
    public void LoadSavedSession()
    {
        var session = AuthStore.Load();
        SetSession(session);
        if (session != null)
            _ = ReadBalanceAsync(session, claimBonus: false);
    }

    /// <summary>
    /// Runs the email-link sign-in, saves the session, then claims the signup bonus in the
    /// background (the server grants it once and answers the balance either way).
    /// </summary>
    public async Task<AuthStore.Session> SignInWithEmailLinkAsync(string email, Action onPendingEmail, CancellationToken ct)
    {
        var session = await EmailLinkSignInFlow.RunAsync(_firebase, email, onPendingEmail, ct).ConfigureAwait(false);
        AuthStore.Save(session);
        SetSession(session);
        Log.Info("Signed in by email link");
        _ = ReadBalanceAsync(session, claimBonus: true);
        return session;
    }

    /// <summary>Deletes auth.json and forgets the session and its balance.</summary>
    public void SignOut()
    {
        AuthStore.Clear();
        SetSession(null);
        Log.Info("Signed out");
    }

    /// <summary>After an HTTP 401 or a rejected refresh token; called from worker threads.</summary>
    public void HandleServerSignOut() => SignOut();

    public void UpdateBalance(int balance)
    {
        lock (_lock) _balance = balance;
        Changed?.Invoke();
    }

    private void SetSession(AuthStore.Session? session)
    {
        lock (_lock)
        {
            _session = session;
            _balance = null;
        }
        Changed?.Invoke();
    }

    private async Task ReadBalanceAsync(AuthStore.Session session, bool claimBonus)
    {
        try
        {
            int balance = claimBonus
                ? (await _server.ClaimSignupBonusAsync().ConfigureAwait(false)).Balance
                : (await _server.GetMySubscriptionAsync().ConfigureAwait(false)).Balance;
            // A reply for a session that was signed out meanwhile is dropped.
            if (ReferenceEquals(session, GetSession()))
                UpdateBalance(balance);
        }
        catch (Exception ex)
        {
            Log.Warn($"Balance read failed (claimBonus={claimBonus}): {ex.Message}");
        }
    }
}
