using System;
using System.Windows.Controls;
using System.Windows.Input;
using Fenvoria.I18n;
using Fenvoria.Models;

namespace Fenvoria.UI.Settings.Pages;

/// <summary>
/// Shows a hotkey as "Ctrl+Alt+A"; after <see cref="StartRecording"/> it takes keyboard focus and
/// turns the next full combo the user presses into <see cref="HotkeyCaptured"/>.
/// </summary>
public partial class HotkeyRecorderField : UserControl
{
    private HotkeyCombo _combo = HotkeyCombo.Default;
    private bool _recording;

    /// <summary>Raised once per recording, with the combo the user pressed.</summary>
    public event Action<HotkeyCombo>? HotkeyCaptured;

    public HotkeyRecorderField()
    {
        InitializeComponent();
        ComboText.Text = _combo.DisplayString;
    }

    public HotkeyCombo Combo
    {
        get => _combo;
        set
        {
            _combo = value;
            // The prompt stays up while recording; the new combo shows when recording ends.
            if (!_recording) ComboText.Text = value.DisplayString;
        }
    }

    /// <summary>Shows the prompt and waits for a combo; Esc or leaving the field ends it unchanged.</summary>
    public void StartRecording()
    {
        _recording = true;
        ComboText.Text = LocalizationManager.Instance.LookupString("HotkeyRecorder_Prompt");
        Focus();
    }

    private void StopRecording()
    {
        _recording = false;
        ComboText.Text = _combo.DisplayString;
    }

    private void Field_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_recording) return;
        // Every key is taken while recording, so Tab, Enter or Alt don't act on the window.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the pressed key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            StopRecording();
            return;
        }
        // Null for a bare modifier or a key without Ctrl, Alt, Shift or Win: keep waiting.
        var combo = HotkeyCombo.FromWpf(key, Keyboard.Modifiers);
        if (combo is null) return;
        _combo = combo;
        StopRecording();
        HotkeyCaptured?.Invoke(combo);
    }

    private void Field_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_recording) StopRecording();
    }
}
