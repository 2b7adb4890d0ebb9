using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenvoria.Capture;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.UI.RegionSelector;

/// <summary>
/// One selection: a dimmed, topmost window over the whole virtual screen where the user drags a
/// rectangle. It closes itself when done; <see cref="Result"/> then holds the rect in global
/// physical pixels, or null when it was cancelled (Esc, or closed from outside).
/// </summary>
public partial class RegionSelectorOverlay : Window
{
    /// <summary>
    /// Below this size (in DIPs) a press counts as a click: it takes the chip's rect at the cursor,
    /// or is ignored when there is no chip.
    /// </summary>
    private const double MinDragDip = 6;

    private readonly RECT? _anchor;
    private readonly int _chipWidth;
    private readonly int _chipHeight;
    private readonly RECT _virtualPx;
    private Point? _dragStart;

    public RECT? Result { get; private set; }

    public RegionSelectorOverlay(string prompt, RECT? anchor, string chipTitle, int chipWidth, int chipHeight)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        ChipTitle.Text = chipTitle;
        _anchor = anchor;
        _chipWidth = chipWidth;
        _chipHeight = chipHeight;
        // SystemParameters gives the virtual screen in DIPs at the system DPI; DipToPixels with no
        // anchor scales by that same DPI, so this is the virtual screen in physical pixels.
        _virtualPx = DpiHelper.DipToPixels(
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyLayout();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // WPF resizes the window for the new DPI; it must still cover the virtual screen, and the
        // DIP positions below change with the DPI.
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Physical pixels, so SetWindowPos rather than Left/Width (as RegionMaskEditor does).
        SetWindowPos(hwnd, IntPtr.Zero, _virtualPx.Left, _virtualPx.Top, _virtualPx.Width, _virtualPx.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);

        if (_anchor is { } anchor)
        {
            Place(AnchorRect, ToLocalDip(anchor));
            AnchorRect.Visibility = Visibility.Visible;
        }
        // The prompt sits at the top of the primary monitor, the one holding point (0, 0).
        var primary = MonitorInfo.Info(MonitorInfo.GetMonitorContaining(0, 0, 0, 0)).rcMonitor;
        Place(PromptHost, ToLocalDip(primary));
        var chip = DpiHelper.PixelsToDip(new RECT { Right = _chipWidth, Bottom = _chipHeight }, this);
        Chip.Width = chip.Width;
        Chip.Height = chip.Height;
    }

    /// <summary>A global pixel rect as a rect in this window's DIPs.</summary>
    private Rect ToLocalDip(RECT globalPx) => DpiHelper.PixelsToDip(MonitorInfo.ToLocal(globalPx, _virtualPx), this);

    private static void Place(FrameworkElement element, Rect rect)
    {
        Canvas.SetLeft(element, rect.X);
        Canvas.SetTop(element, rect.Y);
        element.Width = rect.Width;
        element.Height = rect.Height;
    }

    private bool HasChip => _chipWidth > 0 && _chipHeight > 0;

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Result is still null, so the selection ends as cancelled.
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var start = e.GetPosition(Surface);
        _dragStart = start;
        CaptureMouse();
        Chip.Visibility = Visibility.Collapsed;
        Place(SelectionRect, new Rect(start, start));
        SelectionRect.Visibility = Visibility.Visible;
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(Surface);
        if (_dragStart is { } start)
        {
            Place(SelectionRect, new Rect(start, pos));
            return;
        }
        // Before a drag the chip rides with the cursor, showing the size a click would take.
        if (!HasChip) return;
        Canvas.SetLeft(Chip, pos.X);
        Canvas.SetTop(Chip, pos.Y);
        Chip.Visibility = Visibility.Visible;
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start) return;
        _dragStart = null;
        ReleaseMouseCapture();
        var end = e.GetPosition(Surface);
        var selection = new Rect(start, end);

        RECT localPx;
        if (selection.Width >= MinDragDip && selection.Height >= MinDragDip)
        {
            localPx = DpiHelper.DipToPixels(selection.X, selection.Y, selection.Width, selection.Height, this);
        }
        else if (HasChip)
        {
            var at = DpiHelper.DipToPixels(end.X, end.Y, 0, 0, this);
            localPx = new RECT { Left = at.Left, Top = at.Top, Right = at.Left + _chipWidth, Bottom = at.Top + _chipHeight };
        }
        else
        {
            // A stray click: keep the overlay open for a real drag.
            SelectionRect.Visibility = Visibility.Collapsed;
            return;
        }

        Result = new RECT
        {
            Left = localPx.Left + _virtualPx.Left,
            Top = localPx.Top + _virtualPx.Top,
            Right = localPx.Right + _virtualPx.Left,
            Bottom = localPx.Bottom + _virtualPx.Top,
        };
        Close();
    }

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint hwndAfter, int X, int Y, int cx, int cy, uint flags);
}
