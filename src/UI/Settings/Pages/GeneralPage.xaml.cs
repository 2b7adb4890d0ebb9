/*
 * Edits the general settings: four hotkey slots, the interface language and the voice input
 * device, and shows whether the conversation virtual microphone is installed. BindFromSettings
 * copies the stored values into the controls while _suppressEvents is set, so the selection
 * handlers do not write those values back. User actions write straight to AppSettings.Shared. A
 * hotkey change reported by the settings object queues a rebind through the dispatcher. The device
 * list is loaded asynchronously when the page is built and again each time it is entered, with a
 * system-default entry first.
 */
using System;
using System.ComponentModel;
using Fenvoria.Settings;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.Logging;
using Fenvoria.Models;

namespace Fenvoria.UI.Settings.Pages;

public partial class GeneralPage : UserControl, ISettingsPage
{
    /// <summary>
    /// Set while controls are filled from code, because setting ItemsSource, SelectedItem or a
    /// combo's selection raises SelectionChanged.
    /// </summary>
    private bool _suppressEvents;

    public GeneralPage()
    {
        InitializeComponent();
        BindFromSettings();
        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        Unloaded += (_, _) => AppSettings.Shared.PropertyChanged -= OnSettingsChanged;

        // Every completed capture commits the combo to its slot.
        HotkeyField.HotkeyCaptured += combo => AppSettings.Shared.Hotkey = combo;
        // The assignment alone stores the combo; if the settings object then reports the hotkey
        // change, OnSettingsChanged queues a rebind of all four fields.
        FlashHotkeyField.HotkeyCaptured += combo => AppSettings.Shared.FlashHotkey = combo;
        VoiceHotkeyField.HotkeyCaptured += combo => AppSettings.Shared.VoiceHotkey = combo;
        ConversationHotkeyField.HotkeyCaptured += combo => AppSettings.Shared.ConversationHotkey = combo;
        // populate input device list
        _ = PopulateVoiceSourcesAsync();
    }

    public void OnEnteringView()
    {
        BindFromSettings();
        // The device list is rebuilt on each entry, so devices added since the last visit appear.
        _ = PopulateVoiceSourcesAsync();
    }

    private async System.Threading.Tasks.Task PopulateVoiceSourcesAsync()
    {
        try
        {
            var devices = await Fenvoria.Realtime.MicCapture.ListCaptureDevicesAsync();
            // The first entry has a null Id for the system default; a stored null setting matches
            // it because string.Equals(null, null) is true.
            var items = new List<VoiceSourceVm> { new() { Id = null, DisplayName = I18n.LocalizationManager.Instance.LookupString("Voice_Source_SystemDefault") } };
            foreach (var d in devices)
                items.Add(new VoiceSourceVm { Id = d.Id, DisplayName = d.DisplayName });

            _suppressEvents = true;
            try
            {
                VoiceSourceBox.ItemsSource = items;
                // select current setting
                var current = AppSettings.Shared.VoiceInputDeviceId;
                VoiceSourceVm? selected = null;
                foreach (var it in items)
                {
                    if (string.Equals(it.Id, current, StringComparison.Ordinal))
                    {
                        selected = it;
                        break;
                    }
                }
                // If the stored device is not in the list, for example because it was unplugged,
                // the default entry is shown without changing the stored setting, since events are
                // suppressed.
                VoiceSourceBox.SelectedItem = selected ?? items[0];
            }
            finally
            {
                _suppressEvents = false;
            }
        }
        catch (Exception ex)
        {
            // On failure the box keeps whatever list it had before.
            Log.Warn("GeneralPage: voice source populate failed: " + ex.Message);
        }
    }

    private void VoiceSource_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (VoiceSourceBox.SelectedItem is VoiceSourceVm vm)
            AppSettings.Shared.VoiceInputDeviceId = vm.Id;
    }

    private void BindFromSettings()
    {
        _suppressEvents = true;
        try
        {
            var s = AppSettings.Shared;

            HotkeyField.Combo = s.Hotkey;
            FlashHotkeyField.Combo = s.FlashHotkey;
            VoiceHotkeyField.Combo = s.VoiceHotkey;
            ConversationHotkeyField.Combo = s.ConversationHotkey;

            RefreshConversationDeviceState();

            // Matches the enum name against the item Tags, ignoring case; when nothing matches,
            // the current selection is left as it is.
            SelectComboByTag(LanguageBox, s.Language.ToString());
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        // The Tag is parsed back into AppLanguage, and a Tag that does not parse is ignored.
        if (LanguageBox.SelectedItem is ComboBoxItem
            {
                Tag: string raw
            } && Enum.TryParse<AppLanguage>(raw, ignoreCase: true, out var lang))
            AppSettings.Shared.Language = lang;
    }

    private static void SelectComboByTag(ComboBox box, string targetTag)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem c && c.Tag is string tag &&
                string.Equals(tag, targetTag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = c;
                return;
            }
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the hotkey properties trigger a rebind; language or device changes made elsewhere
        // are not reflected until the page is entered again.
        if (e.PropertyName != nameof(AppSettings.Hotkey)
            && e.PropertyName != nameof(AppSettings.FlashHotkey)
            && e.PropertyName != nameof(AppSettings.VoiceHotkey)
            && e.PropertyName != nameof(AppSettings.ConversationHotkey)) return;
        Dispatcher.BeginInvoke((Action)BindFromSettings);
    }

    private void ChangeHotkey_Click(object sender, RoutedEventArgs e)
    {
        HotkeyField.StartRecording();
    }

    private void ChangeFlashHotkey_Click(object sender, RoutedEventArgs e)
    {
        FlashHotkeyField.StartRecording();
    }

    private void ChangeVoiceHotkey_Click(object sender, RoutedEventArgs e)
    {
        VoiceHotkeyField.StartRecording();
    }

    /// <summary>Starts capturing a combo for the Conversation slot.</summary>
    private void ChangeConversationHotkey_Click(object sender, RoutedEventArgs e)
    {
        ConversationHotkeyField.StartRecording();
    }

    /// <summary>Refreshes the "Conversation mic: Installed / Not installed"
    /// status line.</summary>
    private void RefreshConversationDeviceState()
    {
        if (ConversationDeviceState == null) return;
        ConversationDeviceState.Text = Fenvoria.Realtime.VirtualMicDevice.IsInstalled()
            ? I18n.LocalizationManager.Instance.LookupString("Conversation_Settings_Uninstall_State_On")
            : I18n.LocalizationManager.Instance.LookupString("Conversation_Settings_Uninstall_State_Off");
    }

    /// <summary>"Uninstall…" opens Windows' Apps &amp; features page.</summary>
    private void ConversationUninstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings URI instead of treating it as
            // an executable path.
            Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("F3: open apps&features failed: " + ex.Message);
        }
        // Windows Settings runs separately, so this refresh usually shows the state before any
        // uninstall; entering the page again refreshes it.
        RefreshConversationDeviceState();
    }

    /// <summary>
    /// One combo entry per capture device; a null Id stands for the system default.
    /// </summary>
    private sealed class VoiceSourceVm
    {
        public string? Id { get; init; }
        public string DisplayName { get; init; } = "";
    }
}
