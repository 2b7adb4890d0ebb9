using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Fenvoria.Realtime;

/// <summary>
/// Captures a target application's audio output and emits 24 kHz mono 16-bit
/// PCM. On builds that support process loopback (build ≥ 20348) the target app
/// is looped back via <see cref="ProcessLoopbackCapture"/> — only the target
/// process's audio is in the stream. On older builds, or if process capture
/// can't be opened, the capture downgrades to a <b>whole-system loopback</b>.
/// </summary>
public sealed class AppAudioCapture : IDisposable
{
    // Locked output shape.
    private const int TargetSampleRate = 24000;
    private const int TargetChannels = 1;
    private const int TargetBitsPerSample = 16;
    // ~200 ms of 24 kHz mono 16-bit = 4800 frames * 2 B = 9600 B.
    private const int ChunkBytes = 9600;

    private readonly object _lifecycleLock = new();

    private volatile bool _stopRequested;
    private int _capturing;       // 0/1 — atomic via Volatile.
    private bool _stopped;

    // ---- Recorder lifecycle (system loopback) ----
    private WasapiRecorder? _recorder;
    private MMDevice? _renderDevice;
    private MMDeviceEnumerator? _enumerator;

    // ---- Process-loopback lifecycle (push delegate) ----
    private ProcessLoopbackCapture? _proc;

    // Scratch buffer for accumulating into 200 ms chunks.
    private readonly byte[] _accum = new byte[ChunkBytes];
    private int _accumLen;

    // Diagnostic watchdog — fires 1.5 s after Start.
    private Timer? _watchdog;
    private Task<bool>? _opening;
    /// <summary>
    /// Long, read through Interlocked, so the watchdog sees a whole value on any platform.
    /// </summary>
    private long _totalBytesCaptured;
    private int _emittedChunks;

    public event Action<byte[]>? PcmChunk;
    public event Action<string>? Failed;

    /// <summary>Fired when process loopback is unavailable or fails to open
    /// and we fall through to whole-system loopback. Raised from a background
    /// thread; consumers must marshal to UI.</summary>
    public event Action? DowngradedToSystemLoopback;

    /// <summary>
    /// Set to 1 when either capture path starts and back to 0 on Stop or on a reported failure.
    /// </summary>
    public bool IsCapturing => Volatile.Read(ref _capturing) != 0;

    /// <summary>True once we've fallen back to whole-system loopback.</summary>
    public bool IsSystemLoopback { get; private set; }

    public async Task<bool> StartAsync(uint processId)
    {
        try
        {
            Task<bool> open;
            lock (_lifecycleLock)
            {
                // A capture already open on either path counts as success, so a repeated start
                // leaves that session running untouched. One that stopped on its own (device
                // removed, process capture failed) is released instead, so this start opens anew.
                if (_recorder != null || _proc != null)
                {
                    if (IsCapturing) return true;
                    Stop();
                }
                // Flags and counters are reset under the lock before the background open, so a
                // capture restarted after Stop begins from zero and is not blocked by the earlier
                // stopped flag.
                _stopRequested = false;
                _stopped = false;
                _accumLen = 0;
                _totalBytesCaptured = 0;
                _emittedChunks = 0;
                IsSystemLoopback = false;
                // The native device open runs on a pool thread; a call that overlaps one still
                // opening joins it instead of opening a second capture.
                open = _opening is { IsCompleted: false }
                    ? _opening
                    : _opening = Task.Run(() => OpenAndStart(processId));
            }

            // ConfigureAwait(false) keeps the continuation off the caller's context, so a UI
            // caller is not blocked by it.
            return await open.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("AppAudioCapture start error: " + ex.Message);
            Failed?.Invoke("app_audio_start_error");
            // Dispose goes through Stop, which tears down whatever part of the open had already
            // been published.
            Dispose();
            return false;
        }
    }

    // =================================================================
    // OpenAndStart → process loopback, falling back to system loopback.
    // =================================================================
    private bool OpenAndStart(uint pid)
    {
        WaveFormat fmt = new(TargetSampleRate, TargetBitsPerSample, TargetChannels);

        // Process-capture path = only when a target process exists AND the
        // OS build supports process-loopback.
        if (pid != 0 && AudioSessionScanner.SupportsProcessLoopback)
        {
            // A failed process open falls through to the whole-system path below, so the caller
            // still gets audio, just from every application.
            if (TryStartProcessLoopback(pid, fmt)) return true;
            // A Stop during the open ends the start here rather than in the whole-system fallback.
            if (_stopRequested) return false;

            // Process-capture init failed right now.
            Logging.Log.Warn($"AppAudioCapture: process loopback open failed → " +
                $"whole-system loopback fallback");
            RaiseDowngradeOnce();
        }
        else if (pid != 0)
        {
            // OS build does not support process loopback.
            Logging.Log.Info($"AppAudioCapture: OS build {Environment.OSVersion.Version.Build} < {AudioSessionScanner.ProcessLoopbackMinBuild} → " +
                "whole-system loopback");
            RaiseDowngradeOnce();
        }

        // With pid 0 this is the only path tried and no downgrade event is raised, since no single
        // app was asked for.
        return TryStartSystemLoopback(fmt);
    }

    // ---- Process loopback ----

    private bool TryStartProcessLoopback(uint pid, WaveFormat wanted)
    {
        ProcessLoopbackCapture? capture = null;
        try
        {
            capture = new ProcessLoopbackCapture();
            capture.PcmChunk += OnExternalChunk;
            capture.Failed += OnProcLoopbackFailed;

            // On a false return the handlers are removed before disposing, so the discarded
            // capture cannot call back into this instance.
            if (!capture.Start(pid))
            {
                capture.PcmChunk -= OnExternalChunk;
                capture.Failed -= OnProcLoopbackFailed;
                capture.Dispose();
                return false;
            }

            // Published under the lock so Stop, which swaps fields out under the same lock, sees
            // and tears down this capture. A Stop that ran during the open found nothing; it is
            // re-armed here and run again below so this capture is released.
            bool stoppedDuringOpen;
            lock (_lifecycleLock)
            {
                _proc = capture;
                stoppedDuringOpen = _stopRequested;
                if (stoppedDuringOpen) _stopped = false;
                else Volatile.Write(ref _capturing, 1);
            }
            if (stoppedDuringOpen)
            {
                Stop();
                return false;
            }
            IsSystemLoopback = false;
            Logging.Log.Info($"AppAudioCapture: started — process loopback pid={pid} " +
                "(self-P/Invoke, 24k mono)");
            return true;
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("AppAudioCapture: process-loopback open failed: " +
                ex.GetType().Name + ": " + ex.Message);
            try { capture?.Dispose(); } catch { }
            return false;
        }
    }

    private void OnExternalChunk(byte[] chunk)
    {
        // Process-loopback capture thread — never UI.
        if (_stopRequested) return;

        // Interlocked because the watchdog timer and Stop read this total from other threads.
        Interlocked.Add(ref _totalBytesCaptured, chunk.Length);
        _emittedChunks++;

        try { PcmChunk?.Invoke(chunk); }
        catch { /* swallow — UI may not be subscribed. */ }
    }

    private void OnProcLoopbackFailed(string reason)
    {
        if (_stopRequested || _proc == null) return;
        // A failure reported after Stop was requested is ignored, so a normal shutdown never
        // surfaces as an error; so is one from a start that has not published the capture, since
        // a failed process open falls back to whole-system loopback instead.
        Volatile.Write(ref _capturing, 0);
        try { Failed?.Invoke(reason); } catch { /* swallow. */ }
    }

    // ---- Whole-system loopback on the default render endpoint ----

    private bool TryStartSystemLoopback(WaveFormat wanted)
    {
        MMDeviceEnumerator? enumerator = null;
        MMDevice? renderDevice = null;
        WasapiRecorder? recorder = null;
        try
        {
            enumerator = new MMDeviceEnumerator();
            renderDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (renderDevice == null)
            {
                Logging.Log.Warn("AppAudioCapture: no default render endpoint");
                Failed?.Invoke("app_audio_unavailable");
                CleanupNative(enumerator, renderDevice, recorder);
                return false;
            }

            recorder = new WasapiRecorderBuilder()
                .WithDevice(renderDevice)
                .WithLoopbackCapture()
                .WithSharedMode()
                .WithFormat(wanted)
                .Build();

            // FormatOkOrCleanup already disposed the recorder when it returns false, so it is
            // nulled here and only the device and enumerator are released.
            if (!FormatOkOrCleanup(recorder, "system-loopback"))
            {
                recorder = null;
                CleanupNative(enumerator, renderDevice, null);
                return false;
            }

            IsSystemLoopback = true;
            AttachAndStart(recorder, enumerator, renderDevice, "whole-system loopback (default render)",
                wasSystem: true);
            // False when a Stop during the open released the recorder again in AttachAndStart.
            return IsCapturing;
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("AppAudioCapture: system-loopback open failed: " +
                ex.GetType().Name + ": " + ex.Message);
            try { Failed?.Invoke("app_audio_unavailable"); } catch { }
            CleanupNative(enumerator, renderDevice, recorder);
            return false;
        }
    }

    // ---------------- Helpers ----------------

    /// <summary>Format gate. Must be EXACTLY 24 kHz mono PCM16 — the requested
    /// shape. There is no resampling on this path.</summary>
    private static bool FormatOkOrCleanup(WasapiRecorder recorder, string mode)
    {
        WaveFormat fmt = recorder.WaveFormat;
        Logging.Log.Info($"AppAudioCapture[{mode}]: fmt {fmt.SampleRate}Hz {fmt.Channels}ch " +
            $"{fmt.BitsPerSample}bit {fmt.Encoding} → 24k mono (NAudio3)");
        // Any mismatch rejects the recorder; for example 48 kHz stereo float would be refused
        // rather than passed on, since the data is forwarded byte for byte.
        if (fmt.SampleRate != TargetSampleRate || fmt.Channels != TargetChannels ||
            fmt.BitsPerSample != TargetBitsPerSample || fmt.Encoding != WaveFormatEncoding.Pcm)
        {
            Logging.Log.Warn($"AppAudioCapture[{mode}]: engine did not honour " +
                $"requested format — got {fmt.SampleRate}Hz {fmt.Channels}ch {fmt.BitsPerSample}bit {fmt.Encoding}");
            try { recorder.Dispose(); } catch { }
            return false;
        }
        return true;
    }

    /// <summary>Hook DataAvailable + RecordingStopped on the recorder, start
    /// recording and arm the diagnostic watchdog.</summary>
    private void AttachAndStart(WasapiRecorder recorder, MMDeviceEnumerator enumerator,
        MMDevice renderDevice, string label, bool wasSystem)
    {
        // Handlers go on before StartRecording so the first buffers and an early stop are not
        // missed.
        recorder.DataAvailable += OnDataAvailable;
        recorder.RecordingStopped += OnRecordingStopped;

        // Start recording.
        recorder.StartRecording();

        // Fields are published only after StartRecording returned, so Stop never sees a recorder
        // that is not running. A Stop that ran during the open found no recorder; it is re-armed
        // here and run again below so this recorder is released.
        bool stoppedDuringOpen;
        lock (_lifecycleLock)
        {
            _recorder = recorder;
            _enumerator = enumerator;
            _renderDevice = renderDevice;
            stoppedDuringOpen = _stopRequested;
            if (stoppedDuringOpen) _stopped = false;
            else Volatile.Write(ref _capturing, 1);
        }
        if (stoppedDuringOpen)
        {
            Stop();
            return;
        }

        Logging.Log.Info($"AppAudioCapture: started — {label} " +
            $"(system={wasSystem}, 24k mono, NAudio shared-mode)");

        // 1.5 s diagnostic watchdog — diagnostics only.
        _watchdog = new Timer(_ =>
        {
            try
            {
                long total = Interlocked.Read(ref _totalBytesCaptured);
                if (!_stopRequested && total == 0)
                {
                    Logging.Log.Info(
                        $"AppAudioCapture: 1.5s after Start, 0 audio captured (app may be silent)");
                }
            }
            catch { }
        }, null, 1500, Timeout.Infinite);
    }

    private void RaiseDowngradeOnce()
    {
        try { DowngradedToSystemLoopback?.Invoke(); } catch { /* swallow. */ }
    }

    // ---- NAudio3 capture callback target ----

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (_stopRequested) return;

        try
        {
            int len = buffer.Length;
            if (len <= 0) return;

            // Buffer is ALREADY 24 kHz mono 16-bit PCM (format gate in
            // FormatOkOrCleanup). Copy straight into the 200 ms accumulator.
            Interlocked.Add(ref _totalBytesCaptured, len);

            // Chunks are cut at exactly 9600 bytes regardless of buffer size. With 4000-byte
            // buffers, the third buffer fills the chunk after 1600 bytes and the other 2400 start
            // the next one.
            for (int i = 0; i < len; i++)
            {
                _accum[_accumLen++] = buffer[i];
                if (_accumLen >= ChunkBytes) FlushAccum();
            }
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("AppAudioCapture: pump error: " + ex.Message);
            try { Failed?.Invoke("app_audio_start_error"); }
            catch { }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Recording thread exited — report a failure if it was unexpected.
        if (e.Exception != null)
        {
            Logging.Log.Warn("AppAudioCapture: recording stopped with exception: " +
                e.Exception.GetType().Name + ": " + e.Exception.Message);
            if (!_stopRequested)
            {
                Volatile.Write(ref _capturing, 0);
                try { Failed?.Invoke("app_audio_start_error"); } catch { }
            }
        }
    }

    // ---------------- Common helpers ----------------

    private void FlushAccum()
    {
        // Nothing is emitted when empty, so Stop produces no zero-length chunk. The last chunk
        // from Stop may be shorter than 9600 bytes.
        if (_accumLen == 0) return;
        // A fresh array per chunk, so subscribers own what they receive while the accumulator is
        // reused.
        byte[] buf = new byte[_accumLen];
        Array.Copy(_accum, buf, _accumLen);
        _accumLen = 0;
        _emittedChunks++;

        try { PcmChunk?.Invoke(buf); }
        catch { /* swallow — UI may not be subscribed. */ }
    }

    public void Stop()
    {
        WasapiRecorder? rec;
        MMDevice? dev;
        MMDeviceEnumerator? enu;
        Timer? wd;
        ProcessLoopbackCapture? proc;

        lock (_lifecycleLock)
        {
            // The stopped flag makes Stop idempotent, so Dispose after Stop, or a second Dispose,
            // does nothing further.
            if (_stopped) return;
            _stopped = true;
            // Set inside the lock before teardown, so callbacks still in flight return early
            // instead of emitting or reporting failures.
            _stopRequested = true;
            rec = _recorder;
            dev = _renderDevice;
            enu = _enumerator;
            wd = _watchdog;
            proc = _proc;
            _recorder = null;
            _renderDevice = null;
            _enumerator = null;
            _watchdog = null;
            _proc = null;
        }

        // The watchdog goes first so it cannot fire while the capture objects are being released.
        try { wd?.Dispose(); } catch { }

        // Process-loopback leg first: detach handlers, then stop and dispose.
        if (proc != null)
        {
            try { proc.PcmChunk -= OnExternalChunk; } catch { }
            try { proc.Failed -= OnProcLoopbackFailed; } catch { }
            try { proc.Stop(); }
            catch (Exception ex) { Logging.Log.Warn("AppAudioCapture: process-leg stop failed: " + ex.Message); }
            try { proc.Dispose(); } catch { }
        }

        if (rec is not null)
        {
            // Detach handlers BEFORE StopRecording so any late
            // callback no longer reaches this instance.
            try { rec.DataAvailable -= OnDataAvailable; } catch { }
            try { rec.RecordingStopped -= OnRecordingStopped; } catch { }
            try { rec.StopRecording(); }
            catch (Exception ex) { Logging.Log.Warn("AppAudioCapture: StopRecording failed: " + ex.Message); }
            try { rec.Dispose(); } catch { }
        }
        try { dev?.Dispose(); } catch { }
        try { enu?.Dispose(); } catch { }

        // Flush any leftover bytes.
        try { FlushAccum(); } catch { }

        Volatile.Write(ref _capturing, 0);

        // Totals are read after teardown so they include the flushed remainder.
        long totalBytes = Interlocked.Read(ref _totalBytesCaptured);
        int chunks = _emittedChunks;
        Logging.Log.Info($"AppAudioCapture: stopped — {totalBytes} bytes, {chunks} chunks emitted");
    }

    /// <summary>Native-handle teardown shared by the open error paths.</summary>
    private static void CleanupNative(MMDeviceEnumerator? enumerator, MMDevice? device,
        WasapiRecorder? recorder)
    {
        // Released in reverse order of creation: recorder, then device, then enumerator.
        if (recorder is not null) { try { recorder.Dispose(); } catch { } }
        try { device?.Dispose(); } catch { }
        try { enumerator?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        try { Stop(); }
        catch { /* no-op. */ }
    }
}
