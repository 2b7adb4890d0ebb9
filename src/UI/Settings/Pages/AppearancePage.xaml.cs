/*
 * Lets the user edit the shared output style (border, background and font colours, border width,
 * font size) and shows a live preview of it. The constructor fills the controls from
 * AppSettings.Shared, hooks the colour editors and listens for later changes to the style. Every
 * user edit goes through UpdateOutputStyle, which writes a modified copy back to the settings and
 * redraws the preview. BindFromSettings raises _suppressEvents while it pushes stored values into
 * the controls, so the slider handlers skip those changes instead of writing them back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvoria.Models;
using Fenvoria.Settings;

namespace Fenvoria.UI.Settings.Pages;

public partial class AppearancePage : UserControl, ISettingsPage
{
    /// <summary>
    /// True only while BindFromSettings is assigning control values, so the slider handlers ignore
    /// the change events those assignments cause.
    /// </summary>
    private bool _suppressEvents;

    public AppearancePage()
    {
        InitializeComponent();
        BindFromSettings();

        BorderColorEditor.ColorChanged += color => UpdateOutputStyle(s => s.BorderColor = color);
        BackgroundColorEditor.ColorChanged += color => UpdateOutputStyle(s => s.BackgroundColor = color);
        FontColorEditor.ColorChanged += color => UpdateOutputStyle(s => s.FontColor = color);

        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        // Detaching on Unloaded stops the long-lived shared settings object from holding this page
        // through the handler.
        Unloaded += (_, _) => AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
    }

    public void OnEnteringView() => BindFromSettings();

    private void BindFromSettings()
    {
        _suppressEvents = true;
        try
        {
            var s = AppSettings.Shared.OutputStyle;
            // The editors receive clones rather than the stored colour instances.
            BorderColorEditor.Value = s.BorderColor.Clone();
            BackgroundColorEditor.Value = s.BackgroundColor.Clone();
            FontColorEditor.Value = s.FontColor.Clone();
            BorderWidthSlider.Value = s.BorderWidth;
            BorderWidthText.Text = $"{s.BorderWidth:0.0} pt";
            FontSizeSlider.Value = s.FontSize;
            FontSizeText.Text = $"{(int)s.FontSize} pt";
            RefreshPreview();
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppSettings.OutputStyle)) return;
        // Queues the rebind on the page's dispatcher instead of running it inside the
        // notification; edits made through UpdateOutputStyle also land here, so each edit queues
        // one rebind.
        Dispatcher.BeginInvoke((Action)BindFromSettings);
    }

    private void BorderWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can still be null if the slider raises this event while InitializeComponent is
        // building the tree.
        if (_suppressEvents || BorderWidthText == null) return;
        UpdateOutputStyle(s => s.BorderWidth = e.NewValue);
        BorderWidthText.Text = $"{e.NewValue:0.0} pt";
    }

    private void FontSizeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents || FontSizeText == null) return;
        UpdateOutputStyle(s => s.FontSize = e.NewValue);
        FontSizeText.Text = $"{(int)e.NewValue} pt";
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Rebinds at once rather than waiting for the rebind queued by the change notification.
        AppSettings.Shared.OutputStyle = OutputStyle.Default;
        BindFromSettings();
    }

    // Clone-then-mutate so that assigning the copy back raises the
    // setting's change notification.
    private void UpdateOutputStyle(Action<OutputStyle> mutate)
    {
        var current = AppSettings.Shared.OutputStyle.Clone();
        mutate(current);
        AppSettings.Shared.OutputStyle = current;
        RefreshPreview();
    }

    // --- Live preview ---------------------------------------------------------
    private void RefreshPreview()
    {
        var style = AppSettings.Shared.OutputStyle;

        // Frozen brushes are immutable, so WPF skips change tracking for them.
        var border = new SolidColorBrush(style.BorderColor.WpfColor); border.Freeze();
        var panel = new SolidColorBrush(style.BackgroundColor.WpfColor); panel.Freeze();
        var font = new SolidColorBrush(style.FontColor.WpfColor); font.Freeze();

        // Bubble fill: a slightly lighter tint of the background colour.
        var baseFill = style.BackgroundColor.WpfColor;
        // Adds 14 to a channel, capped at 255: 30 becomes 44 and 250 becomes 255; alpha is fixed
        // at 236.
        byte Bump(byte v) => (byte)Math.Min(255, v + 14);
        var bubble = new SolidColorBrush(Color.FromArgb(236, Bump(baseFill.R), Bump(baseFill.G), Bump(baseFill.B)));
        bubble.Freeze();

        PreviewWindow.Background = panel;
        PreviewWindow.BorderBrush = border;
        PreviewWindow.BorderThickness = new Thickness(style.BorderWidth);
        PreviewBubble.Background = bubble;

        PreviewMain.Foreground = font;
        PreviewMain.FontSize = style.FontSize;

        var origColor = style.FontColor.WpfColor;
        // Original text uses 55% of the font alpha (255 gives 140 after truncation) and a size 4
        // points smaller but at least 10: 12 gives 10, 20 gives 16.
        var origBrush = new SolidColorBrush(Color.FromArgb((byte)(origColor.A * 0.55), origColor.R, origColor.G, origColor.B));
        origBrush.Freeze();
        PreviewOriginal.Foreground = origBrush;
        PreviewOriginal.FontSize = Math.Max(10, style.FontSize - 4);
    }
}
