using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Fenvoria.Auth;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Settings;
using Fenvoria.Translation;

namespace Fenvoria.UI.Output;

/// <summary>
///     Observable state for the Manual Translation panel. Holds the input text typed by the user, the
///     transient translation status, and the entry points the view's menu-backed buttons invoke. Lives at
///     the coordinator level (kept across view lifecycles, reset on disconnect) so the input survives
///     transient UI teardowns the way captures and live-translation results do.
/// </summary>
public sealed class ManualTranslationStore : INotifyPropertyChanged
{
    /// <summary>
    ///     Transient result of the last submission. The view drives its status badge, translate-box
    ///     highlight, and auto-close timer off this.
    /// </summary>
    public enum StatusKind
    {
        Idle,
        Translating,
        Copied,
        Failed,
    }

    private readonly FenvoriaServerClient _server = new(
        new FirebaseAuthClient(),
        () => AuthService.Shared.GetSession(),
        AuthService.Shared.PersistSession,
        AuthService.Shared.HandleServerSignOut);

    private string _inputText = string.Empty;
    private CancellationTokenSource? _cts;
    private StatusKind _status;
    private string _statusMessage = string.Empty;
    private Task? _resetTask;

    /// <summary>The editable source-language input bound to the Translate box.</summary>
    public string InputText
    {
        get => _inputText;
        set
        {
            if (_inputText == value)
            {
                return;
            }
            _inputText = value;
            OnChanged();
            // SubmitEnabled depends on both InputText and Status, so both setters raise it.
            OnChanged(nameof(SubmitEnabled));
        }
    }

    /// <summary>Current transient result state.</summary>
    public StatusKind Status
    {
        get => _status;
        private set
        {
            if (_status == value)
            {
                return;
            }
            _status = value;
            OnChanged();
            OnChanged(nameof(SubmitEnabled));
            // The badge depends only on Status, so it is raised only here.
            OnChanged(nameof(StatusBadgeVisible));
        }
    }

    /// <summary>Detail line under the badge: the translated text when copied, the error otherwise.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage == value)
            {
                return;
            }
            _statusMessage = value;
            OnChanged();
        }
    }

    /// <summary>True while a "copied" outcome is showing; the badge renders only then.</summary>
    public bool StatusBadgeVisible => Status == StatusKind.Copied;

    /// <summary>Enabled while not translating and the input has something after trimming. Spam-guard gate.</summary>
    public bool SubmitEnabled => Status != StatusKind.Translating
                                 && !string.IsNullOrWhiteSpace(InputText);

    /// <summary>
    ///     Called on overlay dismiss (close button, Close menu item, or click / focus-loss outside) and on
    ///     auth disconnect. Cancels any in-flight request, clears the input and result status, and
    ///     supersedes any pending reset timer.
    /// </summary>
    public void Reset()
    {
        // Cancelling makes an awaiting Submit land in its OperationCanceledException handler,
        // which leaves the state cleared here untouched.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        InputText = string.Empty;
        Status = StatusKind.Idle;
        StatusMessage = string.Empty;
    }

    /// <summary>
    ///     Fires when the view's Submit menu item is chosen (the file-menu item enables with
    ///     <see cref="SubmitEnabled" />, and the keyboard binding forwards here unconditionally).
    ///     Re-checks the guard so the binding can't start a request while one's in flight or the input
    ///     is blank. Trims, cancels any in-flight request before starting a fresh one, and calls the
    ///     translate endpoint with the manual target/model/game settings. On success the translation is
    ///     copied to the clipboard and the success status displays for 3s before the view self-closes.
    /// </summary>
    public async void Submit()
    {
        // Trimmed with the same whitespace rule as SubmitEnabled, so blank input never reaches the
        // server.
        var trimmed = InputText?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return;
        }
        // The keyboard binding bypasses SubmitEnabled, so the in-flight guard is repeated here.
        if (Status == StatusKind.Translating)
        {
            return;
        }

        // Cancelling the previous source also stops the reset timer scheduled by the last result,
        // which was bound to that token.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Set before the await so SubmitEnabled turns false at once and a second submission cannot
        // start.
        Status = StatusKind.Translating;
        StatusMessage = string.Empty;

        // Settings are read once per submission, so changes made during the request do not affect
        // it.
        var targetLanguage = AppSettings.Shared.ManualTargetLanguage;
        var gameName = AppSettings.Shared.GameName;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the Status setters fire on it and
            // Clipboard.SetText runs on the STA thread it needs.
            var response = await _server.TranslateAsync(
                [trimmed],
                targetLanguage,
                gameName,
                FenvoriaServerClient.ServerModelEnum(AppSettings.Shared.ManualModelName),
                ct).ConfigureAwait(true);

            // The balance is applied before the result is checked, so an empty translation still
            // updates the shown balance.
            AuthService.Shared.UpdateBalance(response.Balance);

            var result = response.Translations.FirstOrDefault()?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(result))
            {
                Status = StatusKind.Failed;
                StatusMessage = LocalizationManager.Instance.LookupString("ManualTranslation_EmptyResult");
                // Failures keep the input for a retry and show for 5s, longer than the 3s success
                // display.
                ScheduleReset(5, clearInput: false);
                return;
            }

            // A clipboard failure is only logged; the status still reads Copied and shows the
            // text, so it can be copied by hand.
            try
            {
                Clipboard.SetText(result);
            }
            catch (Exception ex)
            {
                Log.Warn($"Clipboard copy failed: {ex.Message}");
            }

            Status = StatusKind.Copied;
            StatusMessage = result;
            ScheduleReset(3, clearInput: true);
        }
        catch (OperationCanceledException)
        {
            // Superseded or panel closed; the new call (or Reset) already owns the UI state.
        }
        catch (Exception ex)
        {
            Status = StatusKind.Failed;
            StatusMessage = ex.Message;
            ScheduleReset(5, clearInput: false);
        }
    }

    /// <summary>
    ///     Runs the mic-captured WAV against the server's voice translation endpoint. Returns
    ///     <see cref="VoiceSubmitOutcome.NoSpeech" /> when the server reports no speech (so the caller
    ///     keeps recording instead of leaving the recording state), and <see cref="VoiceSubmitOutcome.Cancelled" />
    ///     / <see cref="VoiceSubmitOutcome.Failed" /> for the other terminal cases. On success copies to
    ///     clipboard and schedules the same 3s auto-close as <see cref="Submit" />.
    /// </summary>
    public async Task<VoiceSubmitOutcome> SubmitVoiceAsync(byte[] wavBytes)
    {
        // Empty audio counts as no speech, so the caller keeps recording instead of treating it as
        // an error.
        if (wavBytes is null || wavBytes.Length == 0)
        {
            return VoiceSubmitOutcome.NoSpeech;
        }
        if (Status == StatusKind.Translating)
        {
            return VoiceSubmitOutcome.NoSpeech;
        }

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        Status = StatusKind.Translating;
        StatusMessage = string.Empty;

        var targetLanguage = AppSettings.Shared.ManualTargetLanguage;
        var gameName = AppSettings.Shared.GameName;

        try
        {
            var response = await _server.TranslateVoiceAsync(
                wavBytes,
                targetLanguage,
                gameName,
                FenvoriaServerClient.ServerModelEnum(AppSettings.Shared.ManualModelName),
                ct).ConfigureAwait(true);

            AuthService.Shared.UpdateBalance(response.Balance);

            var translated = response.Translation?.Trim() ?? string.Empty;
            // Both a server no-speech flag and a blank translation return to Idle with no reset
            // timer, so recording can resume without user input.
            if (response.NoSpeech || string.IsNullOrEmpty(translated))
            {
                // Stay in Idle so the caller can resume recording without a user click.
                Status = StatusKind.Idle;
                StatusMessage = string.Empty;
                return VoiceSubmitOutcome.NoSpeech;
            }

            try
            {
                Clipboard.SetText(translated);
            }
            catch (Exception ex)
            {
                Log.Warn($"Clipboard copy failed: {ex.Message}");
            }

            Status = StatusKind.Copied;
            StatusMessage = translated;
            ScheduleReset(3, clearInput: true);
            return VoiceSubmitOutcome.Translated;
        }
        catch (OperationCanceledException)
        {
            return VoiceSubmitOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            Status = StatusKind.Failed;
            StatusMessage = ex.Message;
            ScheduleReset(5, clearInput: false);
            return VoiceSubmitOutcome.Failed;
        }
    }

    /// <summary>
    /// Clears the status after the given delay: 3s after a copy, which also clears the input, and
    /// 5s after a failure, which keeps it.
    /// </summary>
    private void ScheduleReset(double seconds, bool clearInput)
    {
        // The reset timer shares the request's token, so a later Submit, SubmitVoiceAsync or Reset
        // cancels it and a stale timer never clears newer state. With no source,
        // CancellationToken.None means the timer always runs to completion.
        var ct = _cts?.Token ?? CancellationToken.None;
        _resetTask = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds), ct).ConfigureAwait(false);
                var app = Application.Current;
                // The delay resumes on a pool thread, so property changes are marshalled back to
                // the dispatcher for the bindings. If there is no current Application, nothing is
                // reset.
                app?.Dispatcher.Invoke(() =>
                {
                    Status = StatusKind.Idle;
                    StatusMessage = string.Empty;
                    if (clearInput)
                    {
                        InputText = string.Empty;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Superseded by a new translation request or dismissed; leave whatever's current.
            }
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
