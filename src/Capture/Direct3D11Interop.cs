using System;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using DxIDXGIDevice = Vortice.DXGI.IDXGIDevice;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace Fenvoria.Capture;

/// <summary>
/// Helpers for the Windows.Graphics.Capture → Direct3D11 → WPF rendering chain.
/// </summary>
internal static class Direct3D11Interop
{
    /// <summary>
    /// Wraps an IDXGIDevice pointer into the IInspectable behind a WinRT IDirect3DDevice, which
    /// Windows.Graphics.Capture requires.
    /// </summary>
    [DllImport("d3d11.dll", SetLastError = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        IntPtr dxgiDevice, out IntPtr graphicsDevice);

    /// <summary>
    /// The GUID must match the Windows SDK's definition, or the query for it fails.
    /// </summary>
    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    public static IDirect3DDevice CreateDevice(ID3D11Device d3dDevice)
    {
        // QueryInterface takes its own reference; disposal releases it after the call, and the
        // WinRT device keeps whatever it needs.
        using var dxgiDevice = d3dDevice.QueryInterface<DxIDXGIDevice>();

        int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var graphicsDevice);
        if (hr != 0) throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException("CreateDirect3D11DeviceFromDXGIDevice failed");

        try
        {
            return MarshalInspectable<IDirect3DDevice>.FromAbi(graphicsDevice);
        }
        finally
        {
            // The COM AddRef was already taken by CreateDirect3D11DeviceFromDXGIDevice, and the WinRT
            // wrapper just made its own AddRef via FromAbi. Release ours so the only outstanding ref
            // is on the wrapper.
            Marshal.Release(graphicsDevice);
        }
    }

    public static ID3D11Texture2D GetTextureFromSurface(IDirect3DSurface surface)
    {
        var raw = (IWinRTObject)surface;
        var iid = typeof(IDirect3DDxgiInterfaceAccess).GUID;
        // The ObjectReference is released on exit; the RCW made from it below keeps its own
        // reference.
        using var unknown = raw.NativeObject.As(iid);
        var access = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(unknown.ThisPtr);

        var textureIid = typeof(ID3D11Texture2D).GUID;
        // GetInterface hands back a referenced pointer that the returned wrapper owns, so the
        // caller must dispose the texture.
        var ptr = access.GetInterface(ref textureIid);
        if (ptr == IntPtr.Zero) throw new InvalidOperationException("Surface did not expose ID3D11Texture2D.");
        return new ID3D11Texture2D(ptr);
    }
}

/// <summary>
/// Helpers for converting between pixel rectangles (as returned by GDI / WGC) and DIP rectangles
/// (as expected by WPF). WPF always operates in DIPs; coordinates from Win32 APIs are in physical
/// pixels and need scaling by the visual's DPI before being used for overlay positioning.
/// </summary>
public static class DpiHelper
{
    [DllImport("user32.dll")]
    private static extern int GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(IntPtr hwnd);

    /// <summary>System-wide DPI (96 = 100%), or 96 if the call is unavailable.</summary>
    public static int SystemDpi
    {
        get
        {
            // On systems without GetDpiForSystem the P/Invoke throws, and 96 is used.
            try { return GetDpiForSystem(); }
            catch { return 96; }
        }
    }

    /// <summary>DPI of the monitor the visual is currently displayed on.</summary>
    public static int DpiOf(System.Windows.Media.Visual visual)
    {
        var source = System.Windows.PresentationSource.FromVisual(visual);
        if (source == null) return SystemDpi;
        // M11 is the horizontal device scale: 1.5 gives 144 DPI. The vertical scale is taken to be
        // the same.
        return (int)Math.Round(source.CompositionTarget.TransformToDevice.M11 * 96);
    }

    public static System.Windows.Rect PixelsToDip(MonitorInfo.RECT pxRect, System.Windows.Media.Visual? anchor = null)
    {
        // With no anchor the system DPI is used, which can differ from the DPI of the monitor the
        // rect is on.
        int dpi = anchor != null ? DpiOf(anchor) : SystemDpi;
        // At 144 DPI the scale is 2/3, so a left edge at 300 px becomes 200 DIP.
        double scale = 96.0 / dpi;
        return new System.Windows.Rect(
            pxRect.Left * scale,
            pxRect.Top * scale,
            pxRect.Width * scale,
            pxRect.Height * scale);
    }

    public static MonitorInfo.RECT DipToPixels(double left, double top, double width, double height,
        System.Windows.Media.Visual? anchor = null)
    {
        int dpi = anchor != null ? DpiOf(anchor) : SystemDpi;
        // Edges are rounded separately rather than the width, so the width can differ by one: at
        // 1.5, left 1 and width 1 give pixel edges 2 and 3, a width of 1 rather than round(1.5) =
        // 2.
        double scale = dpi / 96.0;
        return new MonitorInfo.RECT
        {
            Left   = (int)Math.Round(left * scale),
            Top    = (int)Math.Round(top * scale),
            Right  = (int)Math.Round((left + width) * scale),
            Bottom = (int)Math.Round((top + height) * scale),
        };
    }
}

/// <summary>
/// Multi-monitor utilities. Coordinates in this rect type are Windows virtual-desktop coordinates
/// (signed, and dependent on the monitor arrangement); WPF positions windows in DIPs. Get this
/// right against a second monitor or production capture will be cropped to the wrong region.
/// </summary>
public static class MonitorInfo
{
    /// <summary>
    /// Field order matches the Win32 RECT because MONITORINFOEX marshals it by layout; Right and
    /// Bottom are exclusive.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    public struct POINT
    {
        public int X; public int Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    public static IntPtr GetMonitorContaining(int x, int y, int w, int h)
    {
        // Uses the rect's centre (integer halves) and falls back to the nearest monitor when the
        // centre is off every display.
        var pt = new POINT(x + w / 2, y + h / 2);
        return MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
    }

    public static MONITORINFOEX Info(IntPtr hMonitor)
    {
        var info = new MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<MONITORINFOEX>() };
        GetMonitorInfo(hMonitor, ref info);
        return info;
    }

    /// Convert a virtual-desktop rect to monitor-local.
    public static RECT ToLocal(RECT rect, RECT monitor) => new()
    {
        Left   = rect.Left   - monitor.Left,
        Top    = rect.Top    - monitor.Top,
        Right  = rect.Right  - monitor.Left,
        Bottom = rect.Bottom - monitor.Top,
    };
}
