/*
 * Shows a borderless window over a rectangle held in device pixels and lets the user move it by
 * dragging its body or resize it from a bottom-right grip. The constructor only stores the
 * rectangle; it is first applied in OnSourceInitialized, once a native handle exists. Each drag
 * records the screen pointer and the rectangle at mouse-down, and each move rebuilds _rectPx from
 * those start values. The window is then repositioned through SetWindowPos, and RectChanged is
 * raised with the new rectangle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.UI.RegionSelector;

/// <summary>
/// Per-profile mask-region editor: a borderless window placed over the masked
/// area. Draggable by its body, resizable from a bottom-right grip. Raises
/// <see cref="RectChanged"/> on every change.
/// </summary>
public partial class RegionMaskEditor : Window
{
    /// <summary>
    /// Single source of truth for the window's placement; every drag recomputes it, and
    /// ApplyRectToWindow pushes it to the native window.
    /// </summary>
    private RECT _rectPx;

    public event Action<RECT>? RectChanged;

    public RECT CurrentRect => _rectPx;

    public RegionMaskEditor(RECT initialRectPx)
    {
        InitializeComponent();
        _rectPx = initialRectPx;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Before this point the handle is zero and ApplyRectToWindow returns without effect, so
        // the initial rectangle can only be applied here.
        ApplyRectToWindow();
    }

    private void ApplyRectToWindow()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Places the window in device pixels, bypassing WPF's DIP-based Left/Top/Width/Height; the
        // flags keep the current z-order and avoid stealing activation.
        SetWindowPos(
            hwnd,
            IntPtr.Zero,
            _rectPx.Left,
            _rectPx.Top,
            _rectPx.Width,
            _rectPx.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private void RaiseChanged() => RectChanged?.Invoke(_rectPx);

    private System.Windows.Point? _moveStartScreen;
    private RECT _moveStartRect;

    private void Fill_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // Screen coordinates are used because the window itself moves under the pointer, so
        // window-relative positions would drift during the drag.
        _moveStartScreen = PointToScreen(e.GetPosition(this));
        _moveStartRect = _rectPx;
        ((UIElement)sender).CaptureMouse();
    }

    private void Fill_MouseMove(object sender, MouseEventArgs e)
    {
        // A null start means no drag is active, so plain hover moves are ignored. A released button
        // ends a drag whose MouseUp was lost with the capture.
        if (e.LeftButton != MouseButtonState.Pressed) _moveStartScreen = null;
        if (_moveStartScreen is not { } start) return;
        var now = PointToScreen(e.GetPosition(this));
        // Example: start (100,100), now (112.6,95) gives dx 13, dy -5, and all four edges shift by
        // that, keeping the size unchanged.
        int dx = (int)Math.Round(now.X - start.X);
        int dy = (int)Math.Round(now.Y - start.Y);
        _rectPx = new RECT
        {
            Left = _moveStartRect.Left + dx,
            Top = _moveStartRect.Top + dy,
            Right = _moveStartRect.Right + dx,
            Bottom = _moveStartRect.Bottom + dy,
        };
        ApplyRectToWindow();
        RaiseChanged();
    }

    private void Fill_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).ReleaseMouseCapture();
        // Clearing the start point makes later MouseMove events without a press do nothing.
        _moveStartScreen = null;
    }

    private System.Windows.Point? _resizeStartScreen;
    private RECT _resizeStartRect;

    private void Grip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _resizeStartScreen = PointToScreen(e.GetPosition(this));
        _resizeStartRect = _rectPx;
        ((UIElement)sender).CaptureMouse();
        // Marks the press as handled so it is not routed on to other MouseDown handlers.
        e.Handled = true;
    }

    private void Grip_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) _resizeStartScreen = null;
        if (_resizeStartScreen is not { } start) return;
        var now = PointToScreen(e.GetPosition(this));
        int dx = (int)Math.Round(now.X - start.X);
        int dy = (int)Math.Round(now.Y - start.Y);
        // Both sizes are floored at 40 pixels. Example: a width of 200 dragged by dx -180 gives
        // 20, which becomes 40.
        int newWidth = Math.Max(40, _resizeStartRect.Width + dx);
        int newHeight = Math.Max(40, _resizeStartRect.Height + dy);
        // Bottom-right grip: the top-left corner stays anchored while width
        // and height follow the pointer.
        _rectPx = new RECT
        {
            Left = _resizeStartRect.Left,
            Top = _resizeStartRect.Top,
            Right = _resizeStartRect.Left + newWidth,
            Bottom = _resizeStartRect.Top + newHeight,
        };
        ApplyRectToWindow();
        RaiseChanged();
    }

    private void Grip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).ReleaseMouseCapture();
        _resizeStartScreen = null;
        e.Handled = true;
    }

    /// <summary>
    /// Win32 SetWindowPos flag values: keep z-order, and do not activate.
    /// </summary>
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint hwndAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint flags);
}
