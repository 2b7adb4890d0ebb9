// ProcessLoopbackCapture — captures a target process tree's audio via self-P/Invoke process loopback.

using System;
using System.Runtime.InteropServices;
using System.Threading;
using Fenvoria.Logging;

namespace Fenvoria.Realtime
{
    /// <summary>
    /// Captures audio from one process and its child processes through Windows process-loopback
    /// activation. Start sets up a capture client and a background pump thread. The pump converts
    /// each packet into 24 kHz mono 16-bit bytes and raises PcmChunk in fixed 9600-byte pieces.
    /// Stop ends the pump and releases the COM objects.
    /// </summary>
    public sealed class ProcessLoopbackCapture : IDisposable
    {
        // Output format (24 kHz mono 16-bit).
        private const int TargetSampleRate = 24000;
        private const int TargetChannels = 1;
        private const int TargetBits = 16;
        /// <summary>
        /// At 24000 samples/s and 2 bytes per sample, 200 ms is 24000 * 0.2 * 2 = 9600 bytes. Every
        /// PcmChunk raised by the pump has this length; only the last flush from Stop can be
        /// shorter.
        /// </summary>
        private const int ChunkBytes = 9600;            // 200 ms @ 24 kHz mono int16

        /// <summary>
        /// Passed as the device interface path to ActivateAudioInterfaceAsync in place of a real
        /// endpoint ID, together with the process-loopback activation parameters.
        /// </summary>
        private const string ProcessLoopbackPath = @"VAD\Process_Loopback";
        private const int AUDCLNT_SHAREMODE_SHARED = 0;
        private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
        private const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
        private const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
        private const int WAVE_FORMAT_PCM = 1;
        /// <summary>
        /// A success code that GetBuffer can return when no packet is ready. PumpLoop treats it the
        /// same as zero frames.
        /// </summary>
        private const int AUDCLNT_S_BUFFER_EMPTY = 0x08890001;
        /// <summary>
        /// Set in GetBuffer's flags when the packet should be treated as silence. PumpLoop then
        /// writes zeros instead of reading the data pointer.
        /// </summary>
        private const uint BUFFER_CAPTURE_FLAG_SILENT = 0x2;

        // ---------------- state ----------------
        private readonly object _lock = new object();
        /// <summary>
        /// Set under _lock by Stop and read without the lock by the pump thread. Volatile makes the
        /// pump see the change on its next check.
        /// </summary>
        private volatile bool _stop = false;

        /// <summary>
        /// A non-null value means Start got past activation. Start returns true at once in that
        /// case, and Stop's early-return guard depends on it.
        /// </summary>
        private IAudioClient? _client;
        private IAudioCaptureClient? _capture;
        /// <summary>
        /// An auto-reset event that the audio engine signals when a packet is ready. Stop also sets
        /// it to wake the pump early.
        /// </summary>
        private EventWaitHandle? _evt;
        private Thread? _pumpThread;

        private int _running;          // Interlocked: 0/1 (read by public IsCapturing)
        /// <summary>
        /// Only the pump thread touches this while it runs; Stop reads it through FlushAccum only
        /// once the join sees the pump exit.
        /// </summary>
        private int _accumLen;         // pump-thread only (not interlocked)
        /// <summary>
        /// Holds bytes until 9600 have gathered. Only the pump thread writes to it, and Stop
        /// flushes it only after the pump has exited.
        /// </summary>
        private readonly byte[] _accum = new byte[ChunkBytes];
        /// <summary>
        /// Counts every byte passed to Emit or EmitSilence, silence included. Stop logs the total.
        /// </summary>
        private long _totalBytes;

        /// <summary>
        /// Raised on the pump thread, or on Stop's thread for the final partial chunk. Each array
        /// is new, so a handler may keep it. Exceptions thrown by handlers are swallowed.
        /// </summary>
        public event Action<byte[]>? PcmChunk;
        /// <summary>
        /// Always raised with "app_audio_unavailable". It may come from Start's caller thread or
        /// from the pump thread when capture breaks mid-stream.
        /// </summary>
        public event Action<string>? Failed;

        /// <summary>
        /// Becomes true only after the client has started successfully. It goes back to false in
        /// Stop, or when the pump fails without a stop having been asked for.
        /// </summary>
        public bool IsCapturing => Volatile.Read(ref _running) != 0;

        // ============================================================
        //   ActivateAudioInterfaceAsync COM P/Invoke
        // ============================================================

        // The export is the undecorated `ActivateAudioInterfaceAsync`
        // (MMDeviceAPI.h). EntryPoint is exact.
        [DllImport("Mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync",
                   ExactSpelling = true, PreserveSig = false)]
        private static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            ref Guid riid,
            nint activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation operation);

        /// <summary>
        /// Must match the GUID on the IAudioClient interface below; it is passed as the riid of the
        /// activation request.
        /// </summary>
        private static readonly Guid IID_IAudioClient =
            new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
        private static readonly Guid IID_IAudioCaptureClient =
            new Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

        /// <summary>
        /// Values must equal the native enum values, since they are marshalled as 4-byte integers.
        /// </summary>
        private enum AUDIOCLIENT_ACTIVATION_TYPE
        {
            Default = 0,
            ProcessLoopback = 1,
        }

        private enum PROCESS_LOOPBACK_MODE
        {
            IncludeTargetProcessTree = 0,
            ExcludeTargetProcessTree = 1,
        }

        /// <summary>
        /// Sequential layout of two 4-byte fields gives the native 8-byte layout that
        /// StructureToPtr writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
        {
            public uint TargetProcessId;
            public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
        }

        /// <summary>
        /// With the 4-byte activation type followed by the 8-byte loopback struct, Marshal.SizeOf
        /// gives 12. That number becomes the blob size in Start.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIOCLIENT_ACTIVATION_PARAMS
        {
            public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
            public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
        }

        // activationParams is a PROPVARIANT of type VT_BLOB whose blob
        // carries the AUDIOCLIENT_ACTIVATION_PARAMS struct.
        private const ushort VT_BLOB = 65;

        [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateAudioInterfaceCompletionHandler
        {
            // void ActivateCompleted(IActivateAudioInterfaceAsyncOperation)
            void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
        }

        /// <summary>
        /// GetActivateResult returns the activation HRESULT as an out value. A failed activation is
        /// therefore reported through activateResult rather than by an exception.
        /// </summary>
        [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateAudioInterfaceAsyncOperation
        {
            // HRESULT GetActivateResult(HRESULT* activateResult,
            //                           IUnknown** activatedInterface)
            void GetActivateResult([Out] out int activateResult,
                                   [Out, MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
        }

        // ----- IAudioClient (MIDL interface order preserved for raw calls) -----
        [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioClient
        {
            /// <summary>
            /// In a ComImport IUnknown interface, calls go by method slot order. Removing or
            /// reordering any member here, even an unused one, would make calls land on the wrong
            /// native method.
            /// </summary>
            [PreserveSig] int Initialize(
                int shareMode, uint streamFlags,
                long hnsBufferDuration, long hnsPeriodicity,
                ref WAVEFORMATEX format, nint audioSessionGuid);

            [PreserveSig] int GetBufferSize(out uint bufferFrames);
            [PreserveSig] int GetStreamLatency(out long latency);
            [PreserveSig] int GetCurrentPadding(out uint padding);
            [PreserveSig] int IsFormatSupported(
                int shareMode, ref WAVEFORMATEX format, nint closestMatch);
            [PreserveSig] int GetMixFormat(out nint deviceFormat);
            [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);

            [PreserveSig] int Start();
            [PreserveSig] int Stop();
            [PreserveSig] int Reset();
            [PreserveSig] int SetEventHandle(nint eventHandle);

            [PreserveSig] int GetService(ref Guid riid,
                [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        }

        // ----- IAudioCaptureClient -----
        [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioCaptureClient
        {
            /// <summary>
            /// Same rule as IAudioClient: the three members must stay in this native order.
            /// </summary>
            [PreserveSig] int GetBuffer(
                out nint data, out uint numFrames, out uint flags,
                out long devicePosition, out long qpcPosition);
            [PreserveSig] int ReleaseBuffer(uint numFrames);
            [PreserveSig] int GetNextPacketSize(out uint numFrames);
        }

        /// <summary>
        /// Fields follow the native WAVEFORMATEX order. cbSize 0 tells the audio engine that no
        /// extension bytes follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        // COM completion handler implementation (synchronous-facade variant).
        private sealed class ActivateCompletionHandler : IActivateAudioInterfaceCompletionHandler
        {
            /// <summary>
            /// Manual-reset, so a Wait that starts after the callback has already run still returns
            /// at once.
            /// </summary>
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            /// <summary>
            /// Starts as a failure HRESULT, so Start rejects the activation if GetActivateResult
            /// throws before assigning a value.
            /// </summary>
            public int HResult { get; private set; } = unchecked((int)0x80004005);
            public IAudioClient? Client { get; private set; }

            public bool Wait(int ms) => _done.Wait(ms);

            /// <summary>
            /// Called by the system on one of its own threads. Start blocks on Wait until the
            /// finally block sets _done.
            /// </summary>
            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
            {
                // ORDER MATTERS: capture the result FIRST, then signal `_done`.
                try
                {
                    operation.GetActivateResult(out var hr, out var obj);
                    HResult = hr;
                    // Client stays null when the HRESULT fails or the returned object is not an
                    // IAudioClient. Start checks both cases.
                    if (hr >= 0 && obj is IAudioClient c)
                        Client = c;
                }
                catch (Exception e)
                {
                    Log.Warn("ProcessLoopbackCapture: ActivateCompleted threw: " + e.Message);
                }
                finally { _done.Set(); }
            }
        }

        // ============================================================
        //   Start — activate → init in LOOPBACK mode → event-driven pump
        // ============================================================

        public bool Start(uint pid)
        {
            try
            {
                lock (_lock)
                {
                    // Only the reset below is guarded by the lock; activation and setup run
                    // outside it.
                    if (_client != null) return true;       // already running
                    _stop = false;
                    _accumLen = 0;
                    _totalBytes = 0;
                }

                // ---------- ACTIVATE (synchronous facade + manual-reset event) ----------
                var handler = new ActivateCompletionHandler();
                // IncludeTargetProcessTree captures the target process together with the processes
                // it started.
                var actParams = new AUDIOCLIENT_ACTIVATION_PARAMS
                {
                    ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.ProcessLoopback,
                    ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
                    {
                        TargetProcessId = pid,
                        ProcessLoopbackMode = PROCESS_LOOPBACK_MODE.IncludeTargetProcessTree,
                    },
                };

                // Both pointers start at zero so the finally block frees only what was allocated.
                nint pActParams = IntPtr.Zero;
                nint pPropVariant = IntPtr.Zero;

                try
                {
                    // Evaluates to 12 bytes; see the struct layout above.
                    int actSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
                    pActParams = Marshal.AllocCoTaskMem(actSize);
                    Marshal.StructureToPtr(actParams, pActParams, fDeleteOld: false);

                    // PROPVARIANT = 24 bytes on x64 (vt at 0, blob ptr at 8).
                    pPropVariant = Marshal.AllocCoTaskMem(24);
                    // Zeroes all 24 bytes first, so the PROPVARIANT's reserved fields and padding
                    // read as zero.
                    for (int i = 0; i < 24; i++) Marshal.WriteByte(pPropVariant, i, 0);
                    Marshal.WriteInt16(pPropVariant, 0, (short)VT_BLOB);
                    Marshal.WriteInt32(pPropVariant, 8, actSize);      // blob.cbSize
                    Marshal.WriteIntPtr(pPropVariant, 16, pActParams); // blob.pBlobData

                    Guid iidClient = IID_IAudioClient;
                    // PreserveSig = false turns a failing HRESULT from this call into an
                    // exception, which reaches the outer catch and teardown. The result itself
                    // arrives later through the handler.
                    ActivateAudioInterfaceAsync(
                        ProcessLoopbackPath, ref iidClient, pPropVariant,
                        handler, out var op);

                    // 5 s activation timeout.
                    if (!handler.Wait(5000))
                    {
                        Log.Warn("ProcessLoopbackCapture: activation timed out");
                        Marshal.ReleaseComObject(op);
                        Failed?.Invoke("app_audio_unavailable");
                        return false;
                    }

                    if (handler.HResult < 0 || handler.Client == null)
                    {
                        Log.Warn($"ProcessLoopbackCapture: activation hr=0x{handler.HResult:X8}");
                        if (op != null) Marshal.ReleaseComObject(op);
                        Failed?.Invoke("app_audio_unavailable");
                        return false;
                    }

                    Marshal.ReleaseComObject(op);
                    // _client is assigned only here, after success. The failure returns above
                    // leave it null, so a later Start tries activation again.
                    _client = handler.Client;
                }
                finally
                {
                    // Freed once activation has completed or timed out; the native blob is no
                    // longer read through these pointers.
                    if (pActParams != IntPtr.Zero) Marshal.FreeCoTaskMem(pActParams);
                    if (pPropVariant != IntPtr.Zero) Marshal.FreeCoTaskMem(pPropVariant);
                }

                // ---------- INITIALIZE in LOOPBACK mode + EVENTCALLBACK ----------
                var fmt = new WAVEFORMATEX
                {
                    wFormatTag = WAVE_FORMAT_PCM,
                    nChannels = TargetChannels,
                    nSamplesPerSec = TargetSampleRate,
                    wBitsPerSample = TargetBits,
                    nBlockAlign = (ushort)(TargetChannels * (TargetBits / 8)),
                    nAvgBytesPerSec = (uint)(TargetSampleRate * TargetChannels * (TargetBits / 8)),
                    cbSize = 0,
                };

                // LOOPBACK captures what the target renders. EVENTCALLBACK makes the engine signal
                // _evt. AUTOCONVERTPCM with SRC_DEFAULT_QUALITY lets the engine convert its own
                // mix format to the 24 kHz mono format requested.
                uint streamFlags = AUDCLNT_STREAMFLAGS_LOOPBACK
                                 | AUDCLNT_STREAMFLAGS_EVENTCALLBACK
                                 | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM
                                 | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY;

                // The requested format has block align 1 * 2 = 2 bytes and an average of 24000 * 1
                // * 2 = 48000 bytes per second. That 2-byte frame size is what PumpLoop assumes.
                int hr = _client!.Initialize(
                    AUDCLNT_SHAREMODE_SHARED, streamFlags,
                    2_000_000,   // hnsBufferDuration: 200 ms in 100-ns units
                    0,           // hnsPeriodicity: 0 for shared mode
                    ref fmt, nint.Zero);

                // The early returns from here on release _client (and later _evt), so a later
                // Start activates again instead of returning true at once.
                if (hr < 0)
                {
                    Log.Warn($"ProcessLoopbackCapture: Initialize hr=0x{hr:X8}");
                    Failed?.Invoke("app_audio_unavailable");
                    SafeTeardown();
                    return false;
                }

                // ---------- EVENT HANDLE ----------
                _evt = new EventWaitHandle(false, EventResetMode.AutoReset);
                // The raw handle stays valid while _evt exists. SafeTeardown releases the client
                // before disposing the event.
                hr = _client.SetEventHandle(_evt.SafeWaitHandle.DangerousGetHandle());
                if (hr < 0)
                {
                    Log.Warn($"ProcessLoopbackCapture: SetEventHandle hr=0x{hr:X8}");
                    Failed?.Invoke("app_audio_unavailable");
                    SafeTeardown();
                    return false;
                }

                // ---------- OBTAIN CAPTURE SERVICE ----------
                Guid iidCapture = IID_IAudioCaptureClient;
                // Returns the capture interface that the pump reads packets from. A success code
                // with a different object type is still treated as a failure.
                hr = _client.GetService(ref iidCapture, out var obj);
                if (hr < 0 || obj is not IAudioCaptureClient capture)
                {
                    Log.Warn($"ProcessLoopbackCapture: GetService hr=0x{hr:X8}");
                    Failed?.Invoke("app_audio_unavailable");
                    SafeTeardown();
                    return false;
                }
                _capture = capture;

                // ---------- START ----------
                hr = _client.Start();
                if (hr < 0)
                {
                    Log.Warn($"ProcessLoopbackCapture: Start hr=0x{hr:X8}");
                    Failed?.Invoke("app_audio_unavailable");
                    SafeTeardown();
                    return false;
                }

                // Set before the thread starts, so IsCapturing is already true when Start returns
                // true.
                Volatile.Write(ref _running, 1);

                // A background thread, so it does not keep the process alive if Stop is never
                // called.
                _pumpThread = new Thread(PumpLoop)
                {
                    IsBackground = true,
                    Name = "F2-ProcLoopback",
                };
                _pumpThread.Start();

                Log.Info($"ProcessLoopbackCapture: started (pid={pid}, " +
                         $"24k mono, self-P/Invoke process loopback)");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("ProcessLoopbackCapture: start failed: "
                         + e.GetType().Name + ": " + e.Message);
                // A throwing Failed handler must not skip the teardown that follows.
                try { Failed?.Invoke("app_audio_unavailable"); } catch { }
                SafeTeardown();
                return false;
            }
        }

        // ------------------------------------------------------------
        //   PUMP loop — EVENT-DRIVEN GetBuffer
        // ------------------------------------------------------------

        private void PumpLoop()
        {
            try
            {
                // The loop exits when Stop sets _stop, when teardown has cleared _evt or _capture,
                // or when a COM call throws.
                while (!_stop)
                {
                    if (_evt == null) break;

                    // A 500 ms timeout lets the loop recheck _stop at least twice a second, even
                    // when the target plays nothing and no event arrives.
                    if (!_evt.WaitOne(500)) continue;
                    if (_stop) break;

                    // Read into a local once, so one pass through the packets uses one reference
                    // even if teardown clears the field.
                    var capture = _capture;
                    if (capture == null) break;

                    // An error here, as from GetBuffer below, ends the pump through the catch.
                    Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out var pkt));
                    // Drains every queued packet before waiting again, because one event may stand
                    // for several packets.
                    while (pkt != 0)
                    {
                        int hr = capture.GetBuffer(
                            out nint data, out uint numFrames, out uint flags,
                            out _, out _);
                        // An error such as a lost device ends the pump through the catch below,
                        // which reports it; an empty packet leaves the inner loop without
                        // ReleaseBuffer and the outer wait resumes on the next event.
                        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                        if (hr == AUDCLNT_S_BUFFER_EMPTY || numFrames == 0)
                            break;

                        // One frame is one 16-bit mono sample, so 480 frames give 960 bytes, which
                        // is 20 ms at 24 kHz.
                        int byteLen = (int)numFrames * 2; // mono int16
                        // Silent packets become zeros instead of being skipped, which keeps the
                        // output continuous in time.
                        if ((flags & BUFFER_CAPTURE_FLAG_SILENT) != 0
                            || data == IntPtr.Zero)
                        {
                            EmitSilence(byteLen);
                        }
                        else
                        {
                            // Copied out before ReleaseBuffer, because the engine may reuse the
                            // buffer after the release.
                            byte[] tmp = new byte[byteLen];
                            Marshal.Copy(data, tmp, 0, byteLen);
                            Emit(tmp, byteLen);
                        }

                        // Each successful GetBuffer is paired with one ReleaseBuffer for the same
                        // frame count before the next packet size is read.
                        capture.ReleaseBuffer(numFrames);
                        Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out pkt));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("ProcessLoopbackCapture: pump error: " + e.Message);
                // When _stop is already set, the error is treated as part of shutdown: neither
                // IsCapturing nor Failed is changed.
                if (!_stop)
                {
                    Volatile.Write(ref _running, 0);
                    try { Failed?.Invoke("app_audio_unavailable"); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies byte by byte into _accum and flushes whenever it fills. For example, with 9000
        /// bytes held and 960 arriving, the first 600 complete a 9600-byte chunk and the other 360
        /// start the next one.
        /// </summary>
        private void Emit(byte[] src, int len)
        {
            Interlocked.Add(ref _totalBytes, len);
            for (int i = 0; i < len; i++)
            {
                _accum[_accumLen++] = src[i];
                if (_accumLen >= ChunkBytes) FlushAccum();
            }
        }

        /// <summary>
        /// Same chunking as Emit, with zero bytes in place of packet data.
        /// </summary>
        private void EmitSilence(int len)
        {
            Interlocked.Add(ref _totalBytes, len);
            for (int i = 0; i < len; i++)
            {
                _accum[_accumLen++] = 0;
                if (_accumLen >= ChunkBytes) FlushAccum();
            }
        }

        private void FlushAccum()
        {
            if (_accumLen == 0) return;
            // A fresh array of exactly _accumLen bytes, so a subscriber may keep it while _accum
            // is reused.
            var chunk = new byte[_accumLen];
            Array.Copy(_accum, chunk, _accumLen);
            // Reset before the invoke, so a throwing subscriber cannot leave the accumulator full.
            _accumLen = 0;
            try { PcmChunk?.Invoke(chunk); } catch { }
        }

        // ============================================================
        //   Stop — signal the event, join, release, drop
        // ============================================================

        public void Stop()
        {
            lock (_lock)
            {
                // Returns only when a stop has already been asked for and the client has been
                // released. A repeated Stop therefore does nothing.
                if (_stop && _client == null) return;
                _stop = true;
            }

            // Wakes the pump from WaitOne so it sees _stop without waiting out the 500 ms timeout.
            try { _evt?.Set(); } catch { }
            bool pumpExited = true;
            // Join returns false if the pump is still running after 1500 ms. The flush below is
            // then skipped.
            try { pumpExited = _pumpThread?.Join(1500) ?? true; } catch { }

            // Stops the stream before teardown releases the client.
            try { _client?.Stop(); } catch { }

            // Sends the final partial chunk, which is shorter than ChunkBytes; skipped while the
            // pump still runs, since the accumulator is its own.
            if (pumpExited) { try { FlushAccum(); } catch { } }

            // Clears _client and _evt, so both the guard above and a later Start see the object as
            // stopped.
            SafeTeardown();
            Volatile.Write(ref _running, 0);
            Log.Info($"ProcessLoopbackCapture: stopped ({Interlocked.Read(ref _totalBytes)} bytes)");
        }

        /// <summary>
        /// Each field is set to null before its object is released, so a repeated call finds
        /// nothing to release. Start's failure paths use this same routine.
        /// </summary>
        private void SafeTeardown()
        {
            var cap = _capture;
            _capture = null;
            if (cap != null)
            {
                try { Marshal.ReleaseComObject(cap); } catch { }
            }

            var cli = _client;
            _client = null;
            if (cli != null)
            {
                try { Marshal.ReleaseComObject(cli); } catch { }
            }

            var evt = _evt;
            _evt = null;
            try { evt?.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs Stop and swallows any exception from it.
        /// </summary>
        public void Dispose()
        {
            try { Stop(); } catch { }
        }
    }
}
