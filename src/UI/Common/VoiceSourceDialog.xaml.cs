/*
 * Lets the user choose the microphone that voice input records from. Every reveal goes through
 * RefreshAsync, which checks mic access first and only then lists capture devices; either outcome,
 * or any exception, ends with exactly one of the two panels visible. The list is rebuilt on each
 * successful refresh and its selection is restored from the saved device id. Confirm writes the
 * selected item back to settings, while Cancel and the titlebar close leave the setting unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fenvoria.UI.Common;

// Audio-INPUT (mic) selector dialog. Uses a ListPanel/PermPanel
// structure and re-checks mic access on each reveal (Loaded and Retry).
// Lists capture devices (<c>Realtime/MicCapture.cs</c>) with a
// "System default" entry first; the choice persists in
// AppSettings.VoiceInputDeviceId (null = system default). When mic access
// is not granted, a permission-guidance panel with Retry and an
// open-settings shortcut is shown instead.
public partial class VoiceSourceDialog : Window
{
    /// <summary>
    /// Set for the duration of RefreshAsync so that overlapping refreshes cannot interleave panel
    /// switches, such as a Retry click while the Loaded refresh is still awaiting.
    /// </summary>
    private bool _refreshing;
    private sealed class SourceItem
    {
        public required string DisplayName { get; init; }
        public string? DeviceId { get; init; }  // null = system default
    }

    public VoiceSourceDialog()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // A second call made during a refresh returns at once and is not queued, so that extra
        // Retry click does nothing.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus status
                = await Realtime.MicAccess.EnsureAsync();
            if (Realtime.MicAccess.IsAllowed(status))
            {
                var devices = await Realtime.MicCapture.ListCaptureDevicesAsync();
                BuildSourceList(devices);
                ShowListPanel();
            }
            else
            {
                Logging.Log.Info(
                    $"VoiceSourceDialog: mic not authorized ({status}) — "
                    + "showing permission-guidance panel");
                ShowPermissionPanel();
            }
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("VoiceSourceDialog: refresh failed: " + ex.Message);
            // A failure in either the access check or device enumeration falls back to the
            // permission panel, which keeps Retry reachable.
            ShowPermissionPanel();
        }
        finally
        {
            // Cleared in finally so a later Retry can run even after an exception.
            _refreshing = false;
        }
    }

    private void BuildSourceList(
        System.Collections.Generic.IReadOnlyList<Realtime.MicCapture.CaptureDevice>? devices)
    {
        var loc = I18n.LocalizationManager.Instance;
        var items = new System.Collections.Generic.List<SourceItem>
        {
            new SourceItem
            {
                DisplayName = loc.LookupString("Voice_Source_SystemDefault"),
                DeviceId = null,
            },
        };
        if (devices != null)
        {
            foreach (var d in devices)
                items.Add(new SourceItem { DisplayName = d.DisplayName, DeviceId = d.Id });
        }
        SourceList.ItemsSource = items;

        // Select current.
        string? current = Fenvoria.Settings.AppSettings.Shared.VoiceInputDeviceId;
        SourceItem? sel = null;
        foreach (var it in items)
        {
            // A null or empty saved id selects the system-default entry; any other id needs an
            // exact ordinal match on DeviceId.
            if (string.IsNullOrEmpty(current))
            {
                if (it.DeviceId == null) { sel = it; break; }
            }
            else if (string.Equals(it.DeviceId, current, StringComparison.Ordinal))
            {
                sel = it; break;
            }
        }
        // If the saved device is no longer listed, sel stays null and the first item, the system
        // default, is selected instead.
        SourceList.SelectedItem = sel ?? items[0];

        GuidanceText.Text = string.Format(
            loc.LookupString("VoiceSource_Guidance_Format"),
            Fenvoria.Settings.AppSettings.Shared.VoiceHotkey.DisplayString);
    }

    private void ShowListPanel()
    {
        PermPanel.Visibility = Visibility.Collapsed;
        ListPanel.Visibility = Visibility.Visible;
        SourceList.Focus();
        if (SourceList.SelectedItem is not null)
        {
            // The container can be null if the ListBoxItem has not been generated yet, in which
            // case only the ListBox itself holds focus.
            var container = SourceList.ItemContainerGenerator.ContainerFromItem(SourceList.SelectedItem)
                as ListBoxItem;
            container?.Focus();
        }
    }

    private void ShowPermissionPanel()
    {
        ListPanel.Visibility = Visibility.Collapsed;
        PermPanel.Visibility = Visibility.Visible;
        RetryButton.Focus();
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void OpenMicSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "ms-settings:privacy-microphone",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("VoiceSourceDialog: open mic settings failed: " + ex.Message);
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var item = SourceList.SelectedItem as SourceItem;
        if (item != null)
        {
            // An empty device id is stored as null, so it is saved the same way as the system
            // default.
            Fenvoria.Settings.AppSettings.Shared.VoiceInputDeviceId
                = string.IsNullOrEmpty(item.DeviceId) ? null : item.DeviceId;
        }
        // Runs even when nothing is selected; in that case the saved setting stays as it was.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitlebarClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
