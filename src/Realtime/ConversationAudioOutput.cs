using System.Threading;
using Fenvoria.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Fenvoria.Realtime;

/// <summary>
/// Writes the model's 24 kHz mono PCM to the selected render endpoint (VB-Cable) and,
/// optionally, loops it back through a capture device to the default speakers (monitor).
/// All public methods are thread-safe: callers (audio receive, playback bridge) may be on
/// different threads than <see cref="Start" />/<see cref="Stop" />.
/// </summary>
public sealed class ConversationAudioOutput : IDisposable
{
    private const int ModelSampleRate = 24000;

    private MMDevice? _cableDevice;
    private BufferedWaveProvider? _cableBuffer;
    private WasapiPlayer? _cableOut;          // shared-mode event-sync player (resamples to the cable mix format)

    private MMDevice? _monCapDevice;
    private WasapiRecorder? _monRec;          // captures "CABLE Output" → raw handler → monitor buffer
    private BufferedWaveProvider? _monBuffer;
    private WaveOut? _monOut;

    private bool _monitor;
    private bool _started;
    private bool _disposed;
    private readonly object _lock = new();

    /// <summary>
    /// Raised when the audio pipeline dies (cable removed/replaced, driver crash) on a
    /// background thread. Subscribers must marshal to the UI themselves.
    /// </summary>
    public event Action<string>? Failed;

    public ConversationAudioOutput(bool monitorEnabled)
    {
        _monitor = monitorEnabled;
    }

    /// <summary>Toggle the speaker monitor at any time (persists nothing; the caller does).</summary>
    public bool MonitorEnabled
    {
        get { lock (_lock) return _monitor; }
        set
        {
            lock (_lock)
            {
                // Setting the current value again does nothing, so repeated toggles never restart
                // a running monitor.
                if (_monitor == value) return;
                _monitor = value;
                // Before Start or after Dispose only the flag changes; Start reads it later and
                // opens the monitor then.
                if (!_started || _disposed) return;
                if (value) StartMonitorLocked();
                else StopMonitorLocked();
            }
        }
    }

    /// <summary>
    /// Open the cable output (and the monitor, if enabled). Returns false — and logs,
    /// without throwing — if the cable endpoint is not installed or cannot be opened.
    /// </summary>
    public bool Start()
    {
        lock (_lock)
        {
            // A second Start while running returns true without reopening anything; after Dispose
            // it returns false.
            if (_disposed || _started) return _started;

            _cableDevice = VirtualMicDevice.TryResolve();
            if (_cableDevice is null)
            {
                Log.Warn("ConversationAudioOutput: virtual mic render endpoint not found — cannot start");
                return false;
            }

            // Self-check: log the cable's real mix format so a mismatched install is
            // visible next to the shared-mode resampling path. Best-effort; never blocks startup.
            try
            {
                using AudioClient probe = _cableDevice.CreateAudioClient();
                WaveFormat mix = probe.MixFormat;
                Log.Info($"ConversationAudioOutput: cable self-check — '{_cableDevice.FriendlyName}' mix=" +
                         $"{mix.SampleRate}Hz {mix.Channels}ch {mix.BitsPerSample}bit " +
                         $"{mix.Encoding} (24k mono → shared-mode resampled)");
            }
            catch (Exception fmtEx)
            {
                Log.Warn("ConversationAudioOutput: cable self-check could not read mix format: " + fmtEx.Message);
            }

            try
            {
                // We write into the shared-mode cable mix via WasapiPlayer, which resamples +
                // converts. We feed 24 kHz 16-bit mono PCM.
                _cableBuffer = new BufferedWaveProvider(new WaveFormat(ModelSampleRate, 16, 1),
                                                        TimeSpan.FromSeconds(8))
                {
                    DiscardOnBufferOverflow = true
                };

                // Shared mode + event sync at 200 ms latency.
                _cableOut = new WasapiPlayerBuilder()
                    .WithDevice(_cableDevice)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLatency(200)
                    .Build();
                // The handler is attached before Play so a failure right at start is still
                // reported through Failed.
                _cableOut.PlaybackStopped += OnCablePlaybackStopped;
                _cableOut.Init(_cableBuffer);
                _cableOut.Play();

                _started = true;
                Log.Info($"ConversationAudioOutput: started (24k mono → '{_cableDevice.FriendlyName}', " +
                         $"monitor={_monitor})");

                // A monitor failure is caught inside StartMonitorLocked, so Start still returns
                // true with the cable running.
                if (_monitor) StartMonitorLocked();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("ConversationAudioOutput: start failed: " + ex.GetType().Name + ": " + ex.Message);
                // Releases whatever was opened before the throw, including the resolved device, so
                // a later Start begins from nothing.
                CleanupLocked();
                return false;
            }
        }
    }

    /// <summary>Append model audio (24 kHz mono PCM16) to the cable buffer. No-op if stopped/empty.</summary>
    public void Enqueue(byte[] pcm)
    {
        if (pcm == null || pcm.Length == 0) return;

        lock (_lock)
        {
            // Audio that arrives before Start or after Stop is discarded, not held for the next
            // session.
            if (!_started) return;
            try
            {
                _cableBuffer?.AddSamples(pcm, 0, pcm.Length);
                // The monitor buffer is fed by the captured "CABLE Output" stream (OnMonitorData),
                // not by the raw model audio.
            }
            catch (Exception ex)
            {
                Log.Warn("ConversationAudioOutput: cable enqueue failed: " + ex.Message);
            }
        }
    }

    private void StartMonitorLocked()
    {
        // The recorder field marks the monitor as running; a second call leaves the open one
        // alone.
        if (_monRec is not null) return;

        try
        {
            // Tap the same render mix the cable is written from: the capture half of
            // "CABLE Output".
            _monCapDevice = VirtualMicDevice.TryResolveCaptureOutput();
            if (_monCapDevice is null)
            {
                Log.Warn("ConversationAudioOutput: monitor — CABLE Output capture endpoint not found; monitor unavailable");
                return;
            }

            _monRec = new WasapiRecorderBuilder()
                .WithDevice(_monCapDevice)
                .WithSharedMode()
                .WithFormat(new WaveFormat(ModelSampleRate, 16, 1))
                .Build();
            _monBuffer = new BufferedWaveProvider(new WaveFormat(ModelSampleRate, 16, 1),
                                                  TimeSpan.FromSeconds(8))
            {
                DiscardOnBufferOverflow = true
            };
            _monRec.DataAvailable += OnMonitorData;
            _monOut = new WaveOut();
            _monOut.Init(_monBuffer);
            // Recording starts before playback so WaveOut begins reading a buffer that is already
            // being filled.
            _monRec.StartRecording();
            _monOut.Play();

            Log.Info("ConversationAudioOutput: monitor ON (tap CABLE Output → default device)");
        }
        catch (Exception ex)
        {
            // Monitor is best-effort: a failure here never kills the cable path.
            Log.Warn("ConversationAudioOutput: monitor start failed: " + ex.Message);
            // Tears down any half-built monitor so a later enable can try again; the null recorder
            // check would otherwise block a retry.
            StopMonitorLocked();
        }
    }

    // ---- Monitor capture → WaveOut playback. ----
    private void OnMonitorData(System.ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        // Runs on the capture thread without the lock; reading the field once means a concurrent
        // StopMonitorLocked can only null it for later callbacks, not during this one.
        BufferedWaveProvider? buf = _monBuffer;
        if (buf is null || buffer.Length == 0) return;
        try
        {
            // Copy into the buffer (AddSamples takes a byte[]); the span is not kept.
            buf.AddSamples(buffer.ToArray(), 0, buffer.Length);
        }
        catch
        {
            // A dropped monitor chunk is harmless — never surface it.
        }
    }

    // Caller holds _lock.
    private void StopMonitorLocked()
    {
        if (_monRec is not null)
        {
            // The handler is detached before stopping so no late callback writes into a buffer
            // being dropped.
            try { _monRec.DataAvailable -= OnMonitorData; } catch { }
            try { _monRec.StopRecording(); } catch { }
            try { _monRec.Dispose(); } catch { }
            _monRec = null;
        }
        if (_monOut is not null)
        {
            try { _monOut.Stop(); } catch { }
            try { _monOut.Dispose(); } catch { }
            _monOut = null;
        }
        if (_monCapDevice is not null)
        {
            try { _monCapDevice.Dispose(); } catch { }
            _monCapDevice = null;
        }
        _monBuffer = null;
        Log.Info("ConversationAudioOutput: monitor OFF");
    }

    private void OnCablePlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Read without the lock; after Dispose a stop event is ignored so subscribers are not told
        // about an intentional shutdown.
        if (_disposed) return;
        if (e.Exception is not null)
        {
            // A dead pipeline (cable removed/replaced, driver loss) is logged and raised
            // through Failed so subscribers learn the output is silent.
            Log.Warn("ConversationAudioOutput: cable playback stopped with exception: " +
                     e.Exception.GetType().Name + ": " + e.Exception.Message);
            // A throwing subscriber is swallowed because this runs on the player's thread and an
            // escape there would stop reporting.
            try { Failed?.Invoke("virtual_mic_lost"); } catch { }
        }
        // Normal stop is not reported.
    }

    // ---- Tear-down. ----

    /// <summary>Stop playback and release devices. Safe to call multiple times.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            CleanupLocked();
        }
    }

    // Caller holds _lock.
    private void CleanupLocked()
    {
        // The monitor captures the cable's output, so it is shut down before the cable player it
        // taps.
        StopMonitorLocked();

        if (_cableOut is not null)
        {
            // Unsubscribing before Stop keeps our own stop from being raised as a failure.
            try { _cableOut.PlaybackStopped -= OnCablePlaybackStopped; } catch { }
            try { _cableOut.Stop(); } catch { }
            try { _cableOut.Dispose(); } catch { }
            _cableOut = null;
        }
        _cableBuffer = null;
        if (_cableDevice is not null)
        {
            try { _cableDevice.Dispose(); } catch { }
            _cableDevice = null;
        }

        // The flag is cleared last so a repeated Stop, or a cleanup after a failed Start, logs
        // "stopped" only when a start had succeeded.
        if (_started)
        {
            _started = false;
            Log.Info("ConversationAudioOutput: stopped");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Setting the flag inside the lock makes Dispose run cleanup only once, and any later
            // Start or monitor toggle then does nothing.
            _disposed = true;
            CleanupLocked();
        }
    }
}
