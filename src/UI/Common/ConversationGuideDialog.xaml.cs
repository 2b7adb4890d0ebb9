using System.Windows;
using Fenvoria.Settings;
using Fenvoria.I18n;

namespace Fenvoria.UI.Common;

/// <summary>
/// Guide shown before a Conversation session. Tells the user how to
/// stop (the global hotkey, with the bound shortcut interpolated in).
/// Dismissing persists the choice when the checkbox is ticked.
/// </summary>
public partial class ConversationGuideDialog : Window
{
    public ConversationGuideDialog()
    {
        InitializeComponent();
        // With no hotkey bound, a dash is put into the hint instead of an empty gap.
        string hotkey = AppSettings.Shared.ConversationHotkey?.DisplayString ?? "—";
        StopHintText.Text = string.Format(
            Fenvoria.I18n.LocalizationManager.Instance.LookupString("Conversation_Guide_StopHint"),
            hotkey);
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        // Both the close and "Got it" buttons end up here, so either one saves the opt-out.
        // Leaving the box unticked never resets an earlier opt-out.
        if (DontShowCheck.IsChecked == true)
            Fenvoria.Settings.AppSettings.Shared.ConversationGuideDontShow = true;
        DialogResult = true;
        Close();
    }
}
