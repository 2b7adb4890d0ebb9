using System;
using System.Windows;
using static Fenvoria.Capture.MonitorInfo;
using Fenvoria.Models;
using Fenvoria.Realtime;
using Fenvoria.UI.Settings;

namespace Fenvoria.UI.Output;

/// <summary>
/// Owns the lifetime of the translation output window. The controller is wired from
/// App: it exposes a Store that the host pumps, the per-window STOP/TRIGGER/CLEAR
/// events that raise back to App, and Show/Hide that place the window over the
/// capture rect.
/// </summary>
public sealed class OutputWindowController : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Decorative mic-tray state binding for the output window. Becomes Recording
    /// (time countdown) or Sending (while the clip is sent) only while the
    /// realtime-voice tray is engaged. The host pushes values through
    /// <see cref="SetVoiceState"/>.
    /// </summary>
    private VoiceUiState _voiceState;
    private int _voiceRemainingSeconds;
    /// <summary>
    /// Null while no window exists. Show creates a new window and Hide closes it and sets this back
    /// to null.
    /// </summary>
    private OutputWindow? _window;

    public VoiceUiState VoiceState
    {
        get => _voiceState;
        private set
        {
            // Equal values return early so bindings only get PropertyChanged on a real change.
            if (_voiceState == value)
            {
                return;
            }
            _voiceState = value;
            OnPropertyChanged();
        }
    }

    public int VoiceRemainingSeconds
    {
        get => _voiceRemainingSeconds;
        private set
        {
            if (_voiceRemainingSeconds == value)
            {
                return;
            }
            _voiceRemainingSeconds = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Both values are set in one call or one queued callback, so bindings never see the new state
    /// with the old countdown.
    /// </summary>
    public void SetVoiceState(VoiceUiState state, int remainingSeconds)
    {
        // Host pumps this from a non-UI thread; piggy-back on the existing
        // dispatcher pattern (matches SetBurstState / SetActiveTaskCount).
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // A null dispatcher means no WPF Application is running, so the values are applied on the
        // calling thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            VoiceState = state;
            VoiceRemainingSeconds = remainingSeconds;
            return;
        }
        // BeginInvoke returns before the values are set, so the caller may briefly read the old
        // values.
        dispatcher.BeginInvoke(new System.Action(() =>
        {
            VoiceState = state;
            VoiceRemainingSeconds = remainingSeconds;
        }));
    }

    /// <summary>
    /// Wire from the host to the output window's slide-up inline source-picker card.
    /// Mirrors the burst toggle pattern: a fire-and-forget marshal onto the UI
    /// dispatcher when needed.
    /// </summary>
    public void ShowVoiceSourcePicker()
    {
        // Apply reads _window when it runs, so a window closed before the queued call runs is
        // simply skipped.
        void Apply()
        {
            _window?.ShowVoiceSourcePicker();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }
        dispatcher.BeginInvoke(new System.Action(Apply));
    }

    public event System.Action? StopRequested;
    public event System.Action? TriggerRequested;
    public event System.Action? ClearRequested;
    public event System.Action? BurstToggleRequested;
    public event Action<OutputEntry>? RetranslateRequested;
    public event Action<RECT>? CaptureRectEdited;
    /// <summary>
    /// Fires when the user confirms a source device in the inline picker.
    /// </summary>
    public event System.Action? VoiceSourcePickRequested;
    /// <summary>
    /// Fires on Esc/backdrop dismiss of the inline picker.
    /// </summary>
    public event System.Action? VoiceCancelRequested;

    internal void RaiseVoiceSourcePick() => VoiceSourcePickRequested?.Invoke();
    internal void RaiseVoiceCancel() => VoiceCancelRequested?.Invoke();

    /// <summary>
    /// Delegate provided by App to retrieve the current (possibly edited) capture rect.
    /// This allows retranslation to use updated capture box coordinates.
    /// </summary>
    public Func<RECT>? GetCaptureRect { get; set; }

    /// <summary>
    /// Holds manual translations requested by the user (bubbles without a translation yet).
    /// Manual entries are translated directly from the bubble's text — no live capture.
    /// </summary>
    public ManualTranslationStore ManualStore { get; } = new();

    public OutputStore Store { get; } = new();

    private int _activeTaskCount;

    public int ActiveTaskCount
    {
        get => _activeTaskCount;
        private set
        {
            if (_activeTaskCount == value)
                return;

            _activeTaskCount = value;
            OnPropertyChanged();
        }
    }

    public void SetActiveTaskCount(int count)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ActiveTaskCount = count;
            return;
        }

        dispatcher.BeginInvoke(() => ActiveTaskCount = count);
    }

    private bool _isBursting;

    public bool IsBursting
    {
        get => _isBursting;
        private set
        {
            if (_isBursting == value)
                return;

            _isBursting = value;
            OnPropertyChanged();
        }
    }

    private string _burstStatusText = "";

    public string BurstStatusText
    {
        get => _burstStatusText;
        private set
        {
            if (_burstStatusText == value)
                return;

            _burstStatusText = value;
            OnPropertyChanged();
        }
    }

    public void SetBurstState(bool active, string statusText)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            IsBursting = active;
            BurstStatusText = statusText;
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            IsBursting = active;
            BurstStatusText = statusText;
        });
    }

    public void Show(RECT rectPx)
    {
        // A visible window is left where it is, so a second Show with a different rect does not
        // move it.
        if (_window is not null && _window.IsVisible)
            return;

        // Closes a window that exists but is hidden and resets session state before the new window
        // is created.
        Hide();
        _window = new OutputWindow(this);
        _window.PlaceAndShow(rectPx);
    }

    public void Hide()
    {
        if (_window is not null)
        {
            try
            {
                // A failed Close is only logged, and _window is still cleared so the next Show can
                // build a new window.
                _window.Close();
            }
            catch (Exception ex)
            {
                Logging.Log.Warn($"Closing output window failed: {ex.Message}");
            }
            _window = null;
        }
        // Session boundary: next show starts numbering at #1 again.
        ManualStore.Reset();
        ActiveTaskCount = 0;
    }

    internal void RaiseStop() => StopRequested?.Invoke();
    internal void RaiseTrigger() => TriggerRequested?.Invoke();
    internal void RaiseClear()
    {
        // Local clear so the cascade dies immediately; the host still tears down the
        // pipeline + flips the Start/Stop button via the same event.
        Store.Clear();
        ClearRequested?.Invoke();
    }
    internal void RaiseBurstToggle() => BurstToggleRequested?.Invoke();
    internal void RaiseCaptureRectEdited(RECT rect) => CaptureRectEdited?.Invoke(rect);
    internal void RaiseRetranslate(OutputEntry entry) => RetranslateRequested?.Invoke(entry);
    /// <summary>
    /// Returns null until App assigns GetCaptureRect.
    /// </summary>
    internal RECT? CurrentCaptureRect() => GetCaptureRect?.Invoke();

    internal void OpenSettings()
    {
        // Modeless. Anchors to the output window when one is open, else the foreground.
        SettingsWindow.ShowOrFocus(_window);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
