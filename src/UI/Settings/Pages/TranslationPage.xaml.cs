/*
 * Settings page that mirrors translation options from AppSettings.Shared into its controls and
 * writes each user edit straight back. BindFromSettings runs at construction and again on every
 * OnEnteringView, with _suppressEvents raised so the control change handlers do not echo loaded
 * values back into settings. Both model combo boxes share one list of ModelOption items: Id is the
 * persisted value, and the label is looked up again whenever the localisation source raises an
 * indexer change. The subscription to settings changes is removed when the page unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.I18n;
using Fenvoria.Settings;

namespace Fenvoria.UI.Settings.Pages;

public partial class TranslationPage : UserControl, ISettingsPage
{
    /// <summary>
    /// UI-only model option: stores the pinned <see cref="Id"/> (persisted value)
    /// alongside a localised <see cref="DisplayLabel"/> so <c>ModelName</c> is
    /// never written from a display string.
    /// </summary>
    public sealed class ModelOption : INotifyPropertyChanged
    {
        /// <summary>
        /// Value written to ModelName or ManualModelName; a stored name that selects no option
        /// leaves SelectedItem null, which BindFromSettings corrects.
        /// </summary>
        public string Id { get; }

        public string LabelKey { get; }

        /// <summary>
        /// Looked up on every read, so it always reflects the current language rather than a value
        /// cached at construction.
        /// </summary>
        public string DisplayLabel => LocalizationManager.Instance.LookupString(LabelKey);

        public ModelOption(string id, string labelKey)
        {
            Id = id;
            LabelKey = labelKey;
            // A weak event subscription to the "Item[]" indexer change, so options do not need to
            // unsubscribe and are not kept alive by the localisation singleton.
            PropertyChangedEventManager.AddHandler(
                LocalizationManager.Instance,
                OnLocalizationChanged,
                "Item[]");
        }

        /// <summary>
        /// Re-announces DisplayLabel so bound views fetch the newly localised text.
        /// </summary>
        private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayLabel)));

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Supplies the label wherever an item is shown as plain text.
        /// </summary>
        public override string ToString() => DisplayLabel;
    }

    /// <summary>
    /// True only while BindFromSettings writes into controls; every change handler returns early
    /// while it is set.
    /// </summary>
    private bool _suppressEvents;

    private static IReadOnlyList<ModelOption> BuildModelOptions() => new List<ModelOption>
    {
        new ModelOption(AppSettings.ModelIdFast, "TranslationPage_Model_Fast"),
        new ModelOption(AppSettings.ModelIdQuality, "TranslationPage_Model_Quality"),
    };

    public TranslationPage()
    {
        InitializeComponent();

        // Both boxes share one list and the same option instances.
        var modelOptions = BuildModelOptions();
        AutoModelBox.ItemsSource = modelOptions;
        ManualModelBox.ItemsSource = modelOptions;

        BindFromSettings();

        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        Unloaded += (_, _) => AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
    }

    /// <summary>
    /// Cross-process settings may have been rewritten by another process while
    /// this page instance was cached and hidden; re-bind on every view entry
    /// instead of trusting the constructor-time snapshot.
    /// </summary>
    public void OnEnteringView() => BindFromSettings();

    private void BindFromSettings()
    {
        _suppressEvents = true;
        try
        {
            var cfg = AppSettings.Shared;
            GameNameBox.Text = cfg.GameName;
            AutoTargetLangBox.Text = cfg.TargetLanguage;
            AutoModelBox.SelectedValue = cfg.ModelName;
            HideOriginalToggle.IsChecked = cfg.HideOriginal;
            // Clamps stored values into the slider's 1–10 range, for example 0.5 becomes 1 and 30
            // becomes 10.
            BurstIntervalSlider.Value = Math.Max(1, Math.Min(10, cfg.PollIntervalSeconds));
            UpdateBurstIntervalText();
            ManualTargetLangBox.Text = cfg.ManualTargetLanguage;
            ManualModelBox.SelectedValue = cfg.ManualModelName;

            // Invariant guard: never persist a blank model. Falls back to the
            // Flash-Lite default.
            if (AutoModelBox.SelectedItem is null)
            {
                // Settings are written explicitly because the SelectedValue change below is
                // suppressed and would not persist itself.
                AppSettings.Shared.ModelName = AppSettings.ModelIdFast;
                AutoModelBox.SelectedValue = AppSettings.ModelIdFast;
            }
            if (ManualModelBox.SelectedItem is null)
            {
                AppSettings.Shared.ManualModelName = AppSettings.ModelIdFast;
                ManualModelBox.SelectedValue = AppSettings.ModelIdFast;
            }
        }
        finally
        {
            // Resets in finally so a throwing setter cannot leave all handlers permanently muted.
            _suppressEvents = false;
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    private void GameName_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        AppSettings.Shared.GameName = GameNameBox.Text;
    }

    private void AutoTargetLang_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        AppSettings.Shared.TargetLanguage = AutoTargetLangBox.Text;
    }

    private void AutoModel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        // A cleared selection matches no ModelOption, so no blank value is ever written.
        if (AutoModelBox.SelectedItem is ModelOption opt)
            AppSettings.Shared.ModelName = opt.Id;
    }

    private void HideOriginal_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        // IsChecked is nullable; only true counts as checked, while false and null both store
        // false.
        AppSettings.Shared.HideOriginal = HideOriginalToggle.IsChecked == true;
    }

    private void ManualTargetLang_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        AppSettings.Shared.ManualTargetLanguage = ManualTargetLangBox.Text;
    }

    private void ManualModel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (ManualModelBox.SelectedItem is ModelOption opt)
            AppSettings.Shared.ManualModelName = opt.Id;
    }

    private void BurstInterval_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while InitializeComponent is still running, before the
        // page is initialised; IsInitialized skips those calls.
        if (!IsInitialized || _suppressEvents) return;
        // Stores whole seconds within 1–10; Math.Round rounds halves to even, so 2.5 stores 2 and
        // 3.5 stores 4.
        double snapped = Math.Max(1, Math.Min(10, Math.Round(BurstIntervalSlider.Value)));
        AppSettings.Shared.PollIntervalSeconds = snapped;
        UpdateBurstIntervalText();
    }

    private void UpdateBurstIntervalText()
    {
        // Returns without effect when the text block field is not yet assigned.
        if (BurstIntervalText == null) return;
        int seconds = (int)Math.Round(BurstIntervalSlider.Value);
        // Reads the slider rather than the setting and passes the rounded seconds as the format's
        // first argument.
        BurstIntervalText.Text = string.Format(LocalizationManager.Instance.LookupString("GeneralPage_Trigger_BurstInterval_SecondsFormat"), seconds);
    }
}
