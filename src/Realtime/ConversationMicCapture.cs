using System.Threading;
using System.Threading.Tasks;
using Fenvoria.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WinrtAppCapability = Windows.Security.Authorization.AppCapabilityAccess.AppCapability;
using WinrtAppCapabilityAccessStatus =
    Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus;

namespace Fenvoria.Realtime;

/// <summary>
/// PCM16 24 kHz mono 200 ms-chunk microphone capture implemented over
/// NAudio <see cref="WasapiRecorder"/> (NAudio3).
/// </summary>
/// <remarks>
/// <para>
/// <b>Source format.</b> Asks NAudio for PCM 16-bit 24 kHz mono via
/// <see cref="WasapiRecorderBuilder.WithFormat"/>. If the shared-mode
/// engine does not honour the request, we log the rejection and emit
/// <c>mic_unavailable</c> rather than attempt a resampler.
/// </para>
/// <para>
/// <b>Lifecycle.</b> <see cref="StartAsync"/>, <see cref="Stop"/>;
/// the <see cref="WasapiRecorder"/> is stopped and disposed in
/// <see cref="Stop"/> and we drop the reference.
/// </para>
/// </remarks>
public sealed class ConversationMicCapture : IDisposable
{
    private const int TargetSampleRate = 24000;
    private const int TargetChannels = 1;
    private const int TargetBitsPerSample = 16;
    /// <summary>
    /// 24000 samples/s × 2 bytes × 1 channel = 48000 bytes/s, so 200 ms is 4800 samples or 9600
    /// bytes; the flush check relies on this size exactly matching the accumulation buffer.
    /// </summary>
    private const int ChunkBytes = 9_600; // 200 ms at 24 kHz mono int16

    public event Action<byte[]>? PcmChunk;
    public event Action<string>? Failed;

    private readonly object _lifecycleLock = new();
    private volatile bool _stopRequested;
    private int _capturing; // Volatile.Read/Write

    public bool IsCapturing => Volatile.Read(ref _capturing) == 1;

    // ---- accumulation (single NAudio data-available callback thread) ---- //
    private readonly byte[] _accum = new byte[ChunkBytes];
    private int _accumLen;

    private bool _stopped;
    private WasapiRecorder? _recorder;
    private MMDevice? _device;
    private MMDeviceEnumerator? _enumerator;
    private System.Threading.Timer? _watchdog;
    private Task<bool>? _opening;
    private long _totalBytesCaptured;
    private int _emittedChunks;

    /// <summary>
    /// Start shared-mode WASAPI capture. When <paramref name="deviceId"/>
    /// is non-empty, we enumerate active capture endpoints and match by
    /// MMDevice id before defaulting to the Win32 default endpoint.
    /// </summary>
    public async Task<bool> StartAsync(string? deviceId = null)
    {
        try
        {
            // Permission problems are only logged; capture is still attempted, so a denied
            // capability shows up later as an open or data failure rather than an early return.
            try
            {
                var status = WinrtAppCapability.Create("microphone").CheckAccess();
                Log.Info($"ConversationMicCapture: microphone capability = {status}");
                if (status != WinrtAppCapabilityAccessStatus.Allowed)
                {
                    try
                    {
                        var requestStatus = await WinrtAppCapability.Create("microphone")
                            .RequestAccessAsync();
                        Log.Info(
                            "ConversationMicCapture: microphone access " +
                            $"request → {requestStatus}");
                    }
                    catch (Exception reqEx)
                    {
                        Log.Warn(
                            "ConversationMicCapture: mic access request failed: " +
                            reqEx.Message);
                    }
                }
            }
            catch (Exception capEx)
            {
                Log.Warn(
                    "ConversationMicCapture: capability check failed: " +
                    capEx.Message);
            }

            // The open happens outside the lock; a call that overlaps one still opening joins it
            // below instead of opening a second recorder.
            Task<bool> open;
            lock (_lifecycleLock)
            {
                // Already running: report success. A recorder that stopped on its own (device
                // removed) is released instead, so this start opens a new one.
                if (_recorder != null)
                {
                    if (IsCapturing) return true;
                    Stop();
                }
                // Clearing _stopped re-arms Stop so a capture started after an earlier Stop can be
                // torn down again.
                _stopRequested = false;
                _stopped = false;
                // Any partial chunk left from a previous session is dropped here rather than
                // emitted ahead of new audio.
                _accumLen = 0;
                Interlocked.Exchange(ref _totalBytesCaptured, 0L);
                _emittedChunks = 0;
                // WasapiRecorder setup/start is synchronous; keep it off the UI thread.
                open = _opening is { IsCompleted: false }
                    ? _opening
                    : _opening = Task.Run(() => OpenAndStart(deviceId));
            }

            return await open.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Reached only for exceptions outside OpenAndStart, which catches its own; Dispose
            // runs Stop, which sets _stopped, so a later start resets it above.
            Log.Warn($"ConversationMicCapture start error: {ex.Message}");
            Failed?.Invoke("mic_start_error");
            Dispose();
            return false;
        }
    }

    private bool OpenAndStart(string? deviceId)
    {
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        WasapiRecorder? recorder = null;
        try
        {
            enumerator = new MMDeviceEnumerator();

            string? matchedDeviceName;
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                matchedDeviceName = "default endpoint";
            }
            else
            {
                device = FindEndpointById(enumerator, deviceId);
                if (device == null)
                {
                    Log.Warn("ConversationMicCapture: device id not found, using default");
                    device = enumerator.GetDefaultAudioEndpoint(
                        DataFlow.Capture, Role.Console);
                    matchedDeviceName = "default endpoint (id-fallback)";
                }
                else
                {
                    matchedDeviceName = "selected endpoint";
                }
            }

            if (device == null)
            {
                Log.Warn("ConversationMicCapture: no active capture endpoint");
                Failed?.Invoke("mic_unavailable");
                // Here device is null and recorder has not been built yet, so only the enumerator
                // is actually released.
                CleanupNative(enumerator, device, recorder);
                return false;
            }

            var requested = new WaveFormat(TargetSampleRate, TargetBitsPerSample, TargetChannels);

            recorder = new WasapiRecorderBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithFormat(requested)
                .Build();

            var actual = recorder.WaveFormat;
            Log.Info(
                $"ConversationMicCapture: WASAPI capture fmt {actual.SampleRate}Hz " +
                $"{actual.Channels}ch {actual.BitsPerSample}bit {actual.Encoding} → " +
                $"{TargetSampleRate / 1000}k mono (NAudio3)");

            // Any mismatch, including a float or extensible encoding at the right rate, is treated
            // as unusable because chunks are forwarded unconverted as PCM16.
            if (actual.SampleRate != TargetSampleRate
                || actual.Channels != TargetChannels
                || actual.BitsPerSample != TargetBitsPerSample
                || actual.Encoding != WaveFormatEncoding.Pcm)
            {
                Log.Warn(
                    "ConversationMicCapture: engine did not honour " +
                    $"requested format — got {actual.SampleRate}Hz " +
                    $"{actual.Channels}ch {actual.BitsPerSample}bit {actual.Encoding}, " +
                    $"need {TargetSampleRate}Hz {TargetChannels}ch " +
                    $"{TargetBitsPerSample}bit Pcm");
                Failed?.Invoke("mic_unavailable");
                CleanupNative(enumerator, device, recorder);
                return false;
            }

            // Handlers are attached before StartRecording so the first buffers are not missed.
            recorder.DataAvailable += OnDataAvailable;
            recorder.RecordingStopped += OnRecordingStopped;
            recorder.StartRecording();

            // Publish recorder + enumeration handles only after StartRecording
            // succeeds. A Stop that ran during the open found no recorder; it is re-armed here and
            // run again below so this recorder is released.
            bool stoppedDuringOpen;
            lock (_lifecycleLock)
            {
                _enumerator = enumerator;
                _device = device;
                _recorder = recorder;
                stoppedDuringOpen = _stopRequested;
                if (stoppedDuringOpen) _stopped = false;
                else Volatile.Write(ref _capturing, 1);
            }
            // Nulling the locals hands ownership to the fields, so the catch below cannot dispose
            // handles that Stop now owns.
            enumerator = null;
            device = null;
            recorder = null;
            if (stoppedDuringOpen)
            {
                Stop();
                return false;
            }

            Log.Info(
                $"ConversationMicCapture: started — {matchedDeviceName} " +
                $"({TargetSampleRate / 1000}k mono, NAudio shared-mode)");

            // Watchdog: warn once if no audio has arrived 1.2 s after start.
            _watchdog = new System.Threading.Timer(_ =>
            {
                try
                {
                    // A Stop already in progress suppresses the warning even if nothing was
                    // captured.
                    if (!_stopRequested && Interlocked.Read(ref _totalBytesCaptured) == 0)
                    {
                        Log.Warn("ConversationMicCapture: 1.2s after Start, 0 audio captured");
                    }
                }
                catch { }
            }, null, 1200, Timeout.Infinite);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn(
                "ConversationMicCapture: open/start failed: " +
                $"{ex.GetType().Name}: {ex.Message}");
            try
            {
                Failed?.Invoke("mic_unavailable");
            }
            catch { }
            CleanupNative(enumerator, device, recorder);
            return false;
        }
    }

    /// <summary>
    /// Enumerate active capture endpoints and match by MMDevice.ID
    /// (PnP interface path). Returns null if no match.
    /// </summary>
    private static MMDevice? FindEndpointById(MMDeviceEnumerator enumerator, string deviceId)
    {
        try
        {
            var collection =
                enumerator.EnumerateAudioEndPoints(DataFlow.Capture,
                                                   DeviceState.Active);
            for (int i = 0; i < collection.Count; i++)
            {
                MMDevice? item = null;
                try
                {
                    item = collection[i];
                    // IDs are compared ordinally, so differences in case mean no match and the
                    // caller falls back to the default endpoint.
                    if (string.Equals(item.ID, deviceId, StringComparison.Ordinal))
                    {
                        var match = item;
                        // Clearing item keeps the finally block from disposing the device being
                        // returned; every non-matching endpoint is disposed there instead.
                        item = null;
                        return match;
                    }
                }
                catch { }
                finally
                {
                    try { item?.Dispose(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"ConversationMicCapture: endpoint lookup failed: {ex.Message}");
        }
        return null;
    }

    // NAudio invokes DataAvailable on its capture thread.
    private void OnDataAvailable(
        ReadOnlySpan<byte> buffer,
        AudioClientBufferFlags flags,
        long devicePosition,
        long qpcPosition)
    {
        // Once Stop has begun, late callbacks are ignored so no chunk is emitted after the final
        // flush.
        if (_stopRequested) return;
        try
        {
            int len = buffer.Length;
            if (len <= 0) return;

            // Telemetry — cheap, cross-thread readable.
            Interlocked.Add(ref _totalBytesCaptured, len);

            // Chunk emission (single-threaded: WASAPI callback only).
            for (int i = 0; i < len; i++)
            {
                _accum[_accumLen++] = buffer[i];
                if (_accumLen >= ChunkBytes)
                {
                    FlushAccum();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"ConversationMicCapture: pump error: {ex.Message}");
            try
            {
                Failed?.Invoke("mic_start_error");
            }
            catch { }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            Log.Warn(
                "ConversationMicCapture: recording stopped with exception: " +
                $"{e.Exception.GetType().Name}: {e.Exception.Message}");
            // An error during an intentional stop is only logged; Failed is raised only for
            // unexpected stops, which also clear IsCapturing.
            if (!_stopRequested)
            {
                Volatile.Write(ref _capturing, 0);
                try
                {
                    Failed?.Invoke("mic_start_error");
                }
                catch { }
            }
        }
    }

    /// <summary>Emit accumulated PCM as a chunk and zero length. Single thread.</summary>
    private void FlushAccum()
    {
        if (_accumLen == 0) return;
        // A fresh array per chunk means subscribers can keep it while _accum is reused.
        var copy = new byte[_accumLen];
        Array.Copy(_accum, copy, _accumLen);
        _accumLen = 0;
        _emittedChunks++;
        try
        {
            // Subscriber exceptions are swallowed so a failing handler cannot break the capture
            // thread.
            PcmChunk?.Invoke(copy);
        }
        catch { }
    }

    /// <summary>Gracefully stop. Idempotent.</summary>
    public void Stop()
    {
        WasapiRecorder? recorder;
        MMDevice? device;
        MMDeviceEnumerator? enumerator;
        System.Threading.Timer? watchdog;
        lock (_lifecycleLock)
        {
            // The first call wins; later calls, including from Dispose, return without touching
            // handles.
            if (_stopped) return;
            _stopped = true;
            _stopRequested = true;
            recorder = _recorder;
            device = _device;
            enumerator = _enumerator;
            watchdog = _watchdog;
            _recorder = null;
            _device = null;
            _enumerator = null;
            _watchdog = null;
        }

        try { watchdog?.Dispose(); } catch { }

        if (recorder != null)
        {
            // Handlers are detached before StopRecording so the stop itself triggers neither
            // callback.
            try { recorder.DataAvailable -= OnDataAvailable; } catch { }
            try { recorder.RecordingStopped -= OnRecordingStopped; } catch { }
            try { recorder.StopRecording(); }
            catch (Exception ex)
            {
                Log.Warn($"ConversationMicCapture: StopRecording failed: {ex.Message}");
            }
            try { recorder.Dispose(); } catch { }
        }

        try { device?.Dispose(); } catch { }
        try { enumerator?.Dispose(); } catch { }

        // The final flush can emit a chunk shorter than 9600 bytes, containing whatever partial
        // audio remained.
        try { FlushAccum(); } catch { }

        Volatile.Write(ref _capturing, 0);
        var total = Interlocked.Read(ref _totalBytesCaptured);
        var chunks = _emittedChunks;
        Log.Info($"ConversationMicCapture: stopped — {total} bytes, {chunks} chunks emitted");
    }

    /// <summary>
    /// Force cleanup on the
    /// error path between open and start.
    /// </summary>
    private static void CleanupNative(
        MMDeviceEnumerator? enumerator,
        MMDevice? device,
        WasapiRecorder? recorder)
    {
        if (recorder != null)
        {
            try { recorder.Dispose(); } catch { }
        }
        try { device?.Dispose(); } catch { }
        try { enumerator?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        try { Stop(); } catch { }
    }
}
