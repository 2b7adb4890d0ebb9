/*
 * The main window's code-behind joins each section's controls to the shared services: App's
 * pipeline and conversation controller, and the AuthService, UpdateService, AppSettings and
 * LocalizationManager singletons. The constructor subscribes to their events and OnClosed removes
 * the same set, so a closed instance stops receiving updates. Each Refresh method reads a
 * service's current state and sets text, visibility or enabled state; RefreshAll runs them all at
 * construction and after a culture change. Events raised off the UI thread are queued onto the
 * dispatcher, while conversation events are handled in place. The app-audio session lives in a
 * static field so it outlives any one window, and its subtitle window and event handlers are built
 * afresh for each start.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.Auth;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Models;
using Fenvoria.Realtime;
using Fenvoria.Settings;
using Fenvoria.Translation;
using Fenvoria.UI.Auth;
using Fenvoria.UI.Common;
using Fenvoria.UI.Components;
using Fenvoria.UI.Components.Tour;
using Fenvoria.UI.Settings;
using Fenvoria.UI.Toast;
using Fenvoria.Update;

namespace Fenvoria.UI.Home;

/// <summary>
/// The main window: one section per feature, each joining its control to the service that does
/// the work (App owns the pipeline and the controllers). The pipeline closes it while a selection
/// overlay is up and anything may reopen it through ShowOrFocus, so what must outlive it (the
/// app-audio session) is static. Closing it by the user ends the program.
/// </summary>
public partial class HomeWindow : Window
{
    /// <summary>The rate ConversationController charges; the consent and the subtitle window show it.</summary>
    private const int AppAudioRatePerMinute = 500;

    /// <summary>
    /// Null while no window is open. ShowOrFocus sets it, and OnClosed clears it only when the
    /// closing window is the current one.
    /// </summary>
    public static HomeWindow? Current { get; private set; }

    /// <summary>
    /// At most one app-audio session at a time. AppAudioStart_Click refuses to start while it is
    /// set, and it is cleared by the session's Ended handler or by DisposeAppAudio.
    /// </summary>
    private static AppAudioTranslateSession? _appAudio;

    /// <summary>Set by the static Close, so a close for an overlay doesn't end the program.</summary>
    private bool _keepRunning;

    /// <summary>
    /// App.OnStartup assigns Pipeline and Conversation before it first calls ShowOrFocus, so the
    /// constructor can read them.
    /// </summary>
    private static App Host => (App)Application.Current;

    public HomeWindow()
    {
        InitializeComponent();

        // The combo lists each language's Item1 in the order of Languages, so a selected index
        // maps back to Languages[idx].Item2 in AppAudioLang_Changed.
        AppAudioLangCombo.ItemsSource = Array.ConvertAll(ConversationSourceDialog.Languages, l => l.Item1);
        // FindIndex returns -1 when the saved language code is not in the list, which leaves the
        // combo with no selection.
        AppAudioLangCombo.SelectedIndex = Array.FindIndex(ConversationSourceDialog.Languages,
            l => string.Equals(l.Item2, AppSettings.Shared.AppAudioTargetLanguage, StringComparison.OrdinalIgnoreCase));
        AppAudioVolumeSlider.Value = AppSettings.Shared.AppAudioVolume;
        MonitorCheck.IsChecked = Host.Conversation.MonitorEnabled;

        // Every subscription made here is removed in OnClosed, and each new window subscribes
        // again.
        AuthService.Shared.Changed += OnAuthChanged;
        UpdateService.Shared.Changed += RefreshUpdates;
        AppSettings.Shared.PropertyChanged += OnSettingsChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        var conversation = Host.Conversation;
        conversation.RunningChanged += OnConversationRunningChanged;
        conversation.MetricsTick += OnConversationMetrics;
        conversation.Reconnecting += OnConversationReconnecting;
        conversation.Resumed += OnConversationResumed;
        conversation.OutputLevel += OnConversationLevel;

        // The window subscribes to no pipeline event, so the screen state text catches up each
        // time the window is activated, including after a hotkey changed the state.
        Activated += (_, _) => RefreshScreen();
        Loaded += OnLoaded;
        // Runs before Show, so the first frame already shows the current account, screen, regions,
        // voice, app-audio, conversation and update state.
        RefreshAll();
    }

    // ── Static surface for the other parts ─────────────────────────────

    /// <summary>Shows the window, creating it when none is open, and brings it to the front.</summary>
    public static void ShowOrFocus()
    {
        // A new window is created only when none is tracked; an existing one is restored if
        // minimised, and Activate runs in both cases.
        if (Current is null)
        {
            Current = new HomeWindow();
            Current.Show();
        }
        else if (Current.WindowState == WindowState.Minimized)
        {
            Current.WindowState = WindowState.Normal;
        }
        Current.Activate();
    }

    /// <summary>
    /// Closes the window while a selection overlay takes over the screen; the program keeps
    /// running and ShowOrFocus opens it again.
    /// </summary>
    public static new void Close()
    {
        // Does nothing when no window is open.
        var w = Current;
        if (w is null) return;
        // The flag must be set before closing, because OnClosed reads it to decide whether to shut
        // the program down. The cast calls Window.Close, which this static method hides.
        w._keepRunning = true;
        ((Window)w).Close();
    }

    /// <summary>Called by App on exit: a running app-audio session goes with the program.</summary>
    internal static void DisposeAppAudio()
    {
        // The field is cleared before Dispose, so a later Ended handler finds no match in its
        // ReferenceEquals check and does not dispose the session a second time.
        var s = _appAudio;
        _appAudio = null;
        s?.Dispose();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        AuthService.Shared.Changed -= OnAuthChanged;
        UpdateService.Shared.Changed -= RefreshUpdates;
        AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        var conversation = Host.Conversation;
        conversation.RunningChanged -= OnConversationRunningChanged;
        conversation.MetricsTick -= OnConversationMetrics;
        conversation.Reconnecting -= OnConversationReconnecting;
        conversation.Resumed -= OnConversationResumed;
        conversation.OutputLevel -= OnConversationLevel;
        // A window that is no longer Current leaves the tracked instance alone.
        if (ReferenceEquals(Current, this)) Current = null;
        // A close by the user shuts the application down, which runs App.OnExit and disposes the
        // services.
        if (!_keepRunning) Application.Current.Shutdown();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        foreach (var b in new FrameworkElement[]
                 {
                     UpdatesButton, SettingsButton, SignInButton, SignOutButton, PlansButton,
                     ScreenStartStopButton, FlashButton, ManageRegionsButton, VoiceSourceButton,
                     AppRefreshButton, AppAudioStartButton, AppAudioStopButton,
                     ConversationStartStopButton, ConversationSourceButton,
                 })
        {
            Microinteractions.AttachHoverMiniArc(b);
        }

        // The tour runs only until it has been completed, and it is not started again while one is
        // already running.
        if (!TourController.HasCompletedTour && !TourController.IsRunning)
        {
            TourController.StartFor(this, new[]
            {
                new TourStep(AccountSection, Lm.LookupString("Home_Tour_Account_Title"), Lm.LookupString("Home_Tour_Account_Body")),
                new TourStep(ScreenSection, Lm.LookupString("Home_Tour_Screen_Title"), Lm.LookupString("Home_Tour_Screen_Body")),
                new TourStep(VoiceSection, Lm.LookupString("Home_Tour_Voice_Title"), Lm.LookupString("Home_Tour_Voice_Body")),
                new TourStep(AppAudioSection, Lm.LookupString("Home_Tour_AppAudio_Title"), Lm.LookupString("Home_Tour_AppAudio_Body")),
                new TourStep(ConversationSection, Lm.LookupString("Home_Tour_Conversation_Title"), Lm.LookupString("Home_Tour_Conversation_Body")),
                new TourStep(HeaderActions, Lm.LookupString("Home_Tour_Settings_Title"), Lm.LookupString("Home_Tour_Settings_Body")),
            });
        }

        // Fills the app list once the window is loaded; the refresh button repeats the scan.
        await RefreshAppsAsync();
    }

    private static LocalizationManager Lm => LocalizationManager.Instance;

    private void RefreshAll()
    {
        RefreshAccount();
        RefreshScreen();
        RefreshRegions();
        RefreshVoiceHint();
        RefreshAppAudio();
        // Called directly with the current IsRunning value, so the conversation texts match the
        // controller even without a RunningChanged event.
        OnConversationRunningChanged(Host.Conversation.IsRunning);
        RefreshUpdates();
    }

    /// <summary>
    /// Queued on the window's dispatcher instead of running inside the culture-change handler.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(RefreshAll);

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two settings are shown here. The language reaches the window through
        // CultureChanged instead.
        if (e.PropertyName == nameof(AppSettings.SavedRegions)) RefreshRegions();
        else if (e.PropertyName == nameof(AppSettings.VoiceHotkey)) RefreshVoiceHint();
    }

    // ── Account ────────────────────────────────────────────────────────

    /// <summary>AuthService raises Changed from any thread.</summary>
    private void OnAuthChanged() => Dispatcher.BeginInvoke(RefreshAccount);

    private void RefreshAccount()
    {
        var auth = AuthService.Shared;
        var signedIn = auth.IsSignedIn;
        // A signed-in session with no email shows empty text.
        AccountText.Text = signedIn ? auth.GetSession()?.Email ?? "" : Lm.LookupString("Home_Account_SignedOut");
        // Balance stays null until the server reports it for the session, and a dash is shown
        // until then.
        BalanceText.Text = string.Format(Lm.LookupString("Home_Account_Balance_Format"), auth.Balance?.ToString() ?? "—");
        BalanceText.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Modal. The account text updates through AuthService.Changed, not after the dialog
        // returns.
        new EmailLinkSignInDialog { Owner = this }.ShowDialog();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e) => AuthService.Shared.SignOut();

    private void Plans_Click(object sender, RoutedEventArgs e) => PlansDialog.Show(this);

    // ── Screen translation ─────────────────────────────────────────────

    private void RefreshScreen()
    {
        var state = Host.Pipeline.Current;
        // Any state other than Idle or Ready counts as selecting.
        ScreenStateText.Text = Lm.LookupString(state switch
        {
            TranslationPipeline.State.Idle => "Home_State_NotRunning",
            TranslationPipeline.State.Ready => "Home_State_Running",
            _ => "Home_State_Selecting",
        });
        ScreenStartStopButton.Content = Lm.LookupString(state == TranslationPipeline.State.Idle ? "Home_Start" : "Home_Stop");
    }

    /// <summary>
    /// Idle starts the region selection and a selection in progress is cancelled, both by Toggle
    /// (which in Ready would capture once instead); Ready stops.
    /// </summary>
    private void ScreenStartStop_Click(object sender, RoutedEventArgs e)
    {
        var pipeline = Host.Pipeline;
        // Ready calls Stop, because Toggle would capture once instead.
        if (pipeline.Current == TranslationPipeline.State.Ready) pipeline.Stop();
        else pipeline.Toggle();
        // Refreshed at once rather than waiting for the next activation.
        RefreshScreen();
    }

    private void Flash_Click(object sender, RoutedEventArgs e) => Host.Pipeline.BeginFlashTranslate();

    private void RefreshRegions()
    {
        var regions = AppSettings.Shared.SavedRegions;
        // Clearing the source first makes the list rebuild its items even when SavedRegions
        // returns the same collection object.
        RegionList.ItemsSource = null;
        RegionList.ItemsSource = regions;
        NoRegionsText.Visibility = regions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SavedRegion_Click(object sender, RoutedEventArgs e)
    {
        // Each item's DataContext is its bound SavedRegion.
        if (((FrameworkElement)sender).DataContext is SavedRegion region)
            Host.Pipeline.BeginFromSavedRegion(region);
    }

    private void ManageRegions_Click(object sender, RoutedEventArgs e)
    {
        new RegionManagerDialog { Owner = this }.ShowDialog();
        // Refreshed once the dialog closes, whatever was changed in it.
        RefreshRegions();
    }

    // ── Voice input ────────────────────────────────────────────────────

    private void RefreshVoiceHint() =>
        VoiceHintText.Text = string.Format(Lm.LookupString("Home_Voice_Hint_Format"), AppSettings.Shared.VoiceHotkey.DisplayString);

    private void VoiceSource_Click(object sender, RoutedEventArgs e)
    {
        new VoiceSourceDialog { Owner = this }.ShowDialog();
    }

    // ── App audio ──────────────────────────────────────────────────────

    private async void AppRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAppsAsync();

    private async System.Threading.Tasks.Task RefreshAppsAsync()
    {
        var apps = await AudioSessionScanner.ListPlayingAppsAsync();
        AppCombo.ItemsSource = apps;
        // Selects the first playing app, or nothing when the list is empty.
        AppCombo.SelectedIndex = apps.Count > 0 ? 0 : -1;
    }

    private void AppAudioLang_Changed(object sender, SelectionChangedEventArgs e)
    {
        var idx = AppAudioLangCombo.SelectedIndex;
        // An index of -1 means no selection, and the saved language is kept.
        if (idx >= 0) AppSettings.Shared.AppAudioTargetLanguage = ConversationSourceDialog.Languages[idx].Item2;
    }

    private void AppAudioVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        AppSettings.Shared.AppAudioVolume = e.NewValue;
        // The volume is saved and also applied at once to a running session.
        if (_appAudio is not null) _appAudio.TranslationVolume = (float)e.NewValue;
    }

    private void RefreshAppAudio()
    {
        AppAudioStartButton.IsEnabled = _appAudio is null;
        AppAudioStopButton.IsEnabled = _appAudio is not null;
    }

    private async void AppAudioStart_Click(object sender, RoutedEventArgs e)
    {
        // Guards in order: a session already running, not signed in, no app chosen, no language
        // chosen. Each failing guard returns before anything is created.
        if (_appAudio is not null) return;
        if (!AuthService.Shared.IsSignedIn)
        {
            Microinteractions.ErrorShake(SignInButton);
            ToastService.ShowError(Lm.LookupString("Home_SignInFirst"));
            return;
        }
        if (AppCombo.SelectedItem is not PlayingApp app) { Microinteractions.ErrorShake(AppCombo); return; }
        if (AppAudioLangCombo.SelectedIndex < 0) { Microinteractions.ErrorShake(AppAudioLangCombo); return; }

        // A snapshot taken once. The remaining minutes are computed from this starting figure, not
        // from the live balance.
        var balanceAtStart = AuthService.Shared.Balance;
        // Only an explicit true (accepted) goes on; false or null ends the start.
        if (new AppAudioConsentDialog(AppAudioRatePerMinute, balanceAtStart) { Owner = this }.ShowDialog() != true) return;

        var session = new AppAudioTranslateSession(app.Pid, AppSettings.Shared.AppAudioTargetLanguage, subtitlesEnabled: true)
        {
            TranslationVolume = (float)AppSettings.Shared.AppAudioVolume,
        };
        // Set before StartAsync, so a second click during the connect is ignored and Stop is
        // already enabled.
        _appAudio = session;
        RefreshAppAudio();

        var subtitles = new AppAudioSubtitleWindow();
        subtitles.SetRate(AppAudioRatePerMinute);
        subtitles.SetConnecting();
        // The subtitle window's Stop asks the session to stop; the subtitle window itself is
        // closed in the Ended handler.
        subtitles.StopRequested += () => _ = session.StopAsync();
        subtitles.ElapsedTick += elapsed =>
        {
            // As ConversationController's metrics: spent so far, and whole minutes left.
            var used = (int)Math.Round(elapsed.TotalMinutes * AppAudioRatePerMinute);
            // Example: 2.5 minutes elapsed gives used = 1250; with a starting balance of 3000,
            // (3000 - 1250) / 500 = 3 whole minutes by integer division. Max keeps the result at 0
            // once used passes the balance.
            subtitles.SetMetrics(
                string.Format(Lm.LookupString("AppAudio_Bar_Used_Format"), used),
                balanceAtStart is { } bal
                    ? string.Format(Lm.LookupString("AppAudio_Bar_Remain_Format"), Math.Max(0, (bal - used) / AppAudioRatePerMinute))
                    : Lm.LookupString("AppAudio_Bar_Remain_Unknown"));
        };
        subtitles.Show();

        // The session raises its events on audio and socket threads.
        var line = "";
        // The elapsed clock starts only once the session reports Started, not when the window
        // opens.
        session.Started += () => OnUi(() => { subtitles.SetActive(); subtitles.Start(DateTime.UtcNow); });
        session.Downgraded += () => OnUi(subtitles.ShowWholeSystemChip);
        // Deltas are fragments of the line being spoken; the preview shows the line so far.
        session.SubtitleDelta += piece => OnUi(() => { line += piece; subtitles.ShowDelta(line); });
        // A finalised line resets the accumulated preview, so the next deltas start a new line.
        session.SubtitleFinalized += full => OnUi(() => { line = ""; subtitles.Finalize(full); });
        session.Reconnecting += () => OnUi(subtitles.SetReconnecting);
        session.Resumed += () => OnUi(subtitles.SetActive);
        session.Failed += reason => OnUi(() => ShowAppAudioFailure(reason));
        session.Ended += () => OnUi(() =>
        {
            // Closes the subtitle window for every end, whether from the user, the server or a
            // failure.
            subtitles.Close();
            // App's exit may already have disposed it and cleared the field.
            if (ReferenceEquals(_appAudio, session))
            {
                session.Dispose();
                _appAudio = null;
            }
            // Current is used, not this, because the window that started the session may have been
            // closed and reopened since.
            Current?.RefreshAppAudio();
        });

        try
        {
            // Awaited on the UI thread; the controls already show the session as running.
            await session.StartAsync();
        }
        catch (Exception ex)
        {
            Log.Warn($"App audio start failed: {ex.Message}");
            // A failed start is reported as connect_failed, and a stop is requested for the
            // half-started session.
            ShowAppAudioFailure("connect_failed");
            _ = session.StopAsync();
        }
    }

    /// <summary>
    /// Does nothing when no session is running.
    /// </summary>
    private void AppAudioStop_Click(object sender, RoutedEventArgs e) => _ = _appAudio?.StopAsync();

    private static void ShowAppAudioFailure(string reason)
    {
        // Three server reasons mean the balance ran out and share one toast; connect_failed has
        // its own toast; any other reason gets the generic stopped message.
        if (reason is "insufficient_energy" or "balance_zero" or "balance_ended")
            ToastService.ShowError(Lm.LookupString("AppAudio_BalanceEnded_Body"), Lm.LookupString("AppAudio_BalanceEnded_Title"));
        else if (reason == "connect_failed")
            ToastService.ShowError(Lm.LookupString("AppAudio_ConnectFailed_Body"), Lm.LookupString("AppAudio_ConnectFailed_Title"));
        else
            ToastService.ShowError(Lm.LookupString("AppAudio_Stopped_Body"), Lm.LookupString("AppAudio_Stopped_Title"));
    }

    /// <summary>
    /// Uses the application's dispatcher rather than the window's, so session events still reach
    /// the UI after the window that started the session is closed.
    /// </summary>
    private static void OnUi(Action action) => Application.Current.Dispatcher.BeginInvoke(action);

    // ── Conversation ───────────────────────────────────────────────────

    /// <summary>The controller raises its events on the UI thread.</summary>
    private void OnConversationRunningChanged(bool running)
    {
        ConversationStateText.Text = Lm.LookupString(running ? "Home_State_Running" : "Home_State_NotRunning");
        ConversationStartStopButton.Content = Lm.LookupString(running ? "Home_Stop" : "Home_Start");
        // When stopped, the metrics and the level meter are cleared so old values do not stay on
        // screen.
        if (!running)
        {
            ConversationMetricsText.Text = "";
            ConversationLevel.Value = 0;
        }
    }

    private void OnConversationMetrics(string rate, string used, string remain) =>
        ConversationMetricsText.Text = $"{rate} · {used} · {remain}";

    private void OnConversationReconnecting() => ConversationStateText.Text = Lm.LookupString("AppAudio_Bar_Reconnecting");

    private void OnConversationResumed() => ConversationStateText.Text = Lm.LookupString("Home_State_Running");

    private void OnConversationLevel(double level) => ConversationLevel.Value = level;

    private async void ConversationStartStop_Click(object sender, RoutedEventArgs e)
    {
        var conversation = Host.Conversation;
        // Stopping is a request; the texts change when the controller raises RunningChanged.
        if (conversation.IsRunning) conversation.RequestStop();
        else await conversation.StartFromUiAsync();
    }

    /// <summary>
    /// IsChecked is nullable, and only true turns monitoring on.
    /// </summary>
    private void Monitor_Click(object sender, RoutedEventArgs e) =>
        Host.Conversation.MonitorEnabled = MonitorCheck.IsChecked == true;

    private void ConversationSource_Click(object sender, RoutedEventArgs e)
    {
        new ConversationSourceDialog { Owner = this }.ShowDialog();
    }

    // ── Settings and updates ───────────────────────────────────────────

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsWindow.ShowOrFocus(this);

    private void Updates_Click(object sender, RoutedEventArgs e) => UpdateDialog.ShowFor(this);

    /// <summary>
    /// The badge shows only while UpdateService reports an update; Changed triggers this again.
    /// </summary>
    private void RefreshUpdates() =>
        UpdateBadge.Visibility = UpdateService.Shared.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
}
