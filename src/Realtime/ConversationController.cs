/*
 * Runs a real-time conversation translation session, started from a global hotkey or from the UI.
 * A start request passes a re-entrancy guard and a chain of gates: sign-in, microphone permission,
 * virtual mic presence, and a valid target language and mic device. It may then show a consent
 * dialog with the rate and balance before launching an AppAudioConversationSession. Session events
 * are moved onto the UI dispatcher and raised again as this controller's events, and a one-second
 * timer turns elapsed time and the balance captured at start into rate, used and remaining
 * strings. Session failure codes become localized error toasts.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Fenvoria.Auth;
using Fenvoria.Hotkey;
using Fenvoria.I18n;
using Fenvoria.Models;
using Fenvoria.Settings;
using Fenvoria.Translation;
using Fenvoria.UI.Common;
using Fenvoria.UI.Toast;

namespace Fenvoria.Realtime;

public sealed class ConversationController : IDisposable
{
    /// <summary>
    /// Shown in the consent dialog and the rate string, and multiplied by elapsed minutes to derive
    /// the used and remaining figures.
    /// </summary>
    private const int RatePerMinute = 500;

    private readonly GlobalHotkey _hotkey = new();
    private readonly DispatcherTimer _metrics;
    private AppAudioConversationSession? _session;
    /// <summary>
    /// Set for the whole of StartCoreAsync, which awaits dialogs and network calls, so a second
    /// hotkey press or UI start during that time is ignored; the finally block clears it.
    /// </summary>
    private bool _starting;
    private DateTime _startedUtc;
    /// <summary>
    /// Balance captured by EnsureBalanceAsync just before launch; when it is null, the metrics show
    /// the unknown-remaining string instead of a count.
    /// </summary>
    private int? _balanceAtStart;

    public event Action<bool>? RunningChanged;
    /// <summary>
    /// Arguments are the formatted rate, used and remaining strings, in that order.
    /// </summary>
    public event Action<string, string, string>? MetricsTick;
    public event Action? Reconnecting;
    public event Action? Resumed;
    public event Action<double>? OutputLevel;

    public bool IsRunning => _session is { IsActive: true };

    public bool MonitorEnabled
    {
        get => AppSettings.Shared.ConversationMonitorEnabled;
        set
        {
            AppSettings.Shared.ConversationMonitorEnabled = value;
            // Persists the choice and pushes it to a live session; a new session instead takes a
            // snapshot of the setting when it is created.
            _session?.MonitorEnabled = value;
        }
    }

    public ConversationController()
    {
        _hotkey.Pressed += OnHotkeyPressed;
        InstallHotkey(AppSettings.Shared.ConversationHotkey);
        AppSettings.Shared.PropertyChanged += OnSettingsChanged;

        // Created here but started only when a session reports Started, and stopped when the
        // current session ends or the controller is disposed.
        _metrics = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        _metrics.Tick += OnMetricsTick;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.ConversationHotkey))
        {
            InstallHotkey(AppSettings.Shared.ConversationHotkey);
        }
    }

    private void InstallHotkey(HotkeyCombo combo)
    {
        // A failed install is only logged; the controller keeps working, and the UI start path
        // still works without the hotkey.
        if (_hotkey.Install(combo))
        {
            Fenvoria.Logging.Log.Info($"F3 hotkey installed: {combo.DisplayString}");
        }
        else
        {
            Fenvoria.Logging.Log.Warn($"F3 hotkey registration failed for {combo.DisplayString} — combo may already be taken.");
        }
    }

    private void OnHotkeyPressed()
    {
        // The hotkey toggles: it stops a running session, otherwise it attempts a start.
        if (IsRunning) { RequestStop(); return; }
        // Fire-and-forget is acceptable here because StartCoreAsync catches and logs its own
        // exceptions.
        _ = StartCoreAsync(viaHotkey: true);
    }

    public System.Threading.Tasks.Task StartFromUiAsync() => StartCoreAsync(viaHotkey: false);

    /// <summary>
    /// Only asks the session to stop; metrics, _session and RunningChanged are cleaned up later by
    /// the session's Ended handler.
    /// </summary>
    public void RequestStop() => _session?.StopAsync();

    private async System.Threading.Tasks.Task StartCoreAsync(bool viaHotkey)
    {
        if (_starting || IsRunning) return;
        _starting = true;
        try
        {
            // May bring the Home window forward so that the gate and consent dialogs have an owner
            // window.
            var owner = ResolveOwner();

            if (!await ValidateAsync(owner))
            {
                return;
            }

            // The dialog is skipped only for hotkey starts after the user opted out; UI starts
            // always show it. Both branches fetch the balance so the metrics have a start value.
            var skipDialog = viaHotkey && AppSettings.Shared.ConversationSkipHotkeyConfirm;
            if (!skipDialog)
            {
                await EnsureBalanceAsync();
                var dlg = new AppAudioConsentDialog(RatePerMinute, AuthService.Shared.Balance, showHotkeySkipOption: viaHotkey, isConversation: true)
                {
                    Owner = owner,
                };
                // ShowDialog returns a nullable bool, so both cancel (false) and close (null)
                // abort the start.
                if (dlg.ShowDialog() != true) { return; }
                if (viaHotkey && dlg.SkipNextChecked)
                {
                    AppSettings.Shared.ConversationSkipHotkeyConfirm = true;
                }
            }
            else
            {
                await EnsureBalanceAsync();
            }

            await LaunchSessionAsync();
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"ConversationController start error: {e.Message}");
        }
        finally { _starting = false; }
    }

    /// <summary>
    /// Gates run in a fixed order: sign-in, mic permission, virtual mic, then settings. Each
    /// failure shows its own guidance and returns false. A missing virtual mic always ends this
    /// attempt, even after its dialog, so the user has to start again.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ValidateAsync(Window? owner)
    {
        var i18n = LocalizationManager.Instance;

        if (!AuthService.Shared.IsSignedIn)
        {
            ShowError(i18n.LookupString("Conversation_NotSignedIn_Body"), null,
                      i18n.LookupString("Hotkey_NotSignedIn_Action"), () =>
                      {
                          Fenvoria.UI.Home.HomeWindow.ShowOrFocus();
                      });
            return false;
        }

        var micStatus = await MicAccess.EnsureAsync();
        if (!MicAccess.IsAllowed(micStatus))
        {
            Fenvoria.Logging.Log.Warn($"F3: mic not authorized ({micStatus}) — blocking start");
            ShowError(
                i18n.LookupString("Voice_PermNeeded_Body"),
                i18n.LookupString("Voice_PermNeeded_Title"),
                i18n.LookupString("Voice_PermNeeded_Action"),
                onAction: OpenMicPrivacySettings);
            return false;
        }

        if (!VirtualMicDevice.IsInstalled())
        {
            Fenvoria.Logging.Log.Info("F3: virtual mic not detected — install-guidance gate");
            try
            {
                var dlg = new VirtualMicConsentDialog { Owner = owner };
                dlg.ShowDialog();
            }
            catch (Exception e)
            {
                Fenvoria.Logging.Log.Warn($"F3: install gate failed: {e.Message}");
            }
            return false;
        }

        // Both checks are computed before deciding, so a single picker visit can fix the language
        // and the mic together.
        var langInvalid = !IsKnownIso(AppSettings.Shared.ConversationTargetLanguage);
        var micStale = await IsMicIdStaleAsync();
        if (langInvalid || micStale)
        {
            Fenvoria.Logging.Log.Info($"F3: settings need re-pick (langInvalid={langInvalid}, " +
                                      $"micStale={micStale}) — opening picker");
            if (!ShowSourcePicker(owner))
            {
                return false;
            }
            // Checked again because the picker can close with OK while the saved values are still
            // unusable.
            if (!IsKnownIso(AppSettings.Shared.ConversationTargetLanguage))
            {
                return false;
            }
            if (await IsMicIdStaleAsync())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An empty id is never stale. A saved id that is missing from the enumerated capture list is
    /// stale. If enumeration throws, the id is treated as not stale and capture reports the real
    /// error later.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> IsMicIdStaleAsync()
    {
        var id = AppSettings.Shared.ConversationMicDeviceId;
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }
        try
        {
            var captures = await MicCapture.ListCaptureDevicesAsync();
            foreach (var d in captures)
            {
                // Exact ordinal match, so an id that differs only in case counts as missing.
                if (string.Equals(d.Id, id, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"F3: IsMicIdStaleAsync probe failed ({e.Message}) — treating as not stale (capture will surface real error)");
            return false;
        }
    }

    /// <summary>
    /// Trims and lowercases first, so " EN " is accepted, while a regional tag such as "en-US" is
    /// rejected.
    /// </summary>
    private static bool IsKnownIso(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) { return false; }
        return iso.Trim().ToLowerInvariant() switch
        {
            "zh" or "en" or "es" or "fr" or "de" or "hi" or "id" or "it" or "ja" or "ko" or "pt" or "ru" or "vi" => true,
            _ => false,
        };
    }

    private bool ShowSourcePicker(Window? owner)
    {
        try
        {
            var dlg = new ConversationSourceDialog { Owner = owner };
            return dlg.ShowDialog() == true;
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"F3: source picker failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// All handlers are attached before StartAsync so that no event raised during startup is
    /// missed.
    /// </summary>
    private async System.Threading.Tasks.Task LaunchSessionAsync()
    {
        _ = LocalizationManager.Instance;

        var monitorSnapshot = AppSettings.Shared.ConversationMonitorEnabled;
        var session = new AppAudioConversationSession(
            micDeviceId: AppSettings.Shared.ConversationMicDeviceId,
            targetLanguageIso: AppSettings.Shared.ConversationTargetLanguage,
            monitorEnabled: monitorSnapshot);
        // Stored before StartAsync so that IsRunning, RequestStop and Dispose can reach the
        // session while it is still connecting.
        _session = session;

        session.Started += () => OnUi(() =>
        {
            _startedUtc = DateTime.UtcNow;
            _metrics.Start();
            RunningChanged?.Invoke(true);
            // The guide dialog is modal, so this handler blocks on it after the metrics have
            // started and RunningChanged(true) has been raised.
            MaybeShowGuideOnce();
        });
        // Listener exceptions are swallowed so that a failing subscriber cannot disrupt the
        // session's callback.
        session.Reconnecting += () => OnUi(() => { try { Reconnecting?.Invoke(); } catch { } });
        session.Resumed += () => OnUi(() => { try { Resumed?.Invoke(); } catch { } });
        session.NoTranslationOutput += () => OnUi(() =>
            Fenvoria.UI.Toast.ToastService.ShowWarn(
                LocalizationManager.Instance.LookupString("Conversation_NoOutput_Body"), null));
        session.OutputLevel += lvl => OnUi(() => { try { OutputLevel?.Invoke(lvl); } catch { } });
        // Only a toast is shown here; stopping the metrics and clearing state are left to the
        // Ended handler.
        session.Failed += reason => OnUi(() => MapFailureToToast(reason));
        // Ended can arrive after a newer session has replaced this one; every ended session is
        // disposed, but only the one still held in _session stops the metrics and is reported as
        // stopped, so a late Ended from an old session never clears the current one.
        session.Ended += () => OnUi(() =>
        {
            session.Dispose();
            if (ReferenceEquals(_session, session))
            {
                _metrics.Stop();
                _session = null;
                RunningChanged?.Invoke(false);
            }
        });

        try
        {
            await session.StartAsync();
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"F3 start failed: {e.Message}");
            // A synchronous start failure is reported with the same "connect_failed" reason the
            // session would use.
            OnUi(() => MapFailureToToast("connect_failed"));
            try { session.Dispose(); } catch { }
            // State is cleared and RunningChanged(false) raised only if no newer session has
            // replaced this one.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                RunningChanged?.Invoke(false);
            }
        }
    }

    private void MaybeShowGuideOnce()
    {
        // The guide appears on every Started until ConversationGuideDontShow becomes true.
        if (AppSettings.Shared.ConversationGuideDontShow) { return; }
        try
        {
            var dlg = new ConversationGuideDialog { Owner = ResolveOwner() };
            dlg.ShowDialog();
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"F3: guide dialog failed: {e.Message}");
        }
    }

    private void OnMetricsTick(object? sender, EventArgs e)
    {
        // A tick queued before the timer stops can still arrive after the session ends, so it is
        // ignored here.
        if (!IsRunning) { return; }
        var loc = LocalizationManager.Instance;
        // Example: after 90 seconds, elapsedMin is 1.5, so used is 750. With a start balance of
        // 2000, (2000 − 750) / 500 = 2.5, which floors to 2 minutes remaining. With a start
        // balance of 500, the result is −0.5, which floors to −1 and is clamped to 0.
        var elapsedMin = (DateTime.UtcNow - _startedUtc).TotalMinutes;
        // Clamped so that a backward jump in the system clock cannot produce a negative used
        // figure.
        if (elapsedMin < 0) { elapsedMin = 0; }
        var used = (int)Math.Round(elapsedMin * RatePerMinute);
        string remain;
        if (_balanceAtStart is { } bal)
        {
            var rem = Math.Max(0, (int)Math.Floor((bal - used) * 1.0 / RatePerMinute));
            remain = string.Format(loc.LookupString("AppAudio_Bar_Remain_Format"), rem);
        }
        else
        {
            remain = loc.LookupString("AppAudio_Bar_Remain_Unknown");
        }
        try
        {
            MetricsTick?.Invoke(
                string.Format(loc.LookupString("AppAudio_Bar_Rate_Format"), RatePerMinute),
                string.Format(loc.LookupString("AppAudio_Bar_Used_Format"), used),
                remain);
        }
        catch { }
    }

    /// <summary>
    /// The network is queried only when the balance is unknown. A failure is logged and leaves the
    /// balance null, but the snapshot is taken either way.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureBalanceAsync()
    {
        if (AuthService.Shared.Balance is null)
        {
            try
            {
                // A fresh client is built on every call, wired back to AuthService for reading and
                // persisting the session and for handling sign-out.
                var server = new FenvoriaServerClient(
                    new FirebaseAuthClient(),
                    getSession: () => AuthService.Shared.GetSession(),
                    persistSession: s => AuthService.Shared.PersistSession(s),
                    onSignedOut: () => AuthService.Shared.HandleServerSignOut());
                var sub = await server.GetMySubscriptionAsync();
                AuthService.Shared.UpdateBalance(sub.Balance);
            }
            catch (Exception e)
            {
                Fenvoria.Logging.Log.Warn($"F3 balance prefetch failed: {e.Message}");
            }
        }
        _balanceAtStart = AuthService.Shared.Balance;
    }

    /// <summary>
    /// Maps session failure codes to toasts; any code not listed falls through to the generic
    /// stopped message.
    /// </summary>
    private void MapFailureToToast(string reason)
    {
        var loc = LocalizationManager.Instance;

        if (reason == "not_signed_in" || reason == "token_stale")
        {
            ShowError(loc.LookupString("Conversation_NotSignedIn_Body"), null,
                      loc.LookupString("Hotkey_NotSignedIn_Action"), () =>
                      {
                          Fenvoria.UI.Home.HomeWindow.ShowOrFocus();
                      });
            return;
        }
        if (reason == "virtual_mic_unavailable" || reason == "virtual_mic_lost")
        {
            ShowError(loc.LookupString("Conversation_VirtualMicProblem_Body"),
                      loc.LookupString("Conversation_VirtualMicProblem_Title"));
            return;
        }
        if (reason == "mic_unavailable" || reason == "mic_start_error")
        {
            ShowError(loc.LookupString("Conversation_MicProblem_Body"), null);
            return;
        }
        if (reason == "connect_failed")
        {
            ShowError(loc.LookupString("AppAudio_ConnectFailed_Body"),
                      loc.LookupString("AppAudio_ConnectFailed_Title"));
            return;
        }
        if (reason == "insufficient_energy" || reason == "balance_zero" || reason == "balance_ended")
        {
            ShowError(
                loc.LookupString("AppAudio_BalanceEnded_Body"),
                loc.LookupString("AppAudio_BalanceEnded_Title"));
            return;
        }
        ShowError(
            loc.LookupString("AppAudio_Stopped_Body"),
            loc.LookupString("AppAudio_Stopped_Title"));
    }

    private static Window? ResolveOwner()
    {
        var win = Fenvoria.UI.Home.HomeWindow.Current;
        // If the Home window is missing or hidden, it is shown and read again; the result can
        // still be null.
        if (win is null || !win.IsVisible)
        {
            Fenvoria.UI.Home.HomeWindow.ShowOrFocus();
            win = Fenvoria.UI.Home.HomeWindow.Current;
        }
        return win;
    }

    private static void ShowError(string message, string? title,
                                  string? actionLabel = null,
                                  Action? onAction = null)
    {
        // An action button appears only when both a label and a callback are given, and the
        // callback runs on the UI thread.
        if (actionLabel != null && onAction != null)
        {
            var ok = ToastService.ShowError(message, title, actionLabel, () => { OnUi(onAction); });
            // When the toast cannot be shown, the Home window is brought forward instead.
            if (!ok)
            {
                OnUi(() => Fenvoria.UI.Home.HomeWindow.ShowOrFocus());
            }
        }
        else
        {
            ToastService.ShowError(message, title);
        }
    }

    private static void OpenMicPrivacySettings()
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone")
                {
                    UseShellExecute = true,
                });
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"F3: open mic settings failed: {e.Message}");
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no Application or the caller is already on the UI thread;
        // otherwise the action is queued asynchronously, so it runs later.
        if (dispatcher is null || dispatcher.CheckAccess()) { action(); return; }
        dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        // The settings handler is detached first so that no hotkey reinstall happens during
        // teardown. _session is cleared before disposal, so a late Ended from that session fails
        // the ReferenceEquals check and does not raise RunningChanged.
        try
        {
            AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
            _metrics.Stop();
            var s = _session;
            _session = null;
            try { s?.Dispose(); } catch { }
            _hotkey.Pressed -= OnHotkeyPressed;
            _hotkey.Dispose();
        }
        catch (Exception e)
        {
            Fenvoria.Logging.Log.Warn($"ConversationController dispose: {e.Message}");
        }
    }
}
