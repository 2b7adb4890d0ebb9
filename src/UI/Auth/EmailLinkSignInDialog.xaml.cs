using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Fenvoria.Auth;

namespace Fenvoria.UI.Auth;

// Email-link sign-in window. Three visual states inside one window:
//
//   Input   → email entry, Continue button, Cancel
//   Waiting → "Check your inbox" heading, no input, Cancel (cancels the flow)
//   Error   → error heading + detail, Close (which dismisses)
//
// Success, Cancel and Close call Window.Close with the appropriate
// DialogResult so the caller's ShowDialog returns. The dialog also passes a
// pending-email callback to AuthService.SignInWithEmailLinkAsync to drive
// the input → waiting transition.
public partial class EmailLinkSignInDialog : Window
{
    private static readonly Regex EmailRegex = new Regex(
        @"^[^\s@]+@[^\s@]+\.[^\s@]+$",
        RegexOptions.Compiled);

    // The Session returned by a successful flow. Read by the caller after
    // ShowDialog returns with DialogResult == true.
    public AuthStore.Session? Result { get; private set; }

    private CancellationTokenSource? _flowCts;

    public EmailLinkSignInDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => EmailTextBox.Focus();
        // Cancelling on close stops a sign-in that is still waiting when the window goes away.
        // Dispose follows because nothing uses the token after the window is gone.
        Closed += (_, _) =>
        {
            try { _flowCts?.Cancel(); } catch { /* best-effort */ }
            _flowCts?.Dispose();
        };
    }

    // ─── Input state ─────────────────────────────────────────────

    private void EmailTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check keeps Enter from starting a second flow while one is already
        // sending.
        if (e.Key == Key.Enter && PrimaryButton.IsEnabled)
        {
            PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // This guard means a click has no effect once the dialog has left the input state.
        if (InputPanel.Visibility != Visibility.Visible) return;
        string email = (EmailTextBox.Text ?? string.Empty).Trim();

        if (!EmailRegex.IsMatch(email))
        {
            InputErrorText.Text = I18n.LocalizationManager.Instance.LookupString("EmailLinkDialog_Error_InvalidEmail");
            InputErrorText.Visibility = Visibility.Visible;
            EmailTextBox.Focus();
            EmailTextBox.SelectAll();
            return;
        }
        InputErrorText.Visibility = Visibility.Collapsed;

        // Transition: input → sending preview (the call is async; the
        // window stays open until pending-email arrives or the flow errors).
        PrimaryButton.IsEnabled = false;
        EmailTextBox.IsEnabled = false;
        PrimaryButton.Content = I18n.LocalizationManager.Instance.LookupString("EmailLinkDialog_SendingButton");

        // A 5-minute timeout ends a wait that has no link click. It surfaces as
        // OperationCanceledException, the same as a user cancel.
        _flowCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            var result = await AuthService.Shared.SignInWithEmailLinkAsync(
                email,
                () =>
                {
                    // The callback may run off the UI thread, so the switch to waiting is
                    // marshalled through the Dispatcher. BeginInvoke queues it without blocking
                    // the flow.
                    Dispatcher.BeginInvoke(new Action(() => SwitchToWaiting(email)));
                },
                _flowCts.Token).ConfigureAwait(true);

            Result = result;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true,
            // with Result already set.
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // User cancelled (closed window or pressed Cancel during waiting): the window is gone.
            // Otherwise the 5-minute timeout elapsed, shown like any other failure.
            if (IsVisible)
                ShowError(I18n.LocalizationManager.Instance.LookupString("EmailLinkDialog_Error_Timeout"));
        }
        catch (EmailLinkSignInFlow.EmailLinkSignInException ex)
        {
            Logging.Log.Warn("EmailLinkSignInDialog: flow failed [" + ex.Kind + "] " + ex.Message);
            // Only the error panel is shown. The window stays open until the user presses Close.
            ShowError(MapErrorMessage(ex));
        }
        catch (Exception ex)
        {
            Logging.Log.Warn("EmailLinkSignInDialog: unexpected error: " + ex.Message);
            ShowError(I18n.LocalizationManager.Instance.LookupString("EmailLinkDialog_Error_Unknown"));
        }
    }

    // ─── Waiting / Error state transitions ───────────────────────

    private void SwitchToWaiting(string email)
    {
        var loc = I18n.LocalizationManager.Instance;
        InputPanel.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;

        HeadingText.Text = loc.LookupString("EmailLinkDialog_Heading_Waiting");
        SubtitleText.Text = string.Format(
            loc.LookupString("EmailLinkDialog_Subtitle_Waiting_Format"), email);

        PrimaryButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = loc.LookupString("EmailLinkDialog_WaitingCancelButton");
    }

    private void ShowError(string detail)
    {
        var loc = I18n.LocalizationManager.Instance;
        InputPanel.Visibility = Visibility.Collapsed;
        WaitingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;

        HeadingText.Text = loc.LookupString("EmailLinkDialog_Heading_Error");
        // The subtitle is hidden here, and SwitchToWaiting never makes it visible again. That is
        // fine because the error state only leaves by closing.
        SubtitleText.Visibility = Visibility.Collapsed;
        ErrorDetailText.Text = detail;

        PrimaryButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = loc.LookupString("EmailLinkDialog_CloseButton");
        // In the error state Enter activates Close, since the primary button is hidden.
        CancelButton.IsDefault = true;
    }

    // ─── Cancel / close ──────────────────────────────────────────

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancel throws if the source was already disposed, so it is guarded. The
        // OperationCanceledException that follows in PrimaryButton_Click is swallowed there.
        try { _flowCts?.Cancel(); } catch { /* best-effort */ }
        DialogResult = false;
        Close();
    }

    private void TitlebarCloseButton_Click(object sender, RoutedEventArgs e)
    {
        try { _flowCts?.Cancel(); } catch { /* best-effort */ }
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Maps the flow's Kind strings to localized text. An unknown Kind falls back to the generic
    /// format with the exception message. For InvalidArgument, the server's message is preferred
    /// when it is non-empty.
    /// </summary>
    private static string MapErrorMessage(EmailLinkSignInFlow.EmailLinkSignInException ex)
    {
        var loc = I18n.LocalizationManager.Instance;
        switch (ex.Kind)
        {
            case "Cancelled":           return loc.LookupString("EmailLinkDialog_Error_Cancelled");
            case "Expired":             return loc.LookupString("EmailLinkDialog_Error_Expired");
            case "NotFound":            return loc.LookupString("EmailLinkDialog_Error_NotFound");
            case "Timeout":             return loc.LookupString("EmailLinkDialog_Error_Timeout");
            case "NetworkUnavailable":  return loc.LookupString("EmailLinkDialog_Error_Network");
            case "InvalidArgument":     return string.IsNullOrEmpty(ex.Message)
                                            ? loc.LookupString("EmailLinkDialog_Error_InvalidEmail")
                                            : ex.Message;
            default:                    return string.Format(
                                            loc.LookupString("EmailLinkDialog_Error_Generic_Format"),
                                            ex.Message ?? "");
        }
    }
}
