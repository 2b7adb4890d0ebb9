/*
 * A WPF dialog where the user picks a conversation target language and a microphone capture
 * source, and both are stored in the shared settings. The chosen language code is written to
 * settings as soon as the combo selection changes. The device choice is written only when the user
 * confirms. On load, and on each refresh click, RefreshAsync rebuilds the device list with the
 * system-default entry first, then selects the saved device id again if it is still listed. The
 * _refreshing flag stops refreshes from overlapping, and confirm is blocked until a language is
 * chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Realtime;
using Fenvoria.Settings;

namespace Fenvoria.UI.Common;

/// <summary>
/// 对话模式设置对话框：选择目标语言与采集源（麦克风设备）。
///
/// 读写 <see cref="AppSettings.ConversationMicDeviceId"/>。刷新按钮重新枚举设备，并在列表首位
/// 放置「系统默认」项（保留用户已选的真实设备，除非该设备已离线才回退）。当只能枚举到
/// 「系统默认」一项时，列表下方显示提示卡片。
///
/// 返回值：<see cref="DialogResult"/> 为 <c>true</c> 表示用户点击确认，结果采集源写入
/// <see cref="SelectedDeviceId"/>：<c>null</c> 表示「系统默认」，非空串为 mic 设备 id；
/// 为 <c>false</c> 时不使用本对话框结果。
/// </summary>
public partial class ConversationSourceDialog : Window
{
    /// <summary>
    /// Pairs of display name and language code; the combo shows Item1 in this order, so a combo
    /// index maps straight to an entry here when LangCombo_Changed reads the code.
    /// </summary>
    internal static readonly (string, string)[] Languages =
    {
        ("简体中文", "zh"),
        ("English", "en"),
        ("Français", "fr"),
        ("Deutsch", "de"),
        ("हिन्दी", "hi"),
        ("Bahasa Indonesia", "id"),
        ("Italiano", "it"),
        ("日本語", "ja"),
        ("한국어", "ko"),
        ("Português", "pt"),
        ("Русский", "ru"),
        ("Español", "es"),
        ("Tiếng Việt", "vi"),
    };

    /// <summary>用户确认后的采集源，仅当 <see cref="DialogResult"/> 为 <c>true</c> 时有效。</summary>
    public string? SelectedDeviceId { get; private set; }

    /// <summary>
    /// Set while RefreshAsync runs, so a second call that arrives in the meantime returns at once
    /// instead of rebuilding the list again; one example is a refresh click during the load-time
    /// enumeration.
    /// </summary>
    private bool _refreshing;

    public ConversationSourceDialog()
    {
        InitializeComponent();

        // 填充语言下拉（显示名；语言代码写入设置）。
        LangCombo.ItemsSource = Array.ConvertAll(Languages, l => l.Item1);
        var iso = AppSettings.Shared.ConversationTargetLanguage;
        // If the saved code matches no entry, FindIndex returns -1 and nothing is selected, so
        // Confirm_Click will show the required-language hint.
        LangCombo.SelectedIndex = Array.FindIndex(Languages,
            l => string.Equals(l.Item2, iso, StringComparison.OrdinalIgnoreCase));

        // 打开时即枚举一次。
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void LangCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        var idx = LangCombo.SelectedIndex;
        // Skips the -1 index that a cleared selection reports, so the stored language is left as
        // it was.
        if (idx >= 0 && idx < Languages.Length)
        {
            AppSettings.Shared.ConversationTargetLanguage = Languages[idx].Item2;
            LangRequiredText.Visibility = Visibility.Collapsed;
        }
    }

    // ---- 刷新 ----

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;

        try
        {
            var lm = LocalizationManager.Instance;
            var items = new List<MicItem>
            {
                // null 表示系统默认设备。
                new() { DisplayName = lm.LookupString("Conversation_Source_SystemDefault"), DeviceId = null },
            };

            IReadOnlyList<MicCapture.CaptureDevice> devices;
            try
            {
                devices = await MicCapture.ListCaptureDevicesAsync();
            }
            catch (Exception e)
            {
                Log.Warn("ConversationSourceDialog: enumerate failed: " + e.Message);
                // A failed enumeration becomes an empty list, so the dialog still offers the
                // system-default row and shows the empty card.
                devices = Array.Empty<MicCapture.CaptureDevice>();
            }

            foreach (var d in devices)
                items.Add(new MicItem { DisplayName = d.DisplayName, DeviceId = d.Id });

            // 只有「系统默认」一项 = 未枚举到任何采集设备。
            EmptyCard.Visibility = items.Count <= 1 ? Visibility.Visible : Visibility.Collapsed;

            SourceList.ItemsSource = items;

            // 保留用户原选择（已离线回退默认）。
            var savedId = AppSettings.Shared.ConversationMicDeviceId;
            MicItem? match = null;
            // A null or empty saved id skips the search and selects the system-default row at
            // index 0; a saved id that is no longer listed falls back there too.
            if (!string.IsNullOrEmpty(savedId))
                foreach (MicItem it in items)
                    if (string.Equals(it.DeviceId, savedId, StringComparison.Ordinal))
                    {
                        match = it;
                        break;
                    }

            SourceList.SelectedItem = match ?? items[0];
            // The list gets focus first; if ContainerFromItem returns null, the ?. skips focusing
            // the row and the list keeps focus.
            SourceList.Focus();
            (SourceList.SelectedItem == null
                ? null
                : SourceList.ItemContainerGenerator.ContainerFromItem(SourceList.SelectedItem) as ListBoxItem)?.Focus();
        }
        catch (Exception e)
        {
            Log.Warn("ConversationSourceDialog: refresh failed: " + e.Message);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    // ---- 确认 / 取消 ----

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // 目标语言为必填项；未选先拦截。
        if (LangCombo.SelectedIndex < 0)
        {
            LangRequiredText.Visibility = Visibility.Visible;
            LangCombo.Focus();
            return;
        }

        // With no selected item, confirm does nothing and the dialog stays open.
        if (SourceList.SelectedItem is MicItem mic)
        {
            SelectedDeviceId = mic.DeviceId;
            AppSettings.Shared.ConversationMicDeviceId = mic.DeviceId;
            DialogResult = true;
            Close();
        }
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

    /// <summary>
    /// Row model for the source list; the one row built with a null DeviceId is the system-default
    /// entry.
    /// </summary>
    private sealed class MicItem
    {
        public required string DisplayName { get; init; }

        public string? DeviceId { get; init; }
    }
}
