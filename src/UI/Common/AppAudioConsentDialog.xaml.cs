using System;
using System.Windows;
using Fenvoria.I18n;

namespace Fenvoria.UI.Common;

/// <summary>
/// Asks the user to confirm an audio spend, showing the rate and how many more spends
/// the current balance covers.
/// </summary>
public partial class AppAudioConsentDialog : Window
{
    /// <summary>
    /// The checkbox counts only when it is shown, so a hidden checkbox can never record a "don't
    /// ask again" choice.
    /// </summary>
    public bool SkipNextChecked => SkipNextCheck.Visibility == Visibility.Visible && SkipNextCheck.IsChecked == true;

    public AppAudioConsentDialog(int rate, int? balance) : this(rate, balance, false, false)
    {
    }

    // `showHotkeySkipOption` reveals the persistent "Don't ask me again" checkbox.
    public AppAudioConsentDialog(int rate, int? balance, bool showHotkeySkipOption)
        : this(rate, balance, showHotkeySkipOption, false)
    {
    }

    // `isConversation` adds the Message Audio row to the spend breakdown.
    public AppAudioConsentDialog(int rate, int? balance, bool showHotkeySkipOption, bool isConversation)
    {
        InitializeComponent();

        var lm = LocalizationManager.Instance;
        // A missing balance or a non-positive rate shows zero remaining spends.
        var remaining = balance.HasValue && rate > 0 ? Math.Max(0, balance.Value / rate) : 0;

        if (isConversation)
        {
            // When isConversation is false this text is left at whatever the XAML gives it, which
            // is empty.
            AudioPointText.Text = lm.LookupString("Conversation_Gate_Point_Audio");
        }

        EnergyPointText.Text = string.Format(lm.LookupString("AppAudio_Gate_Point_Energy_Format"), rate);

        BalancePointText.Text = string.Format(lm.LookupString("AppAudio_Gate_Point_Balance_Format"), remaining);

        if (showHotkeySkipOption)
        {
            SkipNextCheck.Visibility = Visibility.Visible;
        }

        // Cancel is the safe-default focus target so a stray Enter or Spacebar never
        // auto-consents.
        Loaded += (_, _) => CancelButton.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void TitlebarClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
