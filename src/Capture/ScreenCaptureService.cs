using System.Runtime.InteropServices;
using SkiaSharp;

namespace Fenvoria.Capture;

/// <summary>
/// Screen capture service built on Windows.Graphics.Capture. It captures via the compositor
/// and keeps one capture session per monitor, cropping each grabbed frame to the requested rect.
///
/// Surface note: WGC frames live on a GPU D3D11 texture. The IDirect3DSurface that
/// <c>Direct3D11CaptureFrame.Surface</c> returns is one step away from the underlying
/// ID3D11Texture2D (<see cref="Direct3D11Interop.GetTextureFromSurface"/>).
/// The CPU path then stages that texture into a CPU_READ texture and maps it.
/// </summary>
public sealed class ScreenCaptureService : IDisposable
{
    private readonly object _lock = new();
    private CaptureSession? _session;
    private nint _sessionMonitor;

    /// <summary>
    /// Rect is in global virtual-screen pixels. Zero or negative sizes are rejected before any
    /// monitor lookup or GPU work.
    /// </summary>
    public async Task<SKBitmap> CaptureAsync(MonitorInfo.RECT globalRectPx, CancellationToken ct = default)
    {
        if (globalRectPx.Width <= 0 || globalRectPx.Height <= 0)
            throw new ArgumentException("Capture rect has non-positive size.", nameof(globalRectPx));

        nint monitor = MonitorInfo.GetMonitorContaining(
            globalRectPx.Left, globalRectPx.Top, globalRectPx.Width, globalRectPx.Height);
        if (monitor == IntPtr.Zero)
            throw new InvalidOperationException("No monitor contains the requested rect.");

        // Monitor rect in GLOBAL coords (can be negative for left/above-of-primary monitors).
        MonitorInfo.MONITORINFOEX monInfo = MonitorInfo.Info(monitor);

        // One session is cached per monitor. Capturing on a different monitor than last time tears
        // down the old session and builds a new one.
        CaptureSession session = AcquireSession(monitor);
        SKBitmap fullMonitor;
        try
        {
            fullMonitor = await session.NextFrameAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Session may have died (e.g. device removed). Tear it down and retry once.
            Logging.Log.Warn($"Frame grab failed, recreating capture session: {ex.Message}");
            // Only one retry is made. If the fresh session also fails, that exception reaches the
            // caller.
            DisposeSession();
            session = AcquireSession(monitor);
            fullMonitor = await session.NextFrameAsync(ct).ConfigureAwait(false);
        }

        try
        {
            // The frame covers only this monitor, so the global rect is made relative to rcMonitor
            // before cropping.
            MonitorInfo.RECT local = MonitorInfo.ToLocal(globalRectPx, monInfo.rcMonitor);
            return CropToRect(fullMonitor, local);
        }
        finally
        {
            // CropToRect draws into a new bitmap, so the full-monitor frame is always released
            // here, even when the crop throws.
            fullMonitor.Dispose();
        }
    }

    private CaptureSession AcquireSession(nint monitor)
    {
        // _lock guards both _session and _sessionMonitor, so they always change together.
        lock (_lock)
        {
            if (_session is not null && _sessionMonitor == monitor)
                return _session;
            DisposeSessionUnsafe();
            _session = new CaptureSession(monitor);
            _sessionMonitor = monitor;
            return _session;
        }
    }

    private void DisposeSession() { lock (_lock) DisposeSessionUnsafe(); }

    /// <summary>
    /// The caller must hold _lock.
    /// </summary>
    private void DisposeSessionUnsafe()
    {
        _session?.Dispose();
        _session = null;
        _sessionMonitor = IntPtr.Zero;
    }

    public void Dispose()
    {
        DisposeSession();
    }

    private static SKBitmap CropToRect(SKBitmap source, MonitorInfo.RECT rect)
    {
        int x = Math.Max(0, rect.Left);
        int y = Math.Max(0, rect.Top);
        // The crop is clamped to the frame edges. For example, a 1920-wide frame with Left=1800 and
        // Width=300 gives w = min(1920, 2100) - 1800 = 120, and Left=-100 with Width=300 gives
        // w = 200 from x = 0.
        int w = Math.Min(source.Width, rect.Right) - x;
        int h = Math.Min(source.Height, rect.Bottom) - y;
        if (w <= 0 || h <= 0)
            throw new InvalidOperationException("Crop rect lies outside the captured monitor frame.");

        var cropped = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(cropped);
        canvas.DrawBitmap(source,
            new SKRect(x, y, x + w, y + h),
            new SKRect(0, 0, w, h));
        return cropped;
    }
}

/// <summary>
/// One capture session over a single monitor. Owns the D3D11 device and the WGC item/frame
/// pool/session, and creates a readback texture per grab. Disposed by the owning service via
/// <see cref="Dispose"/>; also torn down by <see cref="ScreenCaptureService"/> on failure.
/// </summary>
internal sealed partial class CaptureSession : IDisposable
{
    private readonly Vortice.Direct3D11.ID3D11Device _device;
    private readonly Vortice.Direct3D11.ID3D11DeviceContext _context;
    private readonly Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice _winrtDevice;
    private readonly Windows.Graphics.Capture.GraphicsCaptureItem _item;
    private readonly Windows.Graphics.Capture.Direct3D11CaptureFramePool _framePool;
    private readonly Windows.Graphics.Capture.GraphicsCaptureSession _captureSession;

    // Frame waiters in arrival order: each FrameArrived completes the oldest one still waiting.
    private readonly Queue<TaskCompletionSource<Windows.Graphics.Capture.Direct3D11CaptureFrame>> _pending = new();
    private readonly object _pendingLock = new();
    private bool _disposed;

    /// <summary>
    /// Creates a BGRA-capable hardware device, the WGC item for the monitor, a free-threaded
    /// two-buffer frame pool and the capture session, then starts capturing.
    /// </summary>
    public CaptureSession(nint monitor)
    {
        Vortice.Direct3D11.D3D11.D3D11CreateDevice(
            null,
            Vortice.Direct3D.DriverType.Hardware,
            Vortice.Direct3D11.DeviceCreationFlags.BgraSupport,
            null!,
            out _device!,
            out _context!).CheckError();
        _winrtDevice = Direct3D11Interop.CreateDevice(_device);
        _item = CreateItemForMonitor(monitor);
        _framePool = Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2,
            _item.Size);
        _framePool.FrameArrived += OnFrameArrived;
        _captureSession = _framePool.CreateCaptureSession(_item);
        _captureSession.StartCapture();
    }

    /// <summary>
    /// GraphicsCaptureItem.CreateForMonitor via the IGraphicsCaptureItemInterop interface
    /// activated off the GraphicsCaptureItem factory. The class id is handed in as an HSTRING
    /// created with WindowsCreateString and released with WindowsDeleteString.
    /// </summary>
    private static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForMonitor(nint monitor)
    {
        var iid = new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760"); // __uuidof(IGraphicsCaptureItemInterop)
        const string classId = "Windows.Graphics.Capture.GraphicsCaptureItem";
        WindowsCreateString(classId, (uint)classId.Length, out nint classIdHString);
        try
        {
            // ComImport maps methods by declaration order. CreateForWindow must stay declared
            // first even though only CreateForMonitor is called.
            Guid factoryIid = typeof(IGraphicsCaptureItemInterop).GUID;
            RoGetActivationFactory(classIdHString, ref factoryIid, out nint factory);
            try
            {
                var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
                // CreateForMonitor returns an HRESULT because of PreserveSig; a failure is turned
                // into an exception here.
                Marshal.ThrowExceptionForHR(interop.CreateForMonitor(monitor, ref iid, out nint itemPtr));
                try
                {
                    return WinRT.MarshalInspectable<Windows.Graphics.Capture.GraphicsCaptureItem>.FromAbi(itemPtr);
                }
                finally { Marshal.Release(itemPtr); }
            }
            finally { Marshal.Release(factory); }
        }
        finally { WindowsDeleteString(classIdHString); }
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(IntPtr window, [In] ref Guid iid, out IntPtr result);
        [PreserveSig]
        int CreateForMonitor(IntPtr monitor, [In] ref Guid iid, out IntPtr result);
    }

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT throw instead of being returned.
    /// </summary>
    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void RoGetActivationFactory(
        nint activatableClassId,
        [In] ref Guid iid,
        out nint factory);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        uint length,
        out nint hstring);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void WindowsDeleteString(nint hstring);

    /// <summary>Awaits the next composited frame, returned as an SKBitmap (copy).</summary>
    public Task<SKBitmap> NextFrameAsync(CancellationToken ct)
    {
        TaskCompletionSource<Windows.Graphics.Capture.Direct3D11CaptureFrame> tcs;
        lock (_pendingLock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CaptureSession));
            // Continuations run asynchronously, so the GPU readback does not run inline on the
            // FrameArrived callback thread.
            tcs = new TaskCompletionSource<Windows.Graphics.Capture.Direct3D11CaptureFrame>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Arming happens under the same lock Dispose uses. Once Dispose has run, no new waiter
            // can be armed. An earlier waiter still queued keeps its place.
            _pending.Enqueue(tcs);
        }
        return WaitAndConvertAsync(tcs, ct);
    }

    private async Task<SKBitmap> WaitAndConvertAsync(
        TaskCompletionSource<Windows.Graphics.Capture.Direct3D11CaptureFrame> tcs, CancellationToken ct)
    {
        using CancellationTokenRegistration reg = ct.Register(() => tcs.TrySetCanceled(ct));
        Windows.Graphics.Capture.Direct3D11CaptureFrame frame =
            await tcs.Task.ConfigureAwait(false);
        // The frame is released right after readback, which returns its buffer to the frame pool.
        using (frame)
        {
            return ConvertToSKBitmap(frame);
        }
    }

    private void OnFrameArrived(Windows.Graphics.Capture.Direct3D11CaptureFramePool sender, object args)
    {
        TaskCompletionSource<Windows.Graphics.Capture.Direct3D11CaptureFrame>? tcs;
        lock (_pendingLock)
        {
            // The waiter is taken before the frame is pulled, so each armed wait receives at most
            // one frame. Waiters already cancelled are passed over.
            while (_pending.TryDequeue(out tcs) && tcs.Task.IsCompleted) { }
        }
        // Every frame pulled here is either handed to a waiter or disposed, so pool buffers are
        // always returned.
        Windows.Graphics.Capture.Direct3D11CaptureFrame? frame = sender.TryGetNextFrame();
        if (frame is null) return;          // spurious wakeup
        if (tcs is null) { frame.Dispose(); return; } // no consumer waiting (e.g. race with short wait)
        if (!tcs.TrySetResult(frame)) frame.Dispose(); // the wait may already have been cancelled.
    }

    /// <summary>
    /// CPU readback: stage the GPU texture into a CPU_READ texture and memcpy.
    /// </summary>
    private unsafe SKBitmap ConvertToSKBitmap(Windows.Graphics.Capture.Direct3D11CaptureFrame frame)
    {
        using Vortice.Direct3D11.ID3D11Texture2D gpuTexture =
            Direct3D11Interop.GetTextureFromSurface(frame.Surface);
        Vortice.Direct3D11.Texture2DDescription desc = gpuTexture.Description;

        // CopyResource needs the destination to match the source's size and format. Staging usage
        // with CPU read is what allows Map.
        var staging = new Vortice.Direct3D11.Texture2DDescription
        {
            Width = desc.Width,
            Height = desc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = desc.Format,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = Vortice.Direct3D11.ResourceUsage.Staging,
            BindFlags = Vortice.Direct3D11.BindFlags.None,
            CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
            MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None,
        };

        using Vortice.Direct3D11.ID3D11Texture2D stagingTexture = _device.CreateTexture2D(ref staging);
        // Map on the staging texture waits for this GPU copy to finish before returning.
        _context.CopyResource(stagingTexture, gpuTexture);

        Vortice.Direct3D11.MappedSubresource mapped = _context.Map(
            stagingTexture, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            uint w = desc.Width, h = desc.Height;
            var bitmap = new SKBitmap((int)w, (int)h, SKColorType.Bgra8888, SKAlphaType.Premul);
            int dstRowBytes = bitmap.RowBytes;
            // This assumes 4 bytes per pixel, matching Bgra8888. A width of 1920 gives 7680 bytes.
            int srcRowBytes = (int)(w * 4);
            byte* src = (byte*)mapped.DataPointer.ToPointer();
            byte* dst = (byte*)bitmap.GetPixels().ToPointer();
            // Rows are copied one by one because RowPitch can be larger than w*4. Any padding at
            // the end of a row is skipped.
            for (uint row = 0; row < h; row++)
                Buffer.MemoryCopy(
                    src + row * mapped.RowPitch,
                    dst + row * dstRowBytes,
                    dstRowBytes,
                    srcRowBytes);
            return bitmap;
        }
        finally
        {
            // Unmapping in finally keeps the staging texture from staying mapped if bitmap
            // allocation throws.
            _context.Unmap(stagingTexture, 0);
        }
    }

    public void Dispose()
    {
        lock (_pendingLock)
        {
            if (_disposed) return;
            _disposed = true;
            // Any caller still waiting sees cancellation rather than hanging forever.
            foreach (var waiter in _pending) waiter.TrySetCanceled();
            _pending.Clear();
        }
        // The handler is removed before the pool is disposed. Each step is isolated so one failure
        // does not skip the rest.
        try { _framePool.FrameArrived -= OnFrameArrived; } catch { }
        try { _captureSession.Dispose(); } catch { }
        try { _framePool.Dispose(); } catch { }
        try { _winrtDevice.Dispose(); } catch { }
        try { _context.Dispose(); } catch { }
        try { _device.Dispose(); } catch { }
    }
}
