using System.Windows;
using System.Windows.Controls;
using Fenvoria.Logging;

namespace Fenvoria.UI.Common;

/// <summary>
/// Consent modal shown before Fenvoria makes the VB-CABLE INPUT
/// endpoint the Windows default communications device.
///
/// The dialog itself does NOT call SetDefaultEndpoint — that's the
/// parent's job after <c>DialogResult == true</c>.
/// </summary>
public partial class VirtualMicConsentDialog : Window
{
    private const string VbCableUrl = "https://vb-audio.com/Cable/";

    public VirtualMicConsentDialog()
    {
        InitializeComponent();
        // Cancel holds focus at first so Enter does not grant consent by default.
        Loaded += (_, _) => CancelButton.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Open the VB-Audio download page so the user can install
        // VB-CABLE if it isn't present. Browser launch failures get
        // logged but don't block the consent flow.
        try
        {
            // A failed browser launch is only logged; consent is still returned as given.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VbCableUrl)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Log.Warn($"VirtualMicConsentDialog: open download page failed: {ex.Message}");
        }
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
        // X-close = Cancel.
        DialogResult = false;
        // Closing by the X gives the same result as Cancel.
        Close();
    }
}
