using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fenvoria.I18n;
using Fenvoria.Models;
using Fenvoria.Settings;
using Fenvoria.UI.Common;
using Fenvoria.UI.RegionSelector;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.UI.Output;

/// <summary>
/// The translation overlay, placed on the output rect. It shows the controller's store and its
/// burst, task and voice state, and hands every user action back to the controller, which owns
/// the window (it creates it on Show and closes it on Hide).
/// </summary>
public partial class OutputWindow : Window
{
    private readonly OutputWindowController _controller;
    private RECT _rectPx;
    private RegionMaskEditor? _captureEditor;
    /// <summary>The recording's full length: the countdown starts there, so the largest value seen.</summary>
    private int _voiceFullSeconds;

    public OutputWindow(OutputWindowController controller)
    {
        InitializeComponent();
        _controller = controller;
        DataContext = controller;
        ApplyStyle();
        UpdateVoiceTray();
        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        controller.PropertyChanged += OnControllerChanged;
        controller.Store.Entries.CollectionChanged += OnEntriesChanged;
    }

    public void PlaceAndShow(RECT rectPx)
    {
        _rectPx = rectPx;
        // OnSourceInitialized applies the rect once the window has a handle.
        Show();
    }

    /// <summary>
    /// The mic choice, as a dialog over this window; VoiceSourceDialog saves it to
    /// AppSettings.VoiceInputDeviceId itself.
    /// </summary>
    public void ShowVoiceSourcePicker()
    {
        new VoiceSourceDialog { Owner = this }.ShowDialog();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyRectToWindow();
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // WPF resizes the window for the new DPI; it stays on the output rect.
        ApplyRectToWindow();
    }

    private void ApplyRectToWindow()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Physical pixels, so SetWindowPos rather than Left/Width (as RegionMaskEditor does).
        SetWindowPos(hwnd, IntPtr.Zero, _rectPx.Left, _rectPx.Top, _rectPx.Width, _rectPx.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Alt+F4 (SC_CLOSE) stops screen translation like the stop button: the controller then closes
    /// this window on Hide. Hide's own Close doesn't pass here, so it doesn't stop twice.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CLOSE)
        {
            handled = true;
            _controller.RaiseStop();
        }
        return IntPtr.Zero;
    }

    protected override void OnClosed(EventArgs e)
    {
        AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
        _controller.PropertyChanged -= OnControllerChanged;
        _controller.Store.Entries.CollectionChanged -= OnEntriesChanged;
        _captureEditor?.Close();
        base.OnClosed(e);
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // HideOriginal is bound in the entry template; the style is applied here.
        if (e.PropertyName == nameof(AppSettings.OutputStyle))
            ApplyStyle();
    }

    private void ApplyStyle()
    {
        var style = AppSettings.Shared.OutputStyle;
        RootBorder.Background = style.BackgroundColor.WpfBrush;
        RootBorder.BorderBrush = style.BorderColor.WpfBrush;
        RootBorder.BorderThickness = new Thickness(style.BorderWidth);
        // The entry text blocks inherit these.
        EntriesList.Foreground = style.FontColor.WpfBrush;
        EntriesList.FontSize = style.FontSize;
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add) return;
        // The new entry has no height until layout has run, so the scroll waits for it.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var scroll = new DoubleAnimation(EntriesScroll.VerticalOffset, EntriesScroll.ScrollableHeight,
                TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            EntriesScroll.BeginAnimation(ScrollViewerHelper.AnimatedOffsetProperty, scroll);
        });
    }

    private void OnControllerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OutputWindowController.VoiceState)
            or nameof(OutputWindowController.VoiceRemainingSeconds))
            UpdateVoiceTray();
    }

    private void UpdateVoiceTray()
    {
        var state = _controller.VoiceState;
        var seconds = _controller.VoiceRemainingSeconds;
        VoiceTray.Visibility = state == VoiceUiState.Idle ? Visibility.Collapsed : Visibility.Visible;
        VoiceCountdown.Visibility = state == VoiceUiState.Recording ? Visibility.Visible : Visibility.Collapsed;
        VoiceSpinner.Visibility = state == VoiceUiState.Sending ? Visibility.Visible : Visibility.Collapsed;
        if (state != VoiceUiState.Recording)
        {
            _voiceFullSeconds = 0;
            VoiceText.Text = state == VoiceUiState.Sending
                ? LocalizationManager.Instance.LookupString("Output_Voice_Sending")
                : "";
            return;
        }
        _voiceFullSeconds = Math.Max(_voiceFullSeconds, seconds);
        VoiceCountdown.Progress = _voiceFullSeconds == 0 ? 0 : (double)seconds / _voiceFullSeconds;
        VoiceText.Text = string.Format(
            LocalizationManager.Instance.LookupString("Output_Voice_Recording_Format"), seconds);
    }

    private void Capture_Click(object sender, RoutedEventArgs e) => _controller.RaiseTrigger();

    private void Burst_Click(object sender, RoutedEventArgs e) => _controller.RaiseBurstToggle();

    private void Clear_Click(object sender, RoutedEventArgs e) => _controller.RaiseClear();

    private void Settings_Click(object sender, RoutedEventArgs e) => _controller.OpenSettings();

    private void Stop_Click(object sender, RoutedEventArgs e) => _controller.RaiseStop();

    private void Retranslate_Click(object sender, RoutedEventArgs e)
    {
        // The menu item takes the entry's DataContext from the context menu's placement target.
        if ((sender as FrameworkElement)?.DataContext is OutputEntry entry)
            _controller.RaiseRetranslate(entry);
    }

    /// <summary>
    /// Opens the capture-rect editor over the capture rect, or closes it when open. Each move or
    /// resize goes to the pipeline, so the next capture uses the new rect.
    /// </summary>
    private void EditCapture_Click(object sender, RoutedEventArgs e)
    {
        if (_captureEditor is not null)
        {
            _captureEditor.Close();
            return;
        }
        if (_controller.CurrentCaptureRect() is not { } rect) return;
        var editor = new RegionMaskEditor(rect);
        editor.HintLabel.Text = LocalizationManager.Instance.LookupString("Output_CaptureEditor_Hint");
        editor.RectChanged += _controller.RaiseCaptureRectEdited;
        editor.Closed += (_, _) => _captureEditor = null;
        _captureEditor = editor;
        editor.Show();
    }

    private void Mic_Click(object sender, RoutedEventArgs e) => _controller.RaiseVoiceSourcePick();

    private void VoiceCancel_Click(object sender, RoutedEventArgs e) => _controller.RaiseVoiceCancel();

    private void ManualSubmit_Click(object sender, RoutedEventArgs e) => _controller.ManualStore.Submit();

    private void ManualInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Submit re-checks its own guard (blank input, request in flight).
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _controller.ManualStore.Submit();
    }

    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_CLOSE = 0xF060;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint hwndAfter, int X, int Y, int cx, int cy, uint flags);
}
