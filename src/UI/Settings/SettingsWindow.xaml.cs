using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenvoria.UI.Settings.Pages;

namespace Fenvoria.UI.Settings;

/// <summary>
/// Modeless settings window with the General, Translation and Appearance pages on tabs. One
/// instance at a time: ShowOrFocus brings the open one forward instead of opening a second.
/// </summary>
public partial class SettingsWindow : Window
{
    private static SettingsWindow? _current;

    private SettingsWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _current = null;
    }

    /// <summary>
    /// Opens the window centred on <paramref name="owner"/>, else on the app's active window, else
    /// on the screen; if it is already open, restores and focuses it where it is.
    /// </summary>
    public static void ShowOrFocus(Window? owner = null)
    {
        if (_current is not null)
        {
            if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
            _current.Activate();
            return;
        }

        var anchor = owner ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var w = new SettingsWindow();
        if (anchor is not null)
        {
            w.Owner = anchor;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        _current = w;
        w.Show();
    }

    /// <summary>Closes the window if it is open (e.g. when a selection overlay takes the screen).</summary>
    public static new void Close() => ((Window?)_current)?.Close();

    private void PageTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pages' own combo boxes raise SelectionChanged too and it bubbles up to here; only
        // the tab list's own change counts. SelectedContent is not updated yet at this point, so
        // the page is read from the tab.
        if (e.OriginalSource != PageTabs || PageTabs.SelectedItem is not TabItem tab) return;

        // A page is built on its first visit and binds in its constructor; pages are not built
        // up front because a page never shown is never unloaded, and so would stay subscribed to
        // the shared settings after the window closes.
        if (tab.Content is ISettingsPage page)
            page.OnEnteringView();
        else if (tab == GeneralTab)
            tab.Content = new GeneralPage();
        else if (tab == TranslationTab)
            tab.Content = new TranslationPage();
        else
            tab.Content = new AppearancePage();
    }

    private void Titlebar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void TitlebarClose_Click(object sender, RoutedEventArgs e) => base.Close();
}
