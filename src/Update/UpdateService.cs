using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Windows.Threading;
using Fenvoria.Logging;

namespace Fenvoria.Update;

/// <summary>
/// Shared observable state for the in-app updater. Polls the release-manifest
/// endpoint, exposes "is a newer version available?" to UI surfaces (sidebar
/// Updates page, tray menu "Check for Updates…").
///
/// <para>Network calls are best-effort: failures (offline, DNS, manifest still
/// placeholder) are swallowed and surfaced through <see cref="State"/> +
/// <see cref="LastError"/>, never thrown. UI binds to the service, not the call
/// site.</para>
/// </summary>
public sealed class UpdateService
{
    // /api/release is the one stable-across-releases URL.
    // Override with FENVORIA_UPDATE_MANIFEST_URL="http://127.0.0.1:5080/api/release" to use a feed on this machine.
    private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("FENVORIA_UPDATE_MANIFEST_URL")
        ?? "https://updates.example/api/release";
    private const string UserAgent = "Fenvoria-Updater/1.0";

    public enum CheckState
    {
        // Initial / not yet checked.
        Unknown,
        /// <summary>Probe in flight.</summary>
        Checking,
        /// <summary>Manifest version equal to or older than installed.</summary>
        UpToDate,
        /// <summary>Manifest version newer than installed; update available.</summary>
        UpdateAvailable,
        /// <summary>Last probe failed; <see cref="LastError"/> populated.</summary>
        Failed
    }

    public static UpdateService Shared { get; } = new();

    private readonly object _lock = new();
    private CheckState _state = CheckState.Unknown;
    private ReleaseManifest? _latest;
    private DateTime? _lastCheckedAt;
    private string? _lastError;
    // Coalesce overlapping checks: the periodic check and the Settings
    // "Check for updates" button can both call CheckAsync(). Without this
    // each kicks its own CheckCoreAsync in parallel and whichever finishes
    // LAST wins _state/_latest.
    private Task? _pendingCheck;

    public event Action? Changed;

    public CheckState State { get { lock (_lock) return _state; } }
    public ReleaseManifest? Latest { get { lock (_lock) return _latest; } }
    public DateTime? LastCheckedAt { get { lock (_lock) return _lastCheckedAt; } }
    public string? LastError { get { lock (_lock) return _lastError; } }

    public string CurrentVersion { get; } = ResolveCurrentVersion();

    public bool HasUpdate
    {
        get
        {
            lock (_lock)
            {
                if (_state != CheckState.UpdateAvailable) return false;
                if (_latest is null) return false;
                return CompareVersions(_latest.Version, CurrentVersion) > 0;
            }
        }
    }

    private UpdateService()
    {
    }

    /// <summary>
    /// Kick off a network probe. Single-flight: a call that arrives while a
    /// probe is already running returns that SAME in-flight task instead of
    /// starting a parallel one.
    /// </summary>
    public Task CheckAsync(CancellationToken ct = default)
    {
        Task task;
        lock (_lock)
        {
            // A caller that joins an in-flight probe gets that probe's task, which keeps the first
            // caller's token; its own token is ignored.
            if (_pendingCheck is { IsCompleted: false }) return _pendingCheck;
            _state = CheckState.Checking;
            _lastError = null;
            task = _pendingCheck = CheckCoreAsync(ct);
        }
        // Raised outside the lock, so handlers never run while _lock is held.
        Raise();
        return task;
    }

    private async Task CheckCoreAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            // Asks caches and proxies not to serve a stale manifest.
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Fail($"HTTP {(int)resp.StatusCode}");
                return;
            }
            var body = await resp.Content.ReadFromJsonAsync<ReleaseManifest>(ct).ConfigureAwait(false);
            if (body is null || string.IsNullOrEmpty(body.Version) || string.IsNullOrEmpty(body.DownloadUrl))
            {
                Fail("manifest missing version/downloadUrl");
                return;
            }
            // Placeholder-sha guard: never offer an update from a manifest
            // whose checksum is missing or all zeros.
            if (string.IsNullOrEmpty(body.Sha256) || body.Sha256 == new string('0', 64))
            {
                Fail("manifest is a placeholder");
                return;
            }
            lock (_lock)
            {
                _latest = body;
                _lastCheckedAt = DateTime.UtcNow;
                _state = CompareVersions(body.Version, CurrentVersion) > 0
                    ? CheckState.UpdateAvailable
                    : CheckState.UpToDate;
                _lastError = null;
            }
            Log.Info($"UpdateService: latest={body.Version} current={CurrentVersion} state={_state}");
            Raise();
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller-cancelled (app shutdown).
            Fail("cancelled");
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private void Fail(string message)
    {
        Log.Warn("UpdateService.CheckAsync failed: " + message);
        lock (_lock)
        {
            _state = CheckState.Failed;
            _lastError = message;
            // The check time is recorded on failure too, so it reflects the last attempt, not the
            // last success.
            _lastCheckedAt = DateTime.UtcNow;
        }
        Raise();
    }

    // Always marshal `Changed` to the UI dispatcher. Subscribers are UI-bound
    // and touch DispatcherObjects directly in the handler, while checks may
    // complete on a thread-pool thread.
    private void Raise()
    {
        // With no subscribers (as in tests) nothing runs, and WPF, which may be absent there, is
        // never loaded.
        if (Changed is null) return;
        RaiseOnDispatcher();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RaiseOnDispatcher()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF Application (for example in tests), or when already on the UI thread,
        // handlers run synchronously. Otherwise BeginInvoke queues them without blocking the
        // calling thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Changed?.Invoke();
        }
        else
        {
            dispatcher.BeginInvoke((Action)(() => Changed?.Invoke()));
        }
    }

    // MAJOR.MINOR.PATCH of the executing assembly; PATCH is kept even when 0.
    private static string ResolveCurrentVersion()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Falling back to "0.0.0" means any manifest version above 0.0.0 is reported as an
            // update.
            if (v is null) return "0.0.0";
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// A single static client is reused for every probe. The pooled-connection lifetime makes
    /// connections get recreated, so DNS changes are picked up.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Compares numerically, part by part, so "1.10.0" is newer than "1.9.5". Pre-release suffixes
    /// are dropped, so "1.2.3-beta" equals "1.2.3".
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var av = ParseSemver(a);
        var bv = ParseSemver(b);
        for (var i = 0; i < 3; i++)
        {
            if (av[i] != bv[i]) return av[i].CompareTo(bv[i]);
        }
        return 0;
    }

    /// <summary>
    /// Strips any leading "v"/"V", splits on '.' and '-', and keeps the leading digits of the first
    /// three parts. Missing or non-numeric parts become 0, so "v1.2.3-beta" gives [1,2,3], "1.2"
    /// gives [1,2,0] and "1.2-rc1" gives [1,2,0].
    /// </summary>
    private static int[] ParseSemver(string? s)
    {
        var str = (s ?? "").TrimStart('v', 'V');
        var parts = str.Split('.', '-');
        var result = new int[3];
        for (var i = 0; i < 3 && i < parts.Length; i++)
        {
            int.TryParse(new string(parts[i].TakeWhile(char.IsDigit).ToArray()), out result[i]);
        }
        return result;
    }
}
