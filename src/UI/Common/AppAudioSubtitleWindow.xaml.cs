/*
 * Shows a live subtitle feed. Partial text goes to a single preview line and finished lines are
 * appended as scrolling bubbles. A one-second timer reports elapsed time from a caller-supplied
 * baseline through ElapsedTick, and the Stop button only raises StopRequested for the owner to act
 * on. Window position and size are restored from settings on Loaded and saved after a 600 ms
 * debounce. Saving is blocked until the restore has run. On a culture change, the last status and
 * rate are repainted from remembered values.
 */
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Settings;

namespace Fenvoria.UI.Common;

/// <summary>
/// Subtitle window for the in-progress app-audio session. The bubbles
/// list grows and scrolls to the end. Hosts the running clock + Stop button.
/// </summary>
public partial class AppAudioSubtitleWindow : Window
{
    /// <summary>
    /// Raised only by the Stop button. The window does not stop the session or close itself.
    /// </summary>
    public event Action? StopRequested;
    /// <summary>
    /// Fired once a second while running, and also directly by UpdateElapsed with a value the
    /// caller supplies.
    /// </summary>
    public event Action<TimeSpan>? ElapsedTick;

    private readonly ObservableCollection<string> _bubbles = [];
    private readonly DispatcherTimer _timer;
    private DateTime _baseline;
    /// <summary>
    /// Guards the tick handler, so elapsed time is reported only between Start and StopTimer.
    /// </summary>
    private bool _running;

    public AppAudioSubtitleWindow()
    {
        InitializeComponent();
        Bubbles.ItemsSource = _bubbles;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) =>
        {
            // Ticks are ignored unless Start has run and StopTimer has not run since.
            if (!_running) return;
            ElapsedTick?.Invoke(DateTime.UtcNow - _baseline);
        };
        // Each move or resize restarts this 600 ms countdown, so a three-second drag ends in one
        // settings write once the window sits still.
        _persistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _persistTimer.Tick += (_, _) => { _persistTimer.Stop(); PersistGeometry(); };

        // Restoring on Loaded means the XAML Width and Height are already applied when the
        // fallback places the window bottom-right.
        Loaded += (_, _) => RestoreGeometry();
        LocationChanged += (_, _) => SchedulePersist();
        SizeChanged += (_, _) => SchedulePersist();

        // Live language switch — the status and rate texts need to be
        // re-rendered with the new culture's strings. _currentStatus +
        // _currentRate remember what to repaint.
        _cultureHandler = (_, _) => Dispatcher.BeginInvoke(RefreshLocalizedText);
        LocalizationManager.Instance.CultureChanged += _cultureHandler;
        // Stopping the debounce timer would drop a pending save, so geometry is saved here
        // directly. The handler is then detached from the long-lived LocalizationManager
        // singleton.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _persistTimer.Stop();
            PersistGeometry();
            if (_cultureHandler is not null)
            {
                LocalizationManager.Instance.CultureChanged -= _cultureHandler;
                _cultureHandler = null;
            }
        };
    }

    private void RefreshLocalizedText()
    {
        var lm = LocalizationManager.Instance;
        switch (_currentStatus)
        {
            case StatusKind.Connecting:    StatusText.Text = lm.LookupString("AppAudio_Bar_Connecting");    break;
            case StatusKind.Active:        StatusText.Text = lm.LookupString("AppAudio_Bar_Active");        break;
            case StatusKind.Reconnecting:  StatusText.Text = lm.LookupString("AppAudio_Bar_Reconnecting");  break;
        }
        // A rate of zero or less means SetRate has not supplied a positive value, so RateText is
        // left unchanged.
        if (_currentRate > 0)
            RateText.Text = string.Format(lm.LookupString("AppAudio_Bar_Rate_Format"), _currentRate);
    }

    private void RestoreGeometry()
    {
        // First-render layout: bottom-right of the work area.
        // Restores last position/size if one's stored. Clamps to current
        // virtual screen so a monitor change doesn't strand the window
        // off-screen.
        try
        {
            // The stored form is "x,y,w,h", as written by PersistGeometry.
            if (TryParseRect(AppSettings.Shared.AppAudioSubWindowRect, out double x, out double y, out double w, out double h))
            {
                w = Math.Max(MinWidth, w);
                h = Math.Max(MinHeight, h);

                double vLeft   = SystemParameters.VirtualScreenLeft;
                double vTop    = SystemParameters.VirtualScreenTop;
                double vRight  = vLeft + SystemParameters.VirtualScreenWidth;
                double vBottom = vTop  + SystemParameters.VirtualScreenHeight;
                // Clamps the window onto the virtual screen. With a screen spanning 0 to 1920 and
                // w = 400, a stored x of 1800 becomes 1520 and a stored x of -50 becomes 0. If w
                // is wider than the screen, the outer Max pins the window to the left edge.
                x = Math.Max(vLeft, Math.Min(x, vRight  - w));
                y = Math.Max(vTop,  Math.Min(y, vBottom - h));

                Width  = w;
                Height = h;
                Left   = x;
                Top    = y;
                _geometryReady = true;
                return;
            }
        }
        catch (Exception ex) { Fenvoria.Logging.Log.Warn($"AppAudio sub geometry restore failed: {ex.Message}"); }

        // Used when nothing valid is stored or the restore threw. The window is placed 24 DIPs in
        // from the bottom-right of the primary work area.
        var wa = SystemParameters.WorkArea;
        Left = wa.Right  - Width  - 24;
        Top  = wa.Bottom - Height - 24;
        _geometryReady = true;
    }

    private static bool TryParseRect(string? raw, out double x, out double y, out double w, out double h)
    {
        // Outputs are zeroed first. A parse that fails part-way can still leave earlier outputs
        // set while returning false.
        x = y = w = h = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var parts = raw.Split(',');
        if (parts.Length != 4) return false;
        // Parses with the invariant culture to match the format PersistGeometry writes, so a
        // culture with a comma decimal separator cannot shift the fields. Width and height must be
        // positive, while x and y may be negative for monitors left of or above the primary.
        return double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
            && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out w)
            && double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out h)
            && w > 0 && h > 0;
    }

    private readonly DispatcherTimer _persistTimer;
    private bool _geometryReady;

    // Tracks the most-recently-painted status / rate so a culture switch
    // can re-render them with the new strings. Actual painting starts on
    // SetConnecting / SetRate calls.
    private enum StatusKind { None, Connecting, Active, Reconnecting }
    private StatusKind _currentStatus = StatusKind.None;
    private int _currentRate = 0;
    private EventHandler? _cultureHandler;

    private System.Windows.Point? _resizeStartScreen;
    private System.Windows.Size _resizeStartSize;

    private void SchedulePersist()
    {
        // Location and size events fire before RestoreGeometry has run. Without this guard they
        // would overwrite the stored rect with default geometry.
        if (!_geometryReady) return;
        _persistTimer.Stop();
        _persistTimer.Start();
    }

    private void PersistGeometry()
    {
        if (!_geometryReady) return;
        try
        {
            // Left and Top are NaN until the window has a position, and saving those would store
            // an unparseable rect.
            if (double.IsNaN(Left) || double.IsNaN(Top) || Width <= 0 || Height <= 0) return;
            // Values are rounded to whole DIPs before storing.
            AppSettings.Shared.AppAudioSubWindowRect =
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    Math.Round(Left), Math.Round(Top), Math.Round(Width), Math.Round(Height));
        }
        catch (Exception ex) { Fenvoria.Logging.Log.Warn($"AppAudio sub geometry persist failed: {ex.Message}"); }
    }

    // ── public update surface ─────────────

    public void ShowDelta(string partial)
    {
        // An empty partial hides the preview rather than showing a blank line.
        if (string.IsNullOrEmpty(partial))
        {
            PreviewText.Visibility = Visibility.Collapsed;
            return;
        }
        PreviewText.Text       = partial;
        PreviewText.Visibility = Visibility.Visible;
    }

    public void Finalize(string full)
    {
        // The preview is cleared even when the final text is blank, because that utterance has
        // ended either way.
        PreviewText.Text       = string.Empty;
        PreviewText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(full)) return;
        _bubbles.Add(full);
        // The empty-state placeholder stays hidden until Reset.
        EmptyText.Visibility = Visibility.Collapsed;
        ListScroll.ScrollToEnd();
    }

    public void Reset()
    {
        // Reset clears only the transcript. The timer, status and rate are left as they are.
        _bubbles.Clear();
        PreviewText.Text       = string.Empty;
        PreviewText.Visibility = Visibility.Collapsed;
        EmptyText.Visibility   = Visibility.Visible;
    }

    public void Start(DateTime baselineUtc)
    {
        // The baseline comes from the caller, so elapsed time counts from session start, not from
        // when the window opened. The first report arrives one second after Start.
        _baseline = baselineUtc;
        _running  = true;
        _timer.Start();
    }

    public void StopTimer()
    {
        _running = false;
        _timer.Stop();
    }

    /// <summary>
    /// Lets the owner push an elapsed value without the window's own timer running.
    /// </summary>
    public void UpdateElapsed(TimeSpan elapsed) => ElapsedTick?.Invoke(elapsed);

    public void SetConnecting()
    {
        // Recording the status lets RefreshLocalizedText repaint the right string after a culture
        // change.
        _currentStatus   = StatusKind.Connecting;
        StatusDot.Fill   = (Brush)FindResource("OnSurfaceMediumBrush");
        StatusText.Text  = LocalizationManager.Instance.LookupString("AppAudio_Bar_Connecting");
    }

    public void SetActive()
    {
        _currentStatus   = StatusKind.Active;
        StatusDot.Fill   = (Brush)FindResource("SunsetBrush");
        StatusText.Text  = LocalizationManager.Instance.LookupString("AppAudio_Bar_Active");
    }

    public void SetReconnecting()
    {
        _currentStatus   = StatusKind.Reconnecting;
        StatusDot.Fill   = (Brush)FindResource("OnSurfaceMediumBrush");
        StatusText.Text  = LocalizationManager.Instance.LookupString("AppAudio_Bar_Reconnecting");
    }

    public void ShowWholeSystemChip() => WholeSystemChip.Visibility = Visibility.Visible;

    public void SetRate(int rate)
    {
        // Stored so a later culture change can re-format the rate.
        _currentRate    = rate;
        RateText.Text   = string.Format(LocalizationManager.Instance.LookupString("AppAudio_Bar_Rate_Format"), rate);
    }

    public void SetMetrics(string used, string remain)
    {
        UsedText.Text   = used;
        RemainText.Text = remain;
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    /// <summary>
    /// Hiding does not raise Closed, so timers keep running and no final geometry save happens.
    /// </summary>
    private void HideButton_Click(object sender, RoutedEventArgs e) => Hide();

    private void DragBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be pressed.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void ResizeGrip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The start point and size are anchored so each move computes an absolute size, avoiding
        // drift from accumulated small deltas. Capturing the mouse keeps move events arriving
        // after the cursor leaves the grip.
        _resizeStartScreen = PointToScreen(e.GetPosition(this));
        _resizeStartSize   = new System.Windows.Size(ActualWidth, ActualHeight);
        ((System.Windows.UIElement)sender).CaptureMouse();
    }

    private void ResizeGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (_resizeStartScreen is null) return;
        System.Windows.Point screenPt = PointToScreen(e.GetPosition(this));
        // These deltas are in device pixels.
        double dxDip = screenPt.X - _resizeStartScreen.Value.X;
        double dyDip = screenPt.Y - _resizeStartScreen.Value.Y;
        // PointToScreen returns *device* pixels (physical). Width/Height
        // are WPF DIPs. On a display running above 100% DPI the same
        // mouse movement is a much bigger DIP delta — measurably more
        // visible the further the cursor moves. Convert back via the
        // DPI-scale transform so the math stays in DIPs.
        var source = PresentationSource.FromVisual(this);
        // Without a presentation source, the identity transform treats device pixels as DIPs.
        var transform = source?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
        // At 150% DPI, a 30-pixel device move becomes 20 DIPs.
        var dipDelta = transform.Transform(new System.Windows.Point(dxDip, dyDip));

        // The new size is clamped to the minimum size. The resulting SizeChanged event schedules a
        // debounced save.
        Width  = Math.Max(MinWidth,  _resizeStartSize.Width  + dipDelta.X);
        Height = Math.Max(MinHeight, _resizeStartSize.Height + dipDelta.Y);
    }

    private void ResizeGrip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ((System.Windows.UIElement)sender).ReleaseMouseCapture();
        // Clearing the anchor makes later moves over the grip do nothing until the next
        // mouse-down.
        _resizeStartScreen = null;
    }
}
