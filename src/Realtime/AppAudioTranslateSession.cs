/*
 * Translates one process's audio in real time: a capture object feeds PCM chunks into a realtime
 * session, whose translated audio is queued into a player and whose subtitle text is raised again.
 * StartAsync wires the events, starts the live session and arms a watchdog. Capture and playback
 * begin only once the live session reports ready, and Started follows when both run. Failures from
 * the live session, capture, player start or watchdog go through FailAndStop, which raises Failed
 * and then StopAsync. The _active flag gates every path, and Ended is raised at most once per run.
 */
#nullable disable
using System;
using System.Threading;
using System.Threading.Tasks;
using Fenvoria.Logging;

namespace Fenvoria.Realtime;

public sealed class AppAudioTranslateSession : IDisposable
{
    private readonly uint _processId;
    private readonly string _targetLanguageIso;
    private readonly bool _subtitles;
    private AppAudioRealtimeSession _live;
    private AppAudioCapture _cap;
    private AppAudioPlayer _player;
    private CancellationTokenSource _cts;
    /// <summary>
    /// 1 while running and 0 otherwise; it is swapped atomically, so only one StartAsync proceeds
    /// and only one StopAsync tears down.
    /// </summary>
    private int _active;

    /// <summary>
    /// Keeps the volume while no player exists, so a value set before StartAsync is applied to the
    /// player it creates.
    /// </summary>
    private float _pendingVolume = 1.0f;
    public float TranslationVolume
    {
        get => _player?.Volume ?? _pendingVolume;
        set
        {
            _pendingVolume = value;
            var p = _player;
            if (p != null) p.Volume = value;
        }
    }

    private bool _ended;

    /// <summary>
    /// Set to 1 once OnLiveReady has started both player and capture; the watchdog reads it to
    /// decide whether startup stalled.
    /// </summary>
    private int _started;

    private Timer _startWatchdog;
    /// <summary>
    /// Started must be reached within this many milliseconds after the live session's start
    /// returns, or the session fails with connect_failed.
    /// </summary>
    private const int StartGraceMs = 20_000;

    public event Action Started;

    public event Action Downgraded;

    public event Action<string> SubtitleDelta;

    public event Action<string> SubtitleFinalized;

    public event Action<string> Failed;

    public event Action Ended;

    public event Action Reconnecting;

    public event Action Resumed;

    public bool IsActive => Volatile.Read(ref _active) == 1;

    public AppAudioTranslateSession(uint processId, string targetLanguageIso, bool subtitlesEnabled)
    {
        _processId = processId;
        _targetLanguageIso = targetLanguageIso;
        _subtitles = subtitlesEnabled;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A call while already active returns at once without rewiring anything.
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0) return;
        // Reset so a restarted session can raise Ended again and its startup watchdog can fire.
        _ended = false;
        Volatile.Write(ref _started, 0);
        // The previous run's source, cancelled by its stop, is released before it is replaced.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _live = new AppAudioRealtimeSession(_targetLanguageIso, _subtitles);
        _cap = new AppAudioCapture();
        _player = new AppAudioPlayer { Volume = _pendingVolume };

        _live.Ready += OnLiveReady;
        // Handlers read the fields through null checks, so audio arriving after StopAsync has
        // cleared the player is dropped.
        _live.TranslatedAudio += pcm => _player?.Enqueue(pcm);
        _live.SubtitleDelta += t => SubtitleDelta?.Invoke(t);
        _live.SubtitleFinalized += t => SubtitleFinalized?.Invoke(t);
        _live.Failed += reason => FailAndStop(reason);
        // The live session closing on its own ends this session too; StopAsync raises Ended.
        _live.Closed += () => { _ = StopAsync(); };
        // Exceptions from subscribers are swallowed so they cannot break the live session's or the
        // capture's event flow.
        _live.Reconnecting += () => { try { Reconnecting?.Invoke(); } catch { } };
        _live.Resumed += () => { try { Resumed?.Invoke(); } catch { } };
        _cap.DowngradedToSystemLoopback += () => { try { Downgraded?.Invoke(); } catch { } };
        _cap.Failed += reason => FailAndStop(reason);
        _cap.PcmChunk += OnPcmChunk;

        await _live.StartAsync(_cts.Token).ConfigureAwait(false);
        // A failure during the awaited start has already cleared _active, so no watchdog is armed
        // for a dead session.
        if (IsActive)
        {
            Log.Info("AppAudioTranslateSession: connecting");

            // A one-shot timer: the period is Timeout.Infinite, so the callback runs at most once.
            _startWatchdog = new Timer(
                _ =>
                {
                    if (IsActive && Volatile.Read(ref _started) == 0)
                    {
                        Log.Warn(
                            "AppAudioTranslateSession: startup watchdog " +
                            $"fired ({StartGraceMs}ms, never reached Started)");
                        FailAndStop("connect_failed");
                    }
                },
                null, StartGraceMs, Timeout.Infinite);
        }
    }

    private void DisposeStartWatchdog()
    {
        // The field is cleared before disposal; any exception from disposing is ignored.
        var w = _startWatchdog;
        _startWatchdog = null;
        try { w?.Dispose(); } catch { }
    }

    /// <summary>
    /// The player starts before capture, and each failure reports its own reason. The cap snapshot
    /// guards against StopAsync clearing the field mid-await.
    /// </summary>
    private async void OnLiveReady()
    {
        var cap = _cap;
        if (!IsActive || cap == null) return;
        if (_player == null || !_player.Start())
        {
            FailAndStop("app_audio_output_error");
            return;
        }
        if (!await cap.StartAsync(_processId).ConfigureAwait(false))
        {
            FailAndStop("app_audio_unavailable");
            return;
        }
        // A stop during the start has already torn the session down: the capture it opened is
        // released and Started is not raised.
        if (!IsActive) { cap.Dispose(); return; }
        Volatile.Write(ref _started, 1);
        DisposeStartWatchdog();
        Log.Info(
            $"AppAudioTranslateSession: capture streaming " +
            $"(system={cap.IsSystemLoopback})");
        Started?.Invoke();
    }

    /// <summary>
    /// Send errors are only logged; one lost chunk does not stop the session.
    /// </summary>
    private async void OnPcmChunk(byte[] pcm)
    {
        var live = _live;
        if (live == null || !IsActive) return;
        try
        {
            await live.SendAudioAsync(pcm).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("AppAudioTranslateSession send: " + ex.Message);
        }
    }

    private void FailAndStop(string reason)
    {
        // A failure reported after the session has stopped raises no Failed event.
        if (!IsActive) return;
        Log.Warn("AppAudioTranslateSession failed: " + reason);
        Failed?.Invoke(reason);
        _ = StopAsync();
    }

    public async Task StopAsync()
    {
        DisposeStartWatchdog();
        // Only the caller that flips _active from 1 to 0 tears down. A call on an inactive session
        // just raises Ended if it has not been raised yet.
        if (Interlocked.Exchange(ref _active, 0) == 0)
        {
            EndOnce();
            return;
        }

        // Cancellation and stopping capture come first so no new chunks are sent while the live
        // session is awaited to stop. Playback stops last.
        try { _cts?.Cancel(); } catch { }
        try { _cap?.Stop(); } catch { }
        try
        {
            if (_live != null)
                await _live.StopAsync().ConfigureAwait(false);
        }
        catch { }
        try { _player?.Stop(); } catch { }
        _cap?.Dispose();
        _live?.Dispose();
        _player?.Dispose();
        _cap = null;
        _live = null;
        _player = null;
        Log.Info("AppAudioTranslateSession: stopped");
        EndOnce();
    }

    private void EndOnce()
    {
        if (_ended) return;
        _ended = true;
        Ended?.Invoke();
    }

    /// <summary>
    /// Releases resources without raising Ended and without clearing _active.
    /// </summary>
    public void Dispose()
    {
        DisposeStartWatchdog();
        try { _cts?.Cancel(); } catch { }
        try { _cap?.Dispose(); } catch { }
        try { _live?.Dispose(); } catch { }
        try { _player?.Dispose(); } catch { }
        _cts?.Dispose();
    }
}
