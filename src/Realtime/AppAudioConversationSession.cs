using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvoria.Realtime;

/// <summary>
/// App Audio Conversation: live translation for a call. Captures the user's microphone, streams it
/// to the realtime translation session and plays the translated audio to the virtual output so the
/// call and/or speakers hear the translation.
///
/// One direction only: microphone → translation → output.
/// </summary>
public sealed class AppAudioConversationSession : IDisposable
{
    private readonly string _micDeviceId;
    private readonly string _targetLanguageIso;

    private AppAudioRealtimeSession? _live;
    private ConversationMicCapture? _cap;
    private ConversationAudioOutput? _out;
    private CancellationTokenSource? _cts;
    private int _active;
    private bool _ended;
    private int _started;
    private System.Threading.Timer? _startWatchdog;
    // Startup grace: how long a connection may take to reach Started before the session fails.
    private const int StartGraceMs = 20000;

    // Monitor setting: applied to the output at Start; changes while running update the output immediately.
    private bool _pendingMonitor;
    public bool MonitorEnabled
    {
        // Before Start, and after Stop clears the output, this reports the stored setting.
        get => _out?.MonitorEnabled ?? _pendingMonitor;
        set { _pendingMonitor = value; var o = _out; if (o != null) o.MonitorEnabled = value; }
    }

    public event Action? Started;
    public event Action<string>? Failed;
    public event Action? Ended;
    /// <summary>Translation WebSocket dropped and is reconnecting.</summary>
    public event Action? Reconnecting;
    /// <summary>Reconnected — translation continues.</summary>
    public event Action? Resumed;
    /// <summary>
    /// Speak-but-no-output detector. Fires at most once per session when the mic has had clear
    /// speech recently while NO translated audio has been received for more than
    /// <see cref="NoOutThresholdMs"/>. A likely cause is a target language equal to the spoken one.
    /// </summary>
    public event Action? NoTranslationOutput;
    /// <summary>
    /// Throttled mirror of the translated-output level (0..1) for USER INDICATORS. Pushed ~every
    /// 150 ms when the session runs — INCLUDING silence (so a level bar decays to 0 rather than
    /// freezing on the last value). Indicators only — NEVER feed capture/monitor/mix.
    /// </summary>
    public event Action<double>? OutputLevel;

    public bool IsActive => Volatile.Read(ref _active) == 1;

    /// <param name="micDeviceId">WASAPI endpoint id, or null for the DEFAULT capture/mic device.</param>
    public AppAudioConversationSession(string? micDeviceId, string targetLanguageIso, bool monitorEnabled)
    {
        _micDeviceId = micDeviceId;
        _targetLanguageIso = targetLanguageIso;
        _pendingMonitor = monitorEnabled;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Only the first caller moves _active from 0 to 1; any later call returns at once and does
        // not rebuild the components while a session is running.
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0) return;
        // Reset for each start so that Ended can be raised again for this run, and the startup
        // watchdog and the no-output latch watch this run afresh.
        _ended = false;
        Volatile.Write(ref _started, 0);
        Volatile.Write(ref _noOutFired, 0);
        // The previous run's source, cancelled by its stop, is released before it is replaced.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _live = new AppAudioRealtimeSession(_targetLanguageIso, subtitlesEnabled: false); // playback via the virtual sink only
        _cap = new ConversationMicCapture();
        _out = new ConversationAudioOutput(_pendingMonitor); // apply the pre-Start monitor setting at construction

        _live.Ready += OnLiveReady;
        _live.TranslatedAudio += OnTranslatedAudio;
        _live.Failed += reason => FailAndStop(reason);
        // The live session closing on its own ends this session too; StopAsync raises Ended.
        _live.Closed += () => { _ = StopAsync(); };
        // Surface the brief drop / resume so the UI can show "Reconnecting…".
        _live.Reconnecting += () => { try { Reconnecting?.Invoke(); } catch { } };
        _live.Resumed += () => { try { Resumed?.Invoke(); } catch { } };
        _cap.Failed += reason => FailAndStop(reason);
        _cap.PcmChunk += OnPcmChunk;
        _out.Failed += reason => FailAndStop(reason);

        await _live.StartAsync(_cts.Token).ConfigureAwait(false);
        if (IsActive)
        {
            Logging.Log.Info("AppAudioConversationSession: connecting");
            // Startup watchdog: fails the session ONLY if it still hasn't reached Started (i.e.
            // OnLiveReady → capture streaming) within StartGraceMs. Cleared the moment Started fires.
            _startWatchdog = new System.Threading.Timer(_ =>
            {
                // Both checks run on a timer thread. A session that was stopped or has already
                // streamed audio is left untouched, even if Dispose raced with the callback.
                if (IsActive && Volatile.Read(ref _started) == 0)
                {
                    Logging.Log.Warn($"AppAudioConversationSession: startup watchdog fired ({StartGraceMs}ms, never reached Started)");
                    FailAndStop("connect_failed");
                }
            }, null, StartGraceMs, System.Threading.Timeout.Infinite);
        }
    }

    /// <summary>Stop the startup watchdog (called on Started). Idempotent.</summary>
    private void DisposeStartWatchdog()
    {
        var wd = _startWatchdog;
        _startWatchdog = null;
        try { wd?.Dispose(); } catch { }
    }

    private async void OnLiveReady()
    {
        // Ready may arrive after a stop has already cleared the components. In that case nothing
        // is started.
        var cap = _cap;
        if (!IsActive || cap == null) return;
        // The output is checked before the mic is opened, so a missing virtual sink never leaves
        // the microphone capturing.
        if (_out == null || !_out.Start()) { FailAndStop("virtual_mic_unavailable"); return; }
        if (!await cap.StartAsync(_micDeviceId).ConfigureAwait(false)) { FailAndStop("mic_unavailable"); return; }
        // A stop during the start has already torn the session down: the capture it opened is
        // released and neither the detect timer nor Started follows.
        if (!IsActive) { cap.Dispose(); return; }
        Volatile.Write(ref _started, 1);
        // Started reached → clear the startup watchdog.
        DisposeStartWatchdog();
        // Both timestamps start at "now". If _lastXlatMs stayed 0, the first tick would already
        // see more than 7000 ms of silence and could fire the detector at once.
        var now = Environment.TickCount64; _lastMicSpeechMs = now; _lastXlatMs = now;
        _detectTimer = new System.Threading.Timer(_ => DetectTick(), null, 150, 150); // mirror translated level ~150ms
        Logging.Log.Info("AppAudioConversationSession: capture streaming");
        Started?.Invoke();
    }

    // ---- NoTranslationOutput detector -------------------------------------
    // Fires when the mic had clear speech recently but no translated audio arrived for longer than
    // NoOutThresholdMs. Single latch per session; don't flap.
    private const double SpeechRms = 0.010;        // clear-speech threshold on int16 normalised RMS
    private const double XlatRms = 0.010;          // translated-has-audio threshold (same scale)
    private const int SpeechRecentMs = 1500;       // "mic is speaking right now" window
    private const int NoOutThresholdMs = 7000;     // speaking + no translated audio for longer than this → fire
    
    // Output level mirror (indicator only): map a translated-audio RMS to 0..1 against a 0.10
    // full scale. Decays each tick so the bar goes to 0 in silence.
    private const double LevelFullScaleRms = 0.10;
    private long _lastMicSpeechMs;   // last time mic RMS ≥ SpeechRms (user is speaking)
    private long _lastXlatMs;        // last time any translated chunk had RMS ≥ XlatRms (non-silent)
    private int _noOutFired;         // Interlocked one-shot latch
    private double _outLevel;        // decaying translated-output level mirrored via OutputLevel
    private System.Threading.Timer? _detectTimer;

    private void OnTranslatedAudio(byte[] pcm)
    {
        try { _out?.Enqueue(pcm); } catch { }
        var r = Rms16(pcm);
        if (r >= XlatRms) _lastXlatMs = Environment.TickCount64;
        // Mirror a decaying level for the indicator (the playback path is unchanged).
        var lv = r / LevelFullScaleRms; if (lv > 1d) lv = 1d;
        // Keeps the peak level seen between ticks. DetectTick then decays it, so a short loud
        // chunk still shows on the bar.
        if (lv > _outLevel) _outLevel = lv;
    }

    private void DetectTick()
    {
        if (Volatile.Read(ref _started) == 0 || !IsActive) return;
        // Decay the level bar to 0 in silence + push throttled (~every 150 ms).
        _outLevel *= 0.78; if (_outLevel < 0.0008) _outLevel = 0d;
        try { OutputLevel?.Invoke(_outLevel); } catch { }
        // Once the latch is set, later ticks only push the level.
        if (Volatile.Read(ref _noOutFired) != 0) return;
        var now = Environment.TickCount64;
        bool speakingRecent = (now - _lastMicSpeechMs) < SpeechRecentMs;
        // Example: the mic last spoke 1000 ms ago (under 1500) and the last non-silent translation
        // was 8000 ms ago (over 7000), so the detector fires.
        bool silentLonger = (now - _lastXlatMs) > NoOutThresholdMs;
        // The compare-exchange lets at most one tick raise NoTranslationOutput per session.
        if (speakingRecent && silentLonger && Interlocked.CompareExchange(ref _noOutFired, 1, 0) == 0)
        {
            Logging.Log.Warn($"AppAudioConversationSession: speak-but-no-output ≥{NoOutThresholdMs}ms — likely target≈spoken language");
            try { NoTranslationOutput?.Invoke(); } catch { }
        }
    }

    private static double Rms16(byte[] pcm)
    {
        if (pcm == null || pcm.Length < 2) return 0;
        // Counts whole 16-bit samples. A trailing odd byte is skipped by the loop and left out of
        // the count.
        long n = pcm.Length / 2;
        double sum = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // Little-endian sample. The cast to short restores the sign, so 0xFF,0xFF reads as -1.
            short s = (short)(pcm[i] | (pcm[i + 1] << 8));
            sum += (double)s * s;
        }
        // Normalised to full scale. Example: a constant ±328 signal gives about 0.010, which is
        // the speech and translation threshold.
        return Math.Sqrt(sum / n) / 32768.0;
    }

    private async void OnPcmChunk(byte[] pcm)
    {
        var live = _live;
        if (live == null || !IsActive) return;
        // Only chunks at or above SpeechRms count as speaking. Quiet room noise does not refresh
        // the timestamp.
        if (Rms16(pcm) >= SpeechRms) _lastMicSpeechMs = Environment.TickCount64;
        // A failed send is logged and dropped. Capture keeps going, and the next chunk is sent as
        // usual.
        try { await live.SendAudioAsync(pcm).ConfigureAwait(false); }
        catch (Exception ex) { Logging.Log.Warn("AppAudioConversationSession send: " + ex.Message); }
    }

    private void FailAndStop(string reason)
    {
        // After the session has stopped, later failures from any component are ignored and do not
        // raise Failed.
        if (!IsActive) return;
        Logging.Log.Warn("AppAudioConversationSession failed: " + reason);
        Failed?.Invoke(reason);
        // Not awaited because failures arrive on component callbacks. StopAsync does the teardown
        // in the background.
        _ = StopAsync();
    }

    private void DisposeDetectTimer()
    {
        var t = _detectTimer;
        _detectTimer = null;
        try { t?.Dispose(); } catch { }
    }

    public async Task StopAsync()
    {
        // Tear the startup watchdog down on EVERY stop path (manual, failure, natural
        // Ended) so it can't fire after the session is already gone.
        DisposeStartWatchdog();
        DisposeDetectTimer();
        // The exchange makes the teardown below run only for the caller that flips _active from 1
        // to 0. Other callers only make sure Ended has been raised.
        if (Interlocked.Exchange(ref _active, 0) == 0) { EndOnce(); return; }
        try { _cts?.Cancel(); } catch { }
        try { _cap?.Stop(); } catch { }
        // Capture is stopped before the live session, so no new chunks are sent while it closes.
        // The output is stopped last, after the final translated audio.
        try { if (_live != null) await _live.StopAsync().ConfigureAwait(false); } catch { }
        try { _out?.Stop(); } catch { }
        // Fields are cleared so that late callbacks, such as OnPcmChunk or OnLiveReady, see null
        // and return.
        _cap?.Dispose(); _live?.Dispose(); _out?.Dispose();
        _cap = null; _live = null; _out = null;
        Logging.Log.Info("AppAudioConversationSession: stopped");
        EndOnce();
    }

    private void EndOnce()
    {
        // Ended is raised once per start, whether it comes from StopAsync or from the live session
        // closing.
        if (_ended) return;
        _ended = true;
        Ended?.Invoke();
    }

    public void Dispose()
    {
        DisposeStartWatchdog();
        DisposeDetectTimer();
        try { _cts?.Cancel(); } catch { }
        try { _cap?.Dispose(); } catch { }
        try { _live?.Dispose(); } catch { }
        try { _out?.Dispose(); } catch { }
        _cts?.Dispose();
    }
}
