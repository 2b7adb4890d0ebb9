using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Fenvoria.Auth;
using Fenvoria.Capture;
using Fenvoria.Dedup;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Models;
using Fenvoria.Settings;
using Fenvoria.UI.Flash;
using Fenvoria.UI.Home;
using Fenvoria.UI.Output;
using Fenvoria.UI.Settings;
using Fenvoria.UI.Toast;
using Fenvoria.UI.RegionSelector;
using SkiaSharp;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.Translation;

/// <summary>
/// This class drives the setup state machine (Idle, then capture region, then output region, then
/// Ready). It owns the capture, dedup and worker services, and orders image results by submission
/// seq before they reach the output store.
/// </summary>
public sealed class TranslationPipeline : IDisposable
{
    public enum State { Idle, AwaitingCaptureRegion, AwaitingOutputRegion, Ready }

    public State Current { get; private set; } = State.Idle;
    public OutputWindowController OutputController { get; }

    private readonly RegionSelector _regionSelector = new();
    private readonly ScreenCaptureService _capture = new();
    private readonly TextDeduper _deduper = new();
    private readonly TranslationWorker _worker = new();

    // Image-mode imposed ordering. Cloud image calls vary in latency based on the
    // visual content (more text → slower); without this, late responses can land
    // after a newer frame's response and the live overlay visibly reverses.
    // The submitting path assigns the next seq; the worker delivers
    // (seq, ok, pairs) regardless of completion order. ImageResultArrived pumps
    // the dictionary from the apply cursor upward and emits only contiguous
    // ranges. The cursor only advances past entries we've actually seen, so a
    // long-running call 3 keeps results 4/5 waiting until call 3 arrives or
    // the user clears the output.
    private long _imgSeqNext = 1;
    /// <summary>
    /// The apply cursor always points at the lowest seq not yet applied or skipped.
    /// </summary>
    private long _imgApplyCursor = 1;
    private readonly SortedDictionary<long, (bool FromBurst, bool Ok, IReadOnlyList<(string Source, string Translation)> Pairs)> _imgReorder = new();

    public TranslationPipeline()
    {
        OutputController = new OutputWindowController();
        _worker.ErrorOccurred += (ids, title, body) =>
        {
            OutputController.Store.MarkErrorPlaceholder(ids, title, body);
            // Stop the burst on a transport / cloud error so a failed call doesn't
            // keep firing at the configured interval.
            if (IsBursting)
            {
                Log.Info("Burst: auto-stopped after a translation error");
                // An error stops the burst silently, with no reason toast. The error itself is
                // already shown in the store.
                StopBurst();
            }
        };
        _worker.ImageResultArrived += (seq, fromBurst, ok, pairs) =>
            OnImageResultArrived(seq, fromBurst, ok, pairs);
        _worker.ActiveTaskCountChanged += count => OutputController.SetActiveTaskCount(count);
        OutputController.CaptureRectEdited += rect =>
        {
            _captureRectPx = rect;
            Log.Info($"Capture rect updated by user: {rect.Left},{rect.Top} {rect.Width}×{rect.Height}");
        };
        OutputController.TriggerRequested += () =>
        {
            // The output window's trigger only acts in Ready. It is ignored during setup.
            if (Current != State.Ready) return;
            _ = TriggerOneShotAsync();
        };
        OutputController.ClearRequested += () =>
        {
            // Drop the dedup cache and the in-flight
            // image-result reorder buffer so the next call's response always
            // lands in a clean state. Without this, a manual Clear right after
            // a long burst can leave the imposed-ordering buffer holding seqs
            // below the next assigned seq, blocking ApplyImagePairs forever.
            _deduper.Reset();
            // Moving the cursor to the next unassigned seq means results from calls submitted
            // before the Clear are never applied, even if they arrive later.
            _imgApplyCursor = _imgSeqNext;
            _imgReorder.Clear();
            Log.Info("Pipeline: dedup cache cleared on user request");
        };
        OutputController.BurstToggleRequested += () =>
        {
            if (IsBursting) StopBurst();
            else StartBurst();
        };
        // Per-entry manual retranslate from the Output window's context menu.
        // Bypasses the dedup cache (user explicitly chose to retry) and
        // doesn't reset the burst state.
        OutputController.RetranslateRequested += entry =>
        {
            // Empty originals are ignored. The retry goes straight to the worker, skipping both
            // dedup and the image seq ordering.
            if (entry is null || string.IsNullOrEmpty(entry.Original)) return;
            _worker.SubmitTask(new[]
            {
                new TranslationWorker.Item(entry.Id, entry.Original),
            });
            Log.Info($"Pipeline: retranslating entry {entry.Id} '{entry.Original}'");
        };
        _worker.Resolved += (ids, translations) =>
            OutputController.Store.Resolve(ids, translations);
        OutputController.GetCaptureRect = () => _captureRectPx;
    }

    private RECT _captureRectPx;
    private RECT _outputRectPx;

    // Burst-mode state. Only one of these exists at a time (guarded by IsBursting).
    private DispatcherTimer? _burstTimer;
    // Hash of the last frame sent to the cloud; consecutive identical frames are
    // skipped. 0 = nothing sent yet.
    private ulong _lastSentFrameHash;
    private int _consecutiveSkips;
    // Reentrancy guard — we don't want a slow tick to blow past its interval and
    // queue up overlapping capture + submit pairs that drift the burst clock;
    // skipping the tick is cheaper than letting the captures pile up.
    private bool _burstTickInFlight;
    private int _burstShotsThisSession;
    private const double BurstIntervalFloorSeconds = 1.0;
    private const int BurstIdleAutoStopSkips = 20;
    private bool _flashSelectionInProgress;

    public void Toggle()
    {
        ToggleInternal();
    }

    /// Flash translate. Starts a one-shot region selection that
    /// captures + translates without changing the persistent pipeline
    /// state. The result window opens for the selected rect.
    public void BeginFlashTranslate()
    {
        // A second press while the overlay is up is ignored rather than starting a second
        // selection.
        if (_flashSelectionInProgress)
        {
            Log.Info("Flash already mid-selection; ignoring re-press");
            return;
        }

        // Avoid stomping on an in-progress normal selection. The user can
        // press Flash again once they finish or cancel that flow.
        if (Current == State.AwaitingCaptureRegion || Current == State.AwaitingOutputRegion)
        {
            Log.Info("Pipeline mid-selection; Flash deferred");
            return;
        }

        _flashSelectionInProgress = true;
        // Close both home and settings windows when any
        // selection overlay takes over the display, so they don't occlude it.
        HomeWindow.Close();
        SettingsWindow.Close();
        Log.Info("Flash translate: awaiting one-shot region selection");
        _regionSelector.Begin(
            LocalizationManager.Instance.LookupString("Flash_RegionPrompt"),
            anchor: null,
            chipTitle: "",
            chipWidth: 0,
            chipHeight: 0,
            onComplete: rect =>
            {
                // The flag is cleared before the null check, so a cancelled selection also allows
                // the next Flash press.
                _flashSelectionInProgress = false;
                if (rect is null)
                {
                    Log.Info("Flash translate: region selection cancelled");
                    ReturnHome();
                    return;
                }
                _ = HandleFlashCaptureAsync(rect.Value);
            });
    }

    private async Task HandleFlashCaptureAsync(RECT captureRect)
    {
        SKBitmap image;
        try
        {
            // The await stays on the UI thread because the result window is created and shown
            // right after.
            image = await _capture.CaptureAsync(captureRect).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warn("Flash capture failed: " + ex.Message);
            ReturnHome();
            await ShowFriendlyErrorAsync(ex).ConfigureAwait(true);
            return;
        }

        // Hand the image off to the Flash result window.
        var window = new FlashResultWindow(captureRect, image);
        window.Closed += (_, _) => ReturnHome();
        window.Show();
        await window.SubmitAsync().ConfigureAwait(true);
    }

    private void ToggleInternal()
    {
        switch (Current)
        {
            case State.Idle:
                StartSelectingCaptureRegion();
                break;
            case State.AwaitingCaptureRegion:
            case State.AwaitingOutputRegion:
                // Mid-setup again: abort setup, return to idle.
                CancelEverything();
                break;
            case State.Ready:
                // Manual trigger: capture one frame and submit it immediately.
                _ = TriggerOneShotAsync();
                break;
        }
    }

    public void Dispose()
    {
        ReturnToIdle();
        _regionSelector.Cancel();
        _capture.Dispose();
        _worker.Dispose();
    }

    /// One-click entry from the region picker. Skips all setup selection and
    /// jumps straight to Ready using the stored capture and output rectangles.
    public void BeginFromSavedRegion(SavedRegion region)
    {
        if (region is null) return;
        if (Current == State.AwaitingCaptureRegion || Current == State.AwaitingOutputRegion)
        {
            _regionSelector.Cancel();
        }
        // Leaving Ready hides the output window and cancels pending calls before the new rects are
        // loaded.
        if (Current == State.Ready)
        {
            // Reset before loading a different region.
            ReturnToIdle();
        }
        _captureRectPx = region.CaptureRect();
        _outputRectPx = region.OutputRect();
        // Touch lastUsed so Save reorders / remembers the most-recent load.
        region.LastUsedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AppSettings.Shared.CurrentRegionName = region.Name; // for the Settings UI mirror
        // Close the home window before entering Ready.
        HomeWindow.Close();
        EnterReady();
        Log.Info($"Loaded saved region '{region.Name}': capture={_captureRectPx.Width}×{_captureRectPx.Height}");
    }

    /// Auto-save (or update-in-place) after a successful EnterReady. If a
    /// region with the same capture+output rects (within a small tolerance)
    /// already exists, just touch its LastUsedUnixSeconds. Otherwise create
    /// a new SavedRegion named with a localized prefix and a running number.
    private void AutosaveCurrentRegion()
    {
        var settings = AppSettings.Shared;
        var regions = settings.SavedRegions ?? new List<SavedRegion>();

        foreach (var r in regions)
        {
            // Rects count as the same region when every edge is within 4 of the stored one. A
            // match only updates lastUsed and adds no new slot.
            if (r.RectsNearlyMatch(
                    _captureRectPx.Left, _captureRectPx.Top, _captureRectPx.Right, _captureRectPx.Bottom,
                    _outputRectPx.Left,  _outputRectPx.Top,  _outputRectPx.Right,  _outputRectPx.Bottom, 4))
            {
                r.LastUsedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                settings.CurrentRegionName = r.Name;
                Log.Info($"Region matched existing '{r.Name}'; touched lastUsed.");
                return;
            }
        }

        // No match. Mint a unique name and write a new slot. Localized to the
        // active UI language — names are free-text after creation so the user
        // can rename to anything they want, including another language.
        var existing = new HashSet<string>(regions.ConvertAll(r => r.Name),
                                           StringComparer.OrdinalIgnoreCase);
        var prefix = LocalizationManager.Instance.LookupString("Region_AutoNamePrefix");
        int seq = 1;
        string name;
        // The numbering picks the lowest free number. For example, with "Region 1" and "Region 3"
        // stored, the new name is "Region 2".
        do { name = $"{prefix} {seq++}"; }
        while (existing.Contains(name));

        var newRegion = new SavedRegion
        {
            Name = name,
            CaptureLeft = _captureRectPx.Left,
            CaptureTop = _captureRectPx.Top,
            CaptureRight = _captureRectPx.Right,
            CaptureBottom = _captureRectPx.Bottom,
            OutputLeft = _outputRectPx.Left,
            OutputTop = _outputRectPx.Top,
            OutputRight = _outputRectPx.Right,
            OutputBottom = _outputRectPx.Bottom,
            LastUsedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        regions.Add(newRegion);
        // This line reassigns the list, which covers the case where SavedRegions was null and a
        // new list was created above.
        settings.SavedRegions = regions;
        settings.CurrentRegionName = newRegion.Name;
        Log.Info($"Saved new region '{newRegion.Name}': {newRegion.DisplayDimensions}");
    }

    private void StartSelectingCaptureRegion()
    {
        // Close home/settings while the selection overlay is up.
        HomeWindow.Close();
        SettingsWindow.Close();
        Current = State.AwaitingCaptureRegion;
        Log.Info("Pipeline: awaiting capture region");
        _regionSelector.Begin(LocalizationManager.Instance.LookupString("Region_Prompt_Step1"),
            anchor: null,
            chipTitle: "",
            chipWidth: 0,
            chipHeight: 0,
            onComplete: rect =>
            {
                if (rect is null)
                {
                    // Cancelling either selection step returns to Idle. Any rect already chosen in
                    // an earlier step stays in the field but is unused until the next Ready.
                    Current = State.Idle;
                    Log.Info("Pipeline: capture-region selection cancelled");
                    ReturnHome();
                    return;
                }
                _captureRectPx = rect.Value;
                StartSelectingOutputRegion();
            });
    }

    /// <summary>
    /// Brings back the main window that a selection closed, once the user is done with it and no
    /// other selection or Ready overlay has taken over the screen.
    /// </summary>
    private void ReturnHome()
    {
        if (Current == State.Idle && !_flashSelectionInProgress) HomeWindow.ShowOrFocus();
    }

    private void StartSelectingOutputRegion()
    {
        Current = State.AwaitingOutputRegion;
        Log.Info($"Pipeline: awaiting output region; capture={_captureRectPx.Left},{_captureRectPx.Top} {_captureRectPx.Width}×{_captureRectPx.Height}");

        // Size of the chip panel shown during output-region selection, scaled
        // from 96-DPI units to the system DPI.
        var dpi = DpiHelper.SystemDpi;
        // Scaling example: at 144 DPI the chip panel is 480×138 pixels.
        var panelW = (int)System.Math.Round(320.0 * dpi / 96.0);
        var panelH = (int)System.Math.Round(92.0 * dpi / 96.0);

        _regionSelector.Begin(LocalizationManager.Instance.LookupString("Region_Prompt_Step2"),
            _captureRectPx,
            chipTitle: "Chat area",
            chipWidth: panelW,
            chipHeight: panelH,
            onComplete: rect =>
            {
                if (rect is null)
                {
                    Current = State.Idle;
                    Log.Info("Pipeline: output-region selection cancelled");
                    ReturnHome();
                    return;
                }
                _outputRectPx = rect.Value;
                EnterReady();
            });
    }

    private void EnterReady()
    {
        Current = State.Ready;
        Log.Info($"Pipeline: ready. capture rect = {_captureRectPx.Left},{_captureRectPx.Top} {_captureRectPx.Width}×{_captureRectPx.Height}");
        OutputController.Show(_outputRectPx);
        // The store and dedup cache are emptied on every entry to Ready, so lines from a previous
        // region are not treated as already seen.
        OutputController.Store.Clear();
        _deduper.Reset();
        // Image-mode seq counter is per-ready-cycle. Reset so the imposed-ordering
        // reorder buffer starts from a clean baseline; in-flight cloud calls from
        // the previous cycle are cancelled by the worker's CancelAll on stop.
        _imgSeqNext = 1;
        _imgApplyCursor = 1;
        _imgReorder.Clear();
        // Autosave runs last, after both rects are final for this cycle.
        AutosaveCurrentRegion();
    }

    private async Task TriggerOneShotAsync()
    {
        if (Current != State.Ready) return;
        var captureRect = _captureRectPx;

        SKBitmap image;
        try
        {
            // The await resumes on the UI thread, where the burst tick and Clear also touch the seq
            // counter.
            image = await _capture.CaptureAsync(captureRect).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warn("Manual trigger capture failed: " + ex.Message);
            await ShowFriendlyErrorAsync(ex).ConfigureAwait(false);
            return;
        }

        // The seq is taken only after the capture succeeds. A failed capture then leaves no gap in
        // the sequence for the apply cursor to wait on.
        var seq = _imgSeqNext++;
        Log.Info($"Manual trigger: submitting image #{seq} {image.Width}×{image.Height} to cloud AI");
        _worker.SubmitImageTask(image, seq, fromBurst: false);
    }

    /// <summary>
    /// Consumes one resolved image call. Enforces imposed ordering via the
    /// reorder buffer — a later response doesn't slip ahead of an in-flight
    /// earlier call. Once the cursor reaches an entry, its pair set lands
    /// atomically: filtered through dedup and appended / resolved in the
    /// store. Failed burst entries are skipped.
    /// </summary>
    private void OnImageResultArrived(long seq, bool fromBurst, bool ok,
        IReadOnlyList<(string Source, string Translation)> pairs)
    {
        // A failed burst call stops the burst on arrival, as ErrorOccurred does for text calls, so a
        // failing burst (e.g. balance exhausted) stops instead of firing every interval.
        if (fromBurst && !ok) StopBurst();
        // A result from a call submitted before a Clear lies below the cursor and is never applied.
        if (seq < _imgApplyCursor) return;
        _imgReorder[seq] = (fromBurst, ok, pairs);
        while (_imgReorder.TryGetValue(_imgApplyCursor, out var entry))
        {
            // The entry is removed and the cursor advanced before applying, so the dictionary
            // never holds an entry below the cursor from this path.
            _imgReorder.Remove(_imgApplyCursor);
            _imgApplyCursor++;
            // A failure was already toasted by the worker and stopped the burst on arrival.
            if (entry.FromBurst && !entry.Ok)
                continue;
            ApplyImagePairs(entry.Pairs, entry.FromBurst);
        }
    }

    private void ApplyImagePairs(IReadOnlyList<(string Source, string Translation)> pairs, bool fromBurst)
    {
        // A one-shot call with no pairs shows a warning toast; burst calls only log.
        if (pairs.Count == 0)
        {
            // Empty result usually means the cloud returned no `texts[]` entries.
            // Toast on the one-shot path so a user who pressed "1 Capture" sees
            // *something* — burst stays quiet to avoid spam.
            if (!fromBurst)
            {
                var loc = LocalizationManager.Instance;
                ToastService.ShowWarn(loc.LookupString("Output_Toast_EmptyResult_Body"),
                                      loc.LookupString("Output_Toast_EmptyResult_Title"));
            }
            Log.Info($"Pipeline: cloud returned 0 pairs (fromBurst={fromBurst})");
            return;
        }

        // Extract just the source strings for the dedup filter; the translation
        // words ride along via the lookup below.
        var sourceLines = new System.Collections.Generic.List<string>(pairs.Count);
        foreach (var p in pairs) sourceLines.Add(p.Source);

        var dropped = new System.Collections.Generic.List<string>();
        var novelSources = _deduper.FilterNovel(sourceLines, dropped);
        if (dropped.Count > 0)
        {
            Log.Info($"Cloud result: {pairs.Count} pair(s), {novelSources.Count} novel, {dropped.Count} dedup'd: [{string.Join(" | ", dropped)}]");
        }
        else
        {
            Log.Info($"Cloud result: {pairs.Count} pair(s), all novel");
        }
        // When every line was a duplicate, nothing is appended, so the store is left unchanged.
        if (novelSources.Count == 0) return;

        // Map novel source strings back to their (source, translation) pair by
        // their trimmed text, keeping the cloud's order. Each novel source
        // is taken once.
        var novelSet = new System.Collections.Generic.HashSet<string>(novelSources);
        var orderedSources = new System.Collections.Generic.List<string>();
        var orderedTranslations = new System.Collections.Generic.List<string>();
        foreach (var p in pairs)
        {
            // Remove ensures each novel source is taken once. If the same source appears twice in
            // one response, only its first pair, in the cloud's order, is kept.
            // FilterNovel returns trimmed lines, so the lookup trims too.
            if (novelSet.Remove(p.Source.Trim()))
            {
                orderedSources.Add(p.Source);
                orderedTranslations.Add(p.Translation);
            }
        }

        var ids = OutputController.Store.AppendPlaceholders(orderedSources);
        OutputController.Store.Resolve(ids, orderedTranslations);
    }

    /// <summary>
    /// Map an exception from the capture pipeline to a friendly UI message:
    /// shows a toast (with the mapping's action, e.g. opening Settings) and
    /// also writes the error inline into the Output window.
    /// </summary>
    private async Task ShowFriendlyErrorAsync(Exception ex)
    {
        var mapping = UserFacingError.Map(ex, onOpenSettings: () => Fenvoria.UI.Settings.SettingsWindow.ShowOrFocus());

        var shown = ToastService.ShowError(
            mapping.Message,
            mapping.Title,
            actionLabel: mapping.ActionLabel,
            onAction: mapping.OnAction);

        // Also drop an inline error in the Output window so the user always has
        // a trace even if the toast couldn't display.
        var inline = string.Format(
            LocalizationManager.Instance.LookupString("Error_BatchFailed_Inline_Format"),
            mapping.Title,
            mapping.Message);
        // Store updates go through the dispatcher, so this method may be called from any thread.
        var ids = await Application.Current.Dispatcher.InvokeAsync(
            () => OutputController.Store.AppendPlaceholders(new[] { inline }));
        await Application.Current.Dispatcher.InvokeAsync(() =>
            OutputController.Store.Resolve(ids, new[] { inline }));
        // A toast that can't be shown still leaves the inline entry, and the error is also logged.
        if (!shown)
        {
            Log.Info("User-facing error (toast unavailable): " + mapping.Title + " — " + mapping.Message);
        }
    }

    public void Stop()
    {
        ReturnToIdle();
    }

    private void ReturnToIdle()
    {
        StopBurst();
        // StopBurst runs before the Idle check, so a burst timer is stopped even when the state is
        // already Idle.
        if (Current == State.Idle) return;
        Log.Info("Pipeline: stop");
        // Pending cloud calls are cancelled before the overlay hides, so their results are not
        // applied after the window is gone.
        _worker.CancelAll();
        OutputController.Hide();
        Current = State.Idle;
    }

    // MARK: - Burst mode

    /// <summary>
    /// When true, the periodic capture timer is running.
    /// </summary>
    public bool IsBursting => _burstTimer != null;

    public void StartBurst()
    {
        if (Current != State.Ready) { Log.Info("Burst: ignored — pipeline not Ready"); return; }
        if (IsBursting) return;

        // Reset baseline so the first frame is always submitted.
        _lastSentFrameHash = 0;
        _consecutiveSkips = 0;
        _burstTickInFlight = false;
        _burstShotsThisSession = 0;

        // The poll interval is clamped to the floor. For example, a setting of 0.5 s runs at 1 s.
        var intervalSec = System.Math.Max(BurstIntervalFloorSeconds, AppSettings.Shared.PollIntervalSeconds);
        _burstTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(intervalSec),
        };
        _burstTimer.Tick += OnBurstTick;
        _burstTimer.Start();
        var loc = LocalizationManager.Instance;
        ToastService.ShowInfo(loc.LookupString("Burst_Started_Body"),
                               loc.LookupString("Burst_Started_Title"));
        Log.Info($"Burst: started, interval={intervalSec}s");
        // Push live status text to the Output window's inline strip.
        OutputController.SetBurstState(true, ComposeBurstStatus());
    }

    private string ComposeBurstStatus() =>
        string.Format(LocalizationManager.Instance.LookupString("Burst_Status_Format"),
            _burstShotsThisSession,
            AuthService.Shared.Balance?.ToString() ?? "—");

    /// <summary>
    /// This method is idempotent. It returns at once when no timer exists, so the error handler and
    /// tick paths can call it freely.
    /// </summary>
    public void StopBurst(string? reasonI18nKeyPrefix = null)
    {
        // reasonI18nKeyPrefix: when non-null, we also toast it (e.g. "Burst_StoppedIdle").
        // When null the stop is silent — explicit user clicks
        // shouldn't produce a gratuitous toast.
        if (_burstTimer is null) return;
        _burstTimer.Stop();
        _burstTimer.Tick -= OnBurstTick;
        _burstTimer = null;
        OutputController.SetBurstState(false, "");
        Log.Info("Burst: stopped (" + (reasonI18nKeyPrefix ?? "explicit/error") + ")");
        // The toast keys are the prefix plus "_Body" and "_Title".
        if (reasonI18nKeyPrefix != null)
        {
            var loc = LocalizationManager.Instance;
            ToastService.ShowInfo(loc.LookupString(reasonI18nKeyPrefix + "_Body"),
                                   loc.LookupString(reasonI18nKeyPrefix + "_Title"));
        }
    }

    private async void OnBurstTick(object? sender, EventArgs e)
    {
        // The timer can outlive the Ready state. A tick that finds any other state shuts the burst
        // down.
        if (Current != State.Ready) { StopBurst(); return; }
        // Ticks are async void on the dispatcher, so a new tick can fire while the previous one is
        // still awaiting the capture. That later tick is dropped instead of queued.
        if (_burstTickInFlight) return;       // previous tick still working — drop this one
        _burstTickInFlight = true;

        try
        {
            SKBitmap image;
            try
            {
                image = await _capture.CaptureAsync(_captureRectPx);
            }
            catch (Exception ex)
            {
                Log.Warn("Burst capture failed: " + ex.Message);
                await ShowFriendlyErrorAsync(ex);
                StopBurst();
                return;
            }

            // Frame-hash: skip the cloud call when frame looks identical to last sent frame.
            var hash = HashBitmap(image);
            // Zero means nothing has been sent yet. A frame whose hash happens to be zero
            // therefore never causes the next frame to be skipped.
            if (hash == _lastSentFrameHash && _lastSentFrameHash != 0)
            {
                // A skipped frame is never handed to the worker, so it is released here.
                image.Dispose();
                _consecutiveSkips++;
                // The timer interval is at least 1 s, so this auto-stop needs at least 20 s of
                // unchanged frames. Any changed frame resets the count.
                if (_consecutiveSkips >= BurstIdleAutoStopSkips)
                    StopBurst("Burst_StoppedIdle");
                return;
            }
            _lastSentFrameHash = hash;
            _consecutiveSkips = 0;

            // As on the manual path, the seq is assigned only once a frame is actually submitted.
            // Skipped and failed frames consume no seq.
            var seq = _imgSeqNext++;
            Log.Info($"Burst: submitting frame #{seq} {image.Width}×{image.Height}");
            _worker.SubmitImageTask(image, seq, fromBurst: true);

            // Status line in the Output window — shows burst is alive + remaining balance.
            _burstShotsThisSession++;
            OutputController.SetBurstState(true, ComposeBurstStatus());
        }
        finally
        {
            // The flag clears on every exit path, including the early returns for a failed capture
            // and a skipped frame.
            _burstTickInFlight = false;
        }
    }

    /// <summary>
    /// Cheap 64-bit FNV-style hash of a bitmap's raw pixel bytes, mixed with its
    /// dimensions. Large bitmaps are sampled at a stride so that at most about
    /// 64K bytes are hashed.
    /// </summary>
    private static ulong HashBitmap(SKBitmap bmp)
    {
        const ulong fnvBasis = 1469598103934665603UL;
        const ulong fnvPrime = 1099511628211UL;

        var hash = fnvBasis;
        // Mixing in the dimensions makes bitmaps of different sizes hash differently even when
        // their sampled bytes match.
        hash = (hash ^ (uint)bmp.Width) * fnvPrime;
        hash = (hash ^ (uint)bmp.Height) * fnvPrime;

        var data = bmp.GetPixelSpan();
        var total = data.Length;
        // An empty pixel span yields a hash of the dimensions only.
        if (total == 0) return hash;
        // Sampling example: a 1920×1080 BGRA frame is 8,294,400 bytes. The step is 8,294,400 /
        // 65,536 = 126, which gives about 65,829 sampled bytes. Bytes between samples do not
        // affect the hash, so a change confined to them goes undetected.
        var step = total > 64 * 1024 ? total / (64 * 1024) : 1;

        for (int i = 0; i < total; i += step)
        {
            hash = (hash ^ data[i]) * fnvPrime;
        }
        return hash;
    }

    private void CancelEverything()
    {
        Log.Info("Pipeline: cancel from selection state");
        _regionSelector.Cancel();
        Current = State.Idle;
    }
}
