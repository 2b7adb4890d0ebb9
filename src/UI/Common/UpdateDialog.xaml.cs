/*
 * Shows the installed and latest versions from the shared update service, and lets the user
 * recheck or install. The constructor subscribes to the service's Changed event and unsubscribes
 * on close. Each notification queues Refresh on the dispatcher, and Refresh sets the status text,
 * button enablement and release-notes link from the service state. Installing runs the installer
 * with a progress reporter and a cancellation source that closing the window cancels. Success
 * shuts the application down, while failure restores the buttons and shows a toast. ShowFor opens
 * the dialog modally, centred on the owner when one is given.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.Logging;
using Fenvoria.I18n;
using Fenvoria.UI.Toast;
using Fenvoria.Update;

namespace Fenvoria.UI.Common;

/// <summary>
/// Manual update modal. Shows the current installed version, the
/// latest manifest's version, and an "Update now" button that runs
/// <see cref="UpdateInstaller.RunAsync"/> end-to-end.
///
/// Renders progress stages (downloading / verifying / extracting /
/// relaunching) inline rather than as toasts since this modal is
/// the explicit "I want to update now" surface — it makes sense to
/// own the whole flow.
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly UpdateService _service = UpdateService.Shared;
    /// <summary>
    /// Non-null only while an install runs. The Closed handler cancels it, and the install's
    /// finally block disposes it and clears it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _installCts;

    public UpdateDialog()
    {
        InitializeComponent();
        // Refresh runs once before subscribing, so the window opens showing the service's current
        // state.
        Refresh();
        _service.Changed += OnServiceChanged;
        Closed += (_, _) =>
        {
            _service.Changed -= OnServiceChanged;
            // Cancels an install in progress when the window closes.
            try { _installCts?.Cancel(); } catch { /* ignore */ }
        };
        // Auto-trigger a fresh check on open if state is older than 1 minute.
        if (_service.LastCheckedAt is null || (DateTime.UtcNow - _service.LastCheckedAt.Value) > TimeSpan.FromMinutes(1))
        {
            // The task is discarded, and its result arrives through Changed. Example: a check made
            // 30 seconds ago is reused, while one made two minutes ago triggers a new check.
            _ = _service.CheckAsync();
        }
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the window's dispatcher, so control updates run on the UI
    /// thread whichever thread raised Changed.
    /// </summary>
    private void OnServiceChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

    private void Refresh()
    {
        var i18n = LocalizationManager.Instance;
        CurrentVersionText.Text = "v" + _service.CurrentVersion;
        var latest = _service.Latest;
        LatestVersionText.Text = latest is null ? "—" : "v" + latest.Version;

        switch (_service.State)
        {
            case UpdateService.CheckState.Checking:
                StateText.Text = i18n.LookupString("Update_State_Checking");
                UpdateButton.IsEnabled = false;
                RecheckButton.IsEnabled = false;
                break;
            case UpdateService.CheckState.UpToDate:
                // An UpToDate state whose manifest version is lower than the installed one gets
                // its own message, because CompareVersions returns a positive value.
                StateText.Text = latest is not null && UpdateService.CompareVersions(_service.CurrentVersion, latest.Version) > 0
                    ? string.Format(i18n.LookupString("Update_State_AheadOfManifest_Format"), latest.Version)
                    : i18n.LookupString("Update_State_UpToDate");
                UpdateButton.IsEnabled = false;
                RecheckButton.IsEnabled = true;
                break;
            case UpdateService.CheckState.UpdateAvailable:
                // If no latest entry exists, "?" stands in for the version.
                StateText.Text = string.Format(i18n.LookupString("Update_State_Available_Format"), _service.Latest?.Version ?? "?");
                UpdateButton.IsEnabled = true;
                RecheckButton.IsEnabled = true;
                break;
            case UpdateService.CheckState.Failed:
                StateText.Text = string.Format(i18n.LookupString("Update_State_Failed_Format"), _service.LastError ?? "?");
                UpdateButton.IsEnabled = false;
                RecheckButton.IsEnabled = true;
                break;
            default:
                StateText.Text = i18n.LookupString("Update_State_Unknown");
                UpdateButton.IsEnabled = false;
                RecheckButton.IsEnabled = true;
                break;
        }

        // The link shows only when an update exists and the manifest gives an absolute notes URL.
        if (_service.HasUpdate && latest?.ReleaseNotesUrl is { Length: > 0 } url
            && Uri.TryCreate(url, UriKind.Absolute, out var notesUri))
        {
            ReleaseNotesPanel.Visibility = Visibility.Visible;
            // notesUri has already been checked as absolute, so the link always gets a complete
            // URI.
            ReleaseNotesLink.NavigateUri = notesUri;
        }
        else
        {
            ReleaseNotesPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void RecheckButton_Click(object sender, RoutedEventArgs e)
    {
        _ = _service.CheckAsync();
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var latest = _service.Latest;
        // Re-checked at click time so that the install starts only with a manifest entry and an
        // update flagged by the service.
        if (latest is null || !_service.HasUpdate) return;

        // Both buttons stay disabled for the whole install, so a second install or a recheck
        // cannot start part-way.
        UpdateButton.IsEnabled = false;
        RecheckButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        DownloadProgress.Value = 0;
        var i18n = LocalizationManager.Instance;
        ProgressLabel.Text = i18n.LookupString("Update_Progress_Downloading");

        // Updates go through the window's dispatcher. The label multiplies Fraction by 100 (for
        // example, 0.37 shows 37), and an unknown stage name is shown as it is.
        var progress = new Progress<UpdateInstaller.Progress>(p =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DownloadProgress.Value = p.Fraction;
                ProgressLabel.Text = p.Stage switch
                {
                    "downloading" => string.Format(i18n.LookupString("Update_Progress_Downloading_Format"), Math.Round(p.Fraction * 100)),
                    "verifying"   => i18n.LookupString("Update_Progress_Verifying"),
                    "extracting"  => i18n.LookupString("Update_Progress_Extracting"),
                    "relaunching" => i18n.LookupString("Update_Progress_Relaunching"),
                    _             => p.Stage,
                };
            }));
        });

        // Stored in a field so that closing the window can cancel this install.
        _installCts = new System.Threading.CancellationTokenSource();
        try
        {
            // The await resumes on the UI thread, so the shutdown and the controls touched in the
            // catch blocks run there.
            await UpdateInstaller.RunAsync(latest, progress, _installCts.Token);
            // Shut the app down once the installer has finished.
            Application.Current.Shutdown();
        }
        catch (UpdateInstaller.UpdateException ex)
        {
            // Installer errors are logged as warnings with their kind. The buttons come back and
            // the progress panel hides so the user can retry.
            Log.Warn($"UpdateDialog install failed: {ex.Kind} — {ex.Message}");
            UpdateButton.IsEnabled = true;
            RecheckButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            var title = i18n.LookupString("Update_Toast_InstallFailed_Title");
            Toast.ToastService.ShowError(ex.Message, title);
        }
        catch (Exception ex)
        {
            // Any other exception is logged in full as an error but gets the same recovery and
            // toast.
            Log.Error($"UpdateDialog install crashed: {ex}");
            UpdateButton.IsEnabled = true;
            RecheckButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            var title = i18n.LookupString("Update_Toast_InstallFailed_Title");
            Toast.ToastService.ShowError(ex.Message, title);
        }
        finally
        {
            // Runs on success and failure alike, so a later install always creates a new source.
            try { _installCts?.Dispose(); } catch { /* ignore */ }
            _installCts = null;
        }
    }

    private void ReleaseNotesLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Documents.Hyperlink link || link.NavigateUri is null) return;
        var uri = link.NavigateUri;
        // Only absolute http or https URIs are handed to the shell, so a link with any other
        // scheme does nothing.
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of starting it
            // as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Log.Warn("Open release notes failed: " + ex.Message);
        }
    }

    private void TitlebarCloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Without an owner, the dialog centres on the screen.
    /// </summary>
    public static void ShowFor(Window? owner)
    {
        var w = new UpdateDialog();
        if (owner is not null)
        {
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Blocks until the dialog closes or the install shuts the application down.
        w.ShowDialog();
    }
}
