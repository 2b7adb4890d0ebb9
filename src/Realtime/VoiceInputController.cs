using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Fenvoria.Auth;
using Fenvoria.Hotkey;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Models;
using Fenvoria.Settings;
using Fenvoria.UI.Home;
using Fenvoria.UI.Output;
using Fenvoria.UI.Toast;

namespace Fenvoria.Realtime
{
    /// <summary>
    /// Voice-input lifecycle.
    ///
    /// Flow:
    ///   1. User presses voice hotkey → StartRecordingAsync
    ///   2. MicCapture is started; PCM accumulates into an in-memory buffer.
    ///   3. Output window shows the recording state with a countdown and a
    ///      cancel button.
    ///   4. After 10 seconds (cap to keep the buffer bounded) the session
    ///      auto-stops; OR the user explicitly stops via the hotkey.
    ///   5. On stop: MicCapture disposed, buffer wrapped in WAV and submitted
    ///      through the output window's manual store.
    ///
    /// Failure modes:
    ///   • Not signed in → toast that routes to the Home window.
    ///   • Mic permission denied → toast that opens the privacy settings.
    ///   • Mic failure → single toast, controller returns to idle state.
    ///   • Stop pressed before any PCM arrives → nothing is sent, controller
    ///     returns to idle state.
    ///   • Send error → logged, controller returns to idle state.
    /// </summary>
    public sealed class VoiceInputController : IDisposable
    {
        private const int MaxRecordSeconds = 10;
        /// <summary>
        /// 16,000 samples per second at 2 bytes each for 10 seconds gives 320,000 bytes, which
        /// matches the 16 kHz / 16-bit mono format that WavWriter declares.
        /// </summary>
        private const int MaxBufferBytes = 16_000 * 2 * MaxRecordSeconds;

        private readonly OutputWindowController _output;
        private readonly GlobalHotkey _hotkey = new();
        /// <summary>
        /// Ticks once per second on the UI dispatcher and drives both the on-screen countdown and
        /// the automatic stop.
        /// </summary>
        private readonly DispatcherTimer _countdown;

        private MicCapture? _mic;
        private List<byte>? _buffer;
        private bool _recording;
        /// <summary>
        /// This is true from the moment StopAndSend hands off the buffer until SendAsync's finally
        /// block runs, and hotkey presses are dropped while it is set.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// True while StartRecordingAsync awaits the microphone permission check; hotkey presses
        /// are dropped while it is set, so a second press cannot start a second capture.
        /// </summary>
        private bool _starting;
        private int _remainingSeconds;

        public VoiceInputController(OutputWindowController output)
        {
            _output = output ?? throw new ArgumentNullException(nameof(output));
            _hotkey.Pressed += OnHotkeyPressed;
            InstallHotkey(AppSettings.Shared.VoiceHotkey);

            AppSettings.Shared.PropertyChanged += OnSettingsChanged;

            // Window-owned mic affordance. The window itself doesn't reference
            // MicCapture or hotkeys; it just surfaces state + a cancel button.
            _output.VoiceSourcePickRequested += OnVoiceSourcePickRequested;
            // Cancel takes no action unless a recording is in progress, so a click while sending
            // or idle is harmless.
            _output.VoiceCancelRequested += () => Cancel();

            _countdown = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _countdown.Tick += OnCountdownTick;
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppSettings.VoiceHotkey))
            {
                InstallHotkey(AppSettings.Shared.VoiceHotkey);
            }
        }

        private void InstallHotkey(HotkeyCombo combo)
        {
            if (_hotkey.Install(combo))
            {
                Log.Info($"Voice hotkey installed: {combo.DisplayString}");
            }
            else
            {
                Log.Warn(
                    $"Voice hotkey registration failed for {combo.DisplayString} " +
                    "— combo may already be taken.");
            }
        }

        // ── Hotkey handling ──────────────────────────────────────────────────

        private void OnHotkeyPressed()
        {
            // _sending and _starting are checked first because _recording is false during a send
            // or a start, and a press at that point would otherwise start a second recording over
            // the pending one.
            if (_sending || _starting)
                return;   // ignore presses while we're waiting on the network or the permission check
            if (_recording)
                StopAndSend();
            else
                _ = StartRecordingAsync();
        }

        // ── Start / stop ─────────────────────────────────────────────────────

        private async Task StartRecordingAsync()
        {
            // Voice input is a server feature. If we're not signed in, show a
            // clear toast and route the user to the sign-in surface (Home
            // window) instead of letting the request fail.
            if (!AuthService.Shared.IsSignedIn)
            {
                var loc = LocalizationManager.Instance;
                string title = loc.LookupString("Hotkey_NotSignedIn_Title");
                // ShowError returns false when no toast could be shown, and that is the case the
                // fallback below covers.
                if (!ToastService.ShowError(
                    loc.LookupString("Voice_NotSignedIn_Body"),
                    title,
                    loc.LookupString("Hotkey_NotSignedIn_Action"),
                    () => OnUi(() => HomeWindow.ShowOrFocus())))
                {
                    // No Windows toast available — open the window directly so
                    // the user still has a path forward.
                    OnUi(() => HomeWindow.ShowOrFocus());
                }
                return;
            }

            // Gate mic access on the OS-level "Let apps access your microphone"
            // permission BEFORE allocating a recording buffer or flipping the
            // UI to the recording state.
            _starting = true;
            Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus status =
                await MicAccess.EnsureAsync().ConfigureAwait(true);
            _starting = false;
            // Returning here leaves _buffer, _mic and the UI state untouched, so a refused
            // permission leaves nothing to clean up.
            if (!MicAccess.IsAllowed(status))
            {
                Log.Warn(
                    "VoiceInput: mic not authorized (" + status + ") — " +
                    "blocking hotkey start, guiding to settings");

                var loc = LocalizationManager.Instance;
                string title = loc.LookupString("Voice_PermNeeded_Title");
                ToastService.ShowError(
                    loc.LookupString("Voice_PermNeeded_Body"),
                    title,
                    loc.LookupString("Voice_PermNeeded_Action"),
                    () => OnUi(OpenMicPrivacySettings));
                return;
            }

            // PCM chunks arrive on MicCapture's capture thread. Everything from
            // OnPcmChunk is dispatched onto the UI dispatcher so the List<byte>
            // is only ever touched in one place.
            _buffer = new List<byte>(MaxBufferBytes);

            _mic = new MicCapture();
            _mic.PcmChunk += OnPcmChunk;
            _mic.Failed  += OnMicFailed;

            // These are set before the mic actually starts, so Cancel or a hotkey stop during
            // StartMicAsync still finds a recording to stop.
            _recording = true;
            _remainingSeconds = MaxRecordSeconds;
            PushRecordingState();
            _countdown.Start();

            // Honour the user's chosen mic. Empty id = track the OS default.
            // Log the device string so a "recording captured 0 bytes" report can
            // tell us immediately whether MicCapture was bound to the right source.
            string? deviceId = AppSettings.Shared.VoiceInputDeviceId;
            Log.Info($"VoiceInput: recording started (source={(string.IsNullOrEmpty(deviceId) ? "system-default" : deviceId)})");
            // Not awaited, because the UI already shows the recording state; start failures come
            // back through OnMicFailed.
            _ = StartMicAsync(deviceId);
        }

        private async Task StartMicAsync(string? deviceId)
        {
            try
            {
                // _mic is read into a local because Cancel or StopAndSend may clear it at any
                // await point.
                MicCapture? mic = _mic;
                if (mic is null)
                    return;
                bool ok = await mic.StartAsync(deviceId).ConfigureAwait(true);
                // A false result needs no handling here, on the assumption that MicCapture reports
                // its own failure through Failed.
                if (!ok)
                    return;
            }
            catch (Exception ex)
            {
                Log.Warn("VoiceInput: mic start error: " + ex.Message);
                OnMicFailed("audio_start_error");
            }
        }

        private void OnPcmChunk(byte[] chunk)
        {
            OnUi(() =>
            {
                List<byte>? buf = _buffer;
                // Chunks that arrive after stop or cancel are queued on the dispatcher behind
                // them, so this check is what stops them landing in a buffer that is gone or was
                // replaced.
                if (buf is null || !_recording) return;
                int room = MaxBufferBytes - buf.Count;
                if (room <= 0) return;   // hard cap reached — defensive
                // A chunk that goes past the cap is trimmed, never skipped. With 1,000 bytes of
                // room, a 3,200-byte chunk adds only its first 1,000 bytes.
                if (chunk.Length <= room) buf.AddRange(chunk);
                else                      buf.AddRange(new ArraySegment<byte>(chunk, 0, room));
            });
        }

        private void OnMicFailed(string reason)
        {
            OnUi(() =>
            {
                Log.Warn($"VoiceInput: mic failed ({reason})");
                // Runs on the UI thread, so it also clears _buffer after any pending chunks that
                // were queued before it.
                DiscardCapture();
                _recording = false;
                _countdown.Stop();
                PushIdleState();
                var loc = LocalizationManager.Instance;
                string title = loc.LookupString("Voice_Failed_Title");
                ToastService.ShowError(loc.LookupString("Voice_MicProblem_Body"), title);
            });
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            _remainingSeconds--;
            // Starting from 10, the tenth tick, about 10 seconds in, reaches 0 and stops; the
            // display never shows 0.
            if (_remainingSeconds <= 0)
            {
                StopAndSend();
                return;
            }
            PushRecordingState();
        }

        private void StopAndSend()
        {
            // Guards against a double stop, for example the hotkey and the final countdown tick
            // arriving in the same turn.
            if (!_recording)
                return;
            _recording = false;
            _countdown.Stop();

            MicCapture? oldMic = _mic;
            // _mic is cleared before Stop and Dispose so that a late callback or a Cancel can
            // never act on a disposed capture.
            _mic = null;
            try
            {
                oldMic?.Stop();
                oldMic?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("VoiceInput: mic stop failed: " + ex.Message);
            }

            // The buffer is copied out and detached, so chunks that arrive afterwards see a null
            // buffer and are ignored.
            byte[] snapshot = _buffer?.ToArray() ?? Array.Empty<byte>();
            _buffer = null;

            if (snapshot.Length == 0)
            {
                Log.Warn("VoiceInput: stop but EMPTY buffer — no PCM captured; returning to idle (check MicCapture frame log)");
                PushIdleState();
                return;
            }

            Log.Info($"VoiceInput: stop — captured {snapshot.Length} bytes " +
                     $"(~{snapshot.Length / (16_000.0 * 2):F1}s), wrapping WAV + sending");

            // _sending is set before the send starts, so the hotkey is locked out until the
            // finally in SendAsync clears it.
            _sending = true;
            PushSendingState();

            byte[] wav = WavWriter.WrapPcm16kMonoLe(snapshot);
            _ = SendAsync(wav);
        }

        private async Task SendAsync(byte[] wav)
        {
            try
            {
                VoiceSubmitOutcome outcome = await _output.ManualStore.SubmitVoiceAsync(wav).ConfigureAwait(true);
                Log.Info($"VoiceInput: send done — store status={_output.ManualStore.Status} " +
                         $"msg='{Trunc(_output.ManualStore.StatusMessage)}'");
                // Nothing speakable was found → tell the user something happened
                // instead of silently returning to idle.
                if (outcome == VoiceSubmitOutcome.NoSpeech)
                {
                    LocalizationManager i18n = LocalizationManager.Instance;
                    OnUi(() =>
                    {
                        string title = i18n.LookupString("Voice_NoSpeech_Title");
                        ToastService.ShowError(i18n.LookupString("Voice_NoSpeech_Body"), title);
                    });
                    Log.Info("VoiceInput: no speech detected — friendly notice shown");
                }
            }
            catch (Exception ex)
            {
                // Only Message is logged; the exception is not passed on, so the stack trace is
                // lost.
                Log.Warn("VoiceInput: send failed: " + ex.Message);
            }
            finally
            {
                // Runs on every outcome, including NoSpeech and exceptions, so the hotkey is
                // always unlocked again.
                _sending = false;
                PushIdleState();
            }
        }

        // ── Public surface (for OutputWindow + tray manager) ─────────────────

        /// <summary>
        /// User cancelled mid-recording. Drops buffer, stops mic, returns to idle.
        /// Wired to the in-window cancel button.
        /// </summary>
        public void Cancel()
        {
            OnUi(() =>
            {
                // Only a recording can be cancelled; an ongoing send continues to completion.
                if (!_recording) return;
                _recording = false;
                _countdown.Stop();
                DiscardCapture();
                PushIdleState();
                Log.Info("VoiceInput: recording cancelled by user");
            });
        }

        private void DiscardCapture()
        {
            MicCapture? oldMic = _mic;
            _mic = null;
            try
            {
                oldMic?.Stop();
                oldMic?.Dispose();
            }
            catch
            {
            }
            _buffer = null;
        }

        /// <summary>
        /// User tapped the 🎤 prefix — show the source-pick popover.
        /// </summary>
        private void OnVoiceSourcePickRequested()
        {
            _ = PopulateAndShowPickerAsync();
        }

        private async Task PopulateAndShowPickerAsync()
        {
            try
            {
                await Task.CompletedTask.ConfigureAwait(true);
                _output.ShowVoiceSourcePicker();
            }
            catch (Exception ex)
            {
                Log.Warn("VoiceInput: show source picker failed: " + ex.Message);
            }
        }

        // ── "Let apps access your microphone" declination path ───────────────

        /// <summary>
        /// Opens Windows Settings onto the microphone privacy page so the user
        /// can allow microphone access for the app.
        /// </summary>
        private static void OpenMicPrivacySettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone")
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                Log.Warn("VoiceInput: open mic settings failed: " + ex.Message);
            }
        }

        // ── State push to window ─────────────────────────────────────────────

        private void PushRecordingState()
        {
            _output.SetVoiceState(VoiceUiState.Recording, _remainingSeconds);
        }
        private void PushSendingState()
        {
            _output.SetVoiceState(VoiceUiState.Sending, 0);
        }
        private void PushIdleState()
        {
            _output.SetVoiceState(VoiceUiState.Idle, 0);
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static string Trunc(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Strings over 80 characters are cut to their first 80 characters followed by an
            // ellipsis.
            return s.Length > 80 ? s.Substring(0, 80) + "…" : s;
        }

        private static void OnUi(Action action)
        {
            // If there is no Application or dispatcher, for example during shutdown, the action
            // runs inline on the calling thread.
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Calls from the capture thread are queued rather than run synchronously, so the
                // capture thread never blocks on the UI.
                _ = dispatcher.BeginInvoke(action);
            }
        }

        // ── Dispose ──────────────────────────────────────────────────────────

        public void Dispose()
        {
            try
            {
                AppSettings.Shared.PropertyChanged -= OnSettingsChanged;
                _countdown.Stop();
                DiscardCapture();
                _hotkey.Pressed -= OnHotkeyPressed;
                _hotkey.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("VoiceInput dispose failed: " + ex.Message);
            }
        }
    }
}
