/*
 * Captures microphone audio as 16 kHz mono 16-bit PCM through an NAudio WASAPI recorder in shared
 * mode, and hands it out in 3200-byte chunks through PcmChunk while reporting problems as short
 * codes through Failed. StartAsync checks microphone access and then runs OpenAndStart on the
 * thread pool. OpenAndStart resolves the endpoint, builds the recorder, verifies the format it got
 * and publishes recorder, device and enumerator into fields under _lifecycleLock. OnDataAvailable
 * fills an accumulation buffer that FlushAccum empties into fresh arrays. Stop takes the native
 * objects out of the fields under the same lock, releases them outside it and flushes the last
 * partial chunk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Authorization.AppCapabilityAccess;
using Fenvoria.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Fenvoria.Realtime
{
    public sealed class MicCapture : IDisposable
    {
        // Single-source of truth for the target format.
        private const int TargetSampleRate = 16000;
        private const int TargetChannels = 1;       // mono
        private const int TargetBitsPerSample = 16;

        // ~100 ms of 16-bit mono 16 kHz audio.
        private const int ChunkBytes = 3200;

        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Read without the lock by OnDataAvailable, OnRecordingStopped and the watchdog callback;
        /// Stop sets it, and StartAsync clears it.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Becomes 1 only when OpenAndStart publishes a recorder with no stop pending, and goes
        /// back to 0 in Stop or when recording stops with an exception that Stop did not request.
        /// </summary>
        private int _capturing;             // 0/1, exposed via Volatile
        /// <summary>
        /// Lets Stop run its release steps once per start; StartAsync clears it, and OpenAndStart
        /// clears it when a stop arrived mid-open so the following Stop is not skipped.
        /// </summary>
        private bool _stopped;
        private WasapiRecorder? _recorder;
        private MMDevice? _device;
        private MMDeviceEnumerator? _enumerator;

        /// <summary>
        /// Reused across callbacks; _accumLen counts the bytes not yet emitted and stays below
        /// ChunkBytes between calls.
        /// </summary>
        private readonly byte[] _accum = new byte[ChunkBytes];
        private int _accumLen;

        private Timer? _watchdog;
        private Task<bool>? _opening;
        /// <summary>
        /// Updated with Interlocked because the watchdog reads it from a timer callback; it and
        /// _emittedChunks only feed log lines.
        /// </summary>
        private long _totalBytesCaptured;
        private int _emittedChunks;

        public event Action<byte[]>? PcmChunk;
        public event Action<string>? Failed;
        public bool IsCapturing => Volatile.Read(ref _capturing) != 0;

        public readonly record struct CaptureDevice(string Id, string DisplayName);

        /// <summary>
        /// Runs enumeration on the thread pool and never throws: any failure is logged and yields
        /// the entries gathered so far, possibly an empty list.
        /// </summary>
        public static async Task<IReadOnlyList<CaptureDevice>> ListCaptureDevicesAsync()
        {
            return await Task.Run(() =>
            {
                var list = new List<CaptureDevice>();
                Log.Info("MicCapture: ListCaptureDevicesAsync begin");
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var coll = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                    int n = coll.Count;
                    Log.Info($"MicCapture: ListCaptureDevicesAsync found {n} device(s)");
                    for (int i = 0; i < n; i++)
                    {
                        MMDevice? dev = null;
                        try
                        {
                            dev = coll[i];
                            string id = dev.ID;
                            string name = dev.FriendlyName;
                            // A blank friendly name becomes a positional label, e.g. "Microphone
                            // 2" for the third endpoint.
                            if (string.IsNullOrWhiteSpace(name)) name = $"Microphone {i}";
                            // Entries without an id are dropped, since FindEndpointById can only
                            // match by id.
                            if (!string.IsNullOrEmpty(id)) list.Add(new CaptureDevice(id, name));
                        }
                        catch (Exception inner)
                        {
                            Log.Warn($"MicCapture: enumerate item {i} failed: {inner.Message}");
                        }
                        finally { try { dev?.Dispose(); } catch { } }
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("MicCapture: enumerate capture devices failed: " + e.Message);
                }
                return list;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true once a recorder is capturing. It returns false when opening fails or a Stop
        /// arrives during the open. Failed is raised on the open failures but not on the Stop case.
        /// </summary>
        public async Task<bool> StartAsync(string? deviceId = null)
        {
            // Check microphone access before opening the device and request it
            // whenever it is not already allowed.
            try
            {
                var mic = AppCapability.Create("microphone");
                var status = mic.CheckAccess();
                Log.Info($"MicCapture: microphone capability = {status}");

                // The request's outcome is only logged; opening goes ahead whatever it returns.
                if (status != AppCapabilityAccessStatus.Allowed)
                {
                    try
                    {
                        var requested = await AppCapability.Create("microphone").RequestAccessAsync();
                        Log.Info($"MicCapture: microphone access request → {requested}");
                    }
                    catch (Exception raEx)
                    {
                        Log.Warn($"MicCapture: mic access request failed: {raEx.Message}");
                    }
                }
            }
            catch (Exception ex) { Log.Warn($"MicCapture: capability check failed: {ex.Message}"); }

            Task<bool> open;
            lock (_lifecycleLock)
            {
                // If a recorder is already open, the call reports success without reopening or
                // resetting any counters. One that stopped on its own (device removed) is released
                // instead, so this start opens a new one.
                if (_recorder is not null)
                {
                    if (IsCapturing) return true;
                    // Stop re-enters _lifecycleLock, which a C# lock allows on the same thread,
                    // and leaves _stopped set until the next line clears it.
                    Stop();
                }
                // Clearing _stopRequested lets OnDataAvailable accept buffers again, and the
                // counters start from zero for each start.
                _stopRequested = false;
                _stopped = false;
                _accumLen = 0;
                _totalBytesCaptured = 0;
                _emittedChunks = 0;
                // Opening runs on the thread pool because the COM device calls block. A call that
                // overlaps one still opening joins it instead of opening a second recorder.
                open = _opening is { IsCompleted: false }
                    ? _opening
                    : _opening = Task.Run(() => OpenAndStart(deviceId));
            }

            try
            {
                // Anything that escapes OpenAndStart is reported as audio_start_error, and the
                // instance is disposed.
                return await open.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn("MicCapture start error: " + e.Message);
                Failed?.Invoke("audio_start_error");
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Holds each native object in a local until it is published, so the catch can release
        /// whatever was created before a failure. Each false path except a stop during the open
        /// raises mic_unavailable.
        /// </summary>
        private bool OpenAndStart(string? deviceId)
        {
            MMDeviceEnumerator? enumerator = null;
            MMDevice? device = null;
            WasapiRecorder? recorder = null;

            try
            {
                enumerator = new MMDeviceEnumerator();

                string resolution;
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Console);
                    resolution = "default endpoint";
                }
                else
                {
                    // An id that no longer matches an active endpoint falls back to the default
                    // endpoint instead of failing.
                    device = FindEndpointById(enumerator, deviceId!);
                    if (device is null)
                    {
                        Log.Warn("MicCapture: device id not found, using default");
                        device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Console);
                        resolution = "default endpoint (id-fallback)";
                    }
                    else
                    {
                        resolution = "selected endpoint";
                    }
                }

                // Reached when the default lookup gives no endpoint; only the enumerator exists
                // yet, so only it is released.
                if (device is null)
                {
                    Log.Warn("MicCapture: no active capture endpoint resolved");
                    Failed?.Invoke("mic_unavailable");
                    CleanupNative(enumerator, null, null);
                    return false;
                }

                var targetFormat = new WaveFormat(TargetSampleRate, TargetBitsPerSample, TargetChannels);
                recorder = new WasapiRecorderBuilder()
                    .WithDevice(device)
                    .WithSharedMode()
                    .WithFormat(targetFormat)
                    .Build();

                // OnDataAvailable passes bytes through unchanged, so chunks are 16 kHz mono 16-bit
                // only if the recorder's own format matches exactly. A 48 kHz or float format, for
                // example, fails the check below.
                var actualFormat = recorder.WaveFormat;
                Log.Info($"MicCapture: WASAPI capture fmt {actualFormat.SampleRate}Hz {actualFormat.Channels}ch {actualFormat.BitsPerSample}bit {actualFormat.Encoding} " +
                         $"→ 16k mono (NAudio3)");

                // If the engine refused to give us the PCM format we need, bail.
                if (actualFormat.SampleRate != TargetSampleRate ||
                    actualFormat.Channels != TargetChannels ||
                    actualFormat.BitsPerSample != TargetBitsPerSample ||
                    actualFormat.Encoding != WaveFormatEncoding.Pcm)
                {
                    Log.Warn($"MicCapture: engine did not honour requested " +
                             $"format — got {actualFormat.SampleRate}Hz {actualFormat.Channels}ch {actualFormat.BitsPerSample}bit {actualFormat.Encoding}, " +
                             $"need {TargetSampleRate}Hz {TargetChannels}ch {TargetBitsPerSample}bit Pcm");
                    Failed?.Invoke("mic_unavailable");
                    CleanupNative(enumerator, device, recorder);
                    return false;
                }

                // Handlers are attached before StartRecording, so buffers delivered as soon as
                // recording begins reach OnDataAvailable.
                recorder.DataAvailable += OnDataAvailable;
                recorder.RecordingStopped += OnRecordingStopped;
                recorder.StartRecording();

                // A Stop that ran during the open found no recorder; it is re-armed here and run
                // again below so this recorder is released.
                bool stoppedDuringOpen;
                lock (_lifecycleLock)
                {
                    _enumerator = enumerator;
                    _device = device;
                    _recorder = recorder;
                    // Nulling the locals moves ownership to the fields; from here a throw makes
                    // CleanupNative receive nulls, and only Stop releases these objects.
                    enumerator = null;
                    device = null;
                    recorder = null;
                    stoppedDuringOpen = _stopRequested;
                    // With _stopped false, the Stop below passes its early return and releases
                    // what was just published, while _capturing stays 0.
                    if (stoppedDuringOpen) _stopped = false;
                    else Volatile.Write(ref _capturing, 1);
                }
                if (stoppedDuringOpen)
                {
                    Stop();
                    return false;
                }

                Log.Info("MicCapture: started (16k mono)");

                // Diagnostic line: record shared-mode routing for debugging.
                Log.Info($"MicCapture: WASAPI opened device={resolution} " +
                         $"({actualFormat.SampleRate}Hz {actualFormat.Channels}ch {actualFormat.Encoding}, " +
                         $"NAudio shared-mode)");

                // A one-shot timer: due after 1200 ms with an infinite period, it fires once and
                // only logs when no byte has arrived and no stop was requested.
                _watchdog = new Timer(_ =>
                {
                    try
                    {
                        if (!_stopRequested && Interlocked.Read(ref _totalBytesCaptured) == 0)
                            Log.Warn("MicCapture: 1.2s after Start, 0 audio captured");
                    }
                    catch { }
                }, null, 1200, Timeout.Infinite);

                return true;
            }
            catch (Exception e)
            {
                Log.Warn("MicCapture: open/start failed: " + e.GetType().Name + ": " + e.Message);
                try { Failed?.Invoke("mic_unavailable"); } catch { }
                CleanupNative(enumerator, device, recorder);
                return false;
            }
        }

        /// <summary>
        /// Returns the matching active endpoint or null, never throwing; the caller then uses the
        /// default endpoint.
        /// </summary>
        private static MMDevice? FindEndpointById(MMDeviceEnumerator enumerator, string deviceId)
        {
            try
            {
                var coll = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                for (int i = 0; i < coll.Count; i++)
                {
                    MMDevice? candidate = null;
                    try
                    {
                        candidate = coll[i];
                        if (string.Equals(candidate.ID, deviceId, StringComparison.Ordinal))
                        {
                            var result = candidate;
                            // Clearing candidate keeps the finally from disposing the endpoint
                            // being returned; every non-matching endpoint is disposed.
                            candidate = null;
                            return result;
                        }
                    }
                    catch { }
                    finally { try { candidate?.Dispose(); } catch { } }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("MicCapture: endpoint lookup failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Splits incoming bytes into ChunkBytes pieces regardless of callback size. For example, a
        /// 5000-byte buffer on an empty accumulator emits one 3200-byte chunk and keeps 1800 bytes.
        /// A following 1400-byte buffer completes the next chunk.
        /// </summary>
        private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        {
            if (_stopRequested) return;
            try
            {
                int count = buffer.Length;
                if (count <= 0) return;
                Interlocked.Add(ref _totalBytesCaptured, count);
                for (int i = 0; i < count; i++)
                {
                    _accum[_accumLen++] = buffer[i];
                    // Flushing inside the loop keeps _accumLen from passing ChunkBytes, whatever
                    // the buffer length.
                    if (_accumLen >= ChunkBytes) FlushAccum();
                }
            }
            catch (Exception e)
            {
                Log.Warn("MicCapture: convert error: " + e.Message);
                // An exception ends handling of this buffer only; recording continues, so Failed
                // can be raised again on later buffers.
                try { Failed?.Invoke("audio_start_error"); } catch { }
            }
        }

        /// <summary>
        /// Stop detaches this handler before stopping the recorder; the _stopRequested check below
        /// covers a stop that races with Stop.
        /// </summary>
        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Only a stop caused by an exception counts as a failure.
            if (e.Exception is not null)
            {
                Log.Warn("MicCapture: recording stopped with exception: " + e.Exception.GetType().Name + ": " + e.Exception.Message);
                if (!_stopRequested)
                {
                    // Clearing _capturing while _recorder stays set makes the next StartAsync
                    // release this recorder and open a new one.
                    Volatile.Write(ref _capturing, 0);
                    try { Failed?.Invoke("audio_start_error"); } catch { }
                }
            }
        }

        private void FlushAccum()
        {
            if (_accumLen == 0) return;
            // Each subscriber invocation gets its own array, because _accum is overwritten by the
            // next bytes.
            var chunk = new byte[_accumLen];
            Array.Copy(_accum, chunk, _accumLen);
            _accumLen = 0;
            _emittedChunks++;
            // A throwing subscriber does not reach OnDataAvailable or Stop, though subscribers
            // after it in the same invocation are skipped.
            try { PcmChunk?.Invoke(chunk); } catch { }
        }

        /// <summary>
        /// Can be called before any start, repeatedly, or while an open is in progress; only the
        /// first call after a start does work.
        /// </summary>
        public void Stop()
        {
            WasapiRecorder? recorder; MMDevice? device; MMDeviceEnumerator? enumerator; Timer? watchdog;
            lock (_lifecycleLock)
            {
                if (_stopped) return;
                _stopped = true;
                // Setting _stopRequested first makes OnDataAvailable ignore buffers still in
                // flight and tells an open in progress to stop its recorder itself.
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
                // Detaching before StopRecording keeps this stop from being reported as a failure
                // and stops new bytes reaching the accumulator.
                try { recorder.DataAvailable -= OnDataAvailable; } catch { }
                try { recorder.RecordingStopped -= OnRecordingStopped; } catch { }
                try { recorder.StopRecording(); }
                catch (Exception ex) { Log.Warn("MicCapture: StopRecording failed: " + ex.Message); }
                try { recorder.Dispose(); } catch { }
            }

            try { device?.Dispose(); } catch { }
            try { enumerator?.Dispose(); } catch { }
            // Emits the remainder as a short final chunk, e.g. the 1800 bytes left in the example
            // above. When the accumulator is empty, nothing is emitted.
            try { FlushAccum(); } catch { }

            Volatile.Write(ref _capturing, 0);
            long totalBytes = Interlocked.Read(ref _totalBytesCaptured);
            int chunksOut = _emittedChunks;
            Log.Info($"MicCapture: stopped — {totalBytes} bytes, {chunksOut} chunks emitted");
        }

        /// <summary>
        /// Releases in reverse order of creation, recorder first, and tolerates any argument being
        /// null or throwing.
        /// </summary>
        private static void CleanupNative(MMDeviceEnumerator? enumerator, MMDevice? device, WasapiRecorder? recorder)
        {
            if (recorder != null) { try { recorder.Dispose(); } catch { } }
            try { device?.Dispose(); } catch { }
            try { enumerator?.Dispose(); } catch { }
        }

        /// <summary>
        /// Only stops capture; StartAsync clears _stopped, so a disposed instance can be started
        /// again.
        /// </summary>
        public void Dispose()
        {
            try { Stop(); } catch { }
        }
    }
}
