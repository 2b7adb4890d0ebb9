using System;
using System.Windows;
using Fenvoria.Logging;
using Fenvoria.UI.Common;

namespace Fenvoria.UI.Common;

/// <summary>
/// Tiny borderless dialog used by the "Captions truncated" and similar soft
/// notices.
/// </summary>
public partial class InfoDialog : Window
{
    private InfoDialog()
    {
        InitializeComponent();
    }

    /// <summary>Single-button notice: heading + body, one OK.</summary>
    public static void Show(Window? owner, string windowTitle, string heading, string body)
    {
        var dlg = new InfoDialog
        {
            Owner = owner,
            Title = windowTitle ?? string.Empty
        };
        // With no system title bar, Title is not drawn, so the text is copied into TitlebarText.
        dlg.TitlebarText.Text = windowTitle ?? string.Empty;
        dlg.HeadingText.Text = heading ?? string.Empty;
        dlg.BodyText.Text = body ?? string.Empty;
        dlg.ShowDialog();
    }

    /// <summary>
    /// Two-button confirmation: heading + body, primary button (default OK) accepts, the
    /// secondary button (default Cancel) closes with a false DialogResult. onPrimary runs only
    /// if the user activated the primary button — logged + swallowed if it throws.
    /// </summary>
    public static void Show(Window? owner, string title, string heading, string body,
        string? primaryButtonText, string? secondaryButtonText, Action? onPrimary)
    {
        var dlg = new InfoDialog { Owner = owner, Title = title ?? string.Empty };
        dlg.TitlebarText.Text = title ?? string.Empty;
        dlg.HeadingText.Text = heading ?? string.Empty;
        dlg.BodyText.Text = body ?? string.Empty;
        // A null label keeps the XAML text ("OK" or "Cancel") rather than blanking the button.
        dlg.OkButton.Content = primaryButtonText ?? dlg.OkButton.Content;
        dlg.SecondaryButton.Content = secondaryButtonText ?? dlg.SecondaryButton.Content;
        // Only this overload shows the secondary button, which is collapsed in XAML for the
        // single-button notice.
        dlg.SecondaryButton.Visibility = Visibility.Visible;
        // ShowDialog returns true only through OkButton_Click; the secondary button, the titlebar
        // close button and any other close leave it false, so onPrimary is skipped.
        if (dlg.ShowDialog() == true)
        {
            // A throwing onPrimary is logged by message only and not rethrown, so the caller never
            // sees the failure.
            try { onPrimary?.Invoke(); }
            catch (Exception ex) { Log.Warn($"InfoDialog onPrimary handler threw: {ex.Message}"); }
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitlebarCloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
