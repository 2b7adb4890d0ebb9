/*
 * Runs text and image translation requests against the server as background tasks, caps concurrent
 * calls with a semaphore, and reports outcomes through events raised on the WPF dispatcher thread.
 * SubmitTask and SubmitImageTask each raise a shared active-task counter, capture the current
 * cancellation token under a lock, wait on the gate and then call the server. The counter is
 * lowered in a finally block, so it returns to its earlier value however the task ends. CancelAll
 * swaps in a fresh token source, so work submitted after it runs normally. Server failures are
 * logged, shown as a toast and reported through ErrorOccurred or a failed image result, while
 * cancellation raises no result or error event.
 */
using System.Collections.Concurrent;
using System.Windows;
using Fenvoria.Auth;
using Fenvoria.Logging;
using Fenvoria.Settings;

namespace Fenvoria.Translation;

/// <summary>
/// Translation worker. Serves up to <see cref="MaxConcurrentGemini"/> simultaneous calls.
/// </summary>
public sealed class TranslationWorker : IDisposable
{
    // Each Item carries its record Id and source Line. Results are paired with records via Id.
    public sealed record Item(Guid Id, string Line);

    private readonly FenvoriaServerClient _server = new(
        new FirebaseAuthClient(),
        () => AuthService.Shared.GetSession(),
        AuthService.Shared.PersistSession,
        AuthService.Shared.HandleServerSignOut);

    private readonly object _lock = new();
    /// <summary>
    /// CancelAll replaces this source rather than resetting it, and each task keeps the token it
    /// captured when it was queued.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Changed only through Interlocked and read without the lock by ActiveTaskCount.
    /// </summary>
    private int _activeTaskCount;
    public int ActiveTaskCount => _activeTaskCount;

    public event Action<IReadOnlyList<Guid>, IReadOnlyList<string>>? Resolved;   // Ids of translated items and their translations, in order.
    public event Action<long, bool, bool, IReadOnlyList<(string Source, string Translation)>>? ImageResultArrived;
    // Image-translate result (SubmitImageTask): seq and fromBurst are the caller-supplied tags. ok=false = failure; pairs (Source, Translation) = the lines recognized in the image with their translations; for a failure it is a single (title, body) entry.
    public event Action<int>? ActiveTaskCountChanged;
    public event Action<IReadOnlyList<Guid>, string, string>? ErrorOccurred;   // Batch failure: original Ids + error title and body.

    // Only the server call happens here. The worker takes ownership of the SKBitmap and disposes it when the task ends. Multiple concurrent image tasks are allowed.
    public void SubmitImageTask(SkiaSharp.SKBitmap image, long seq = 0, bool fromBurst = false)
    {
        if (image is null) return;
        CancellationToken ct;
        // Read under the lock so the token always comes from whichever source CancelAll most
        // recently installed.
        lock (_lock) ct = _cts.Token;
        // Raised before Task.Run, so a queued task counts as active while it waits for the gate;
        // for example the count goes from 0 to 1 even when all four slots are busy.
        var count = Interlocked.Increment(ref _activeTaskCount);
        RaiseTaskCount(count);

        _ = Task.Run(async () =>
        {
            try
            {
                // If ct is cancelled while waiting, WaitAsync throws before a slot is taken, and
                // the inner finally, which releases the slot, is never entered.
                await _concurrencyGate.WaitAsync(ct).ConfigureAwait(false);
                try { await TranslateImageTaskAsync(image, ct, seq, fromBurst).ConfigureAwait(false); }
                finally { _concurrencyGate.Release(); }
            }
            catch (OperationCanceledException) { /* cancelled */ }
            catch (ObjectDisposedException) { /* the gate was disposed with the worker */ }
            finally
            {
                // The bitmap is disposed on every path, including cancellation before a gate slot
                // was acquired.
                image.Dispose();
                var after = Interlocked.Decrement(ref _activeTaskCount);
                RaiseTaskCount(after);
            }
        });
    }

    private async Task TranslateImageTaskAsync(SkiaSharp.SKBitmap image, CancellationToken ct, long seq, bool fromBurst)
    {
        var ok = true;
        List<(string Source, string Translation)> pairs;
        try
        {
            var result = await _server.TranslateImageAsync(
                image, AppSettings.Shared.TargetLanguage, AppSettings.Shared.GameName,
                FenvoriaServerClient.ServerModelEnum(AppSettings.Shared.ModelName),
                false, ct).ConfigureAwait(false);
            // The balance is updated as soon as the server replies, even if the result is dropped
            // later because of cancellation.
            AuthService.Shared.UpdateBalance(result.Balance);
            pairs = result.Pairs.ToList();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            ok = false;
            Log.Warn($"Online Gemini translate failed: {ex.Message}");
            // The action passed to Map opens or focuses the settings window, marshalled to the UI
            // thread with a blocking Dispatcher.Invoke.
            var mapped = UserFacingError.Map(ex, () => Application.Current.Dispatcher.Invoke(() => UI.Settings.SettingsWindow.ShowOrFocus(null)));
            UI.Toast.ToastService.ShowError(mapped.Message, mapped.Title, mapped.ActionLabel, mapped.OnAction);
            // A failure reaches ImageResultArrived with ok=false and a single (title, message)
            // pair in place of the recognized lines.
            pairs = new List<(string, string)> { (mapped.Title, mapped.Message) };
        }
        // A cancellation that arrives after the server call has returned drops the result
        // silently.
        if (ct.IsCancellationRequested) return;

        RaiseImageResult(seq, fromBurst, ok, pairs);
    }

    public void SubmitTask(IReadOnlyList<Item> items)
    {
        if (items is null || items.Count == 0) return;
        CancellationToken ct;
        lock (_lock) ct = _cts.Token;
        var count = Interlocked.Increment(ref _activeTaskCount);
        RaiseTaskCount(count);

        _ = Task.Run(async () =>
        {
            try
            {
                await _concurrencyGate.WaitAsync(ct).ConfigureAwait(false);
                try { await TranslateOneTaskAsync(items, ct).ConfigureAwait(false); }
                finally { _concurrencyGate.Release(); }
            }
            catch (OperationCanceledException) { /* cancelled */ }
            catch (ObjectDisposedException) { /* the gate was disposed with the worker */ }
            finally
            {
                var after = Interlocked.Decrement(ref _activeTaskCount);
                RaiseTaskCount(after);
            }
        });
    }

    private async Task TranslateOneTaskAsync(IReadOnlyList<Item> items, CancellationToken ct)
    {
        // Texts and ids are built in the same order, so Resolved handlers pair ids[i] with
        // translations[i] by index.
        var texts = items.Select(i => i.Line).ToList();
        var ids = items.Select(i => i.Id).ToList();

        IReadOnlyList<string> results;
        try
        {
            var response = await _server.TranslateAsync(
                texts, AppSettings.Shared.TargetLanguage, AppSettings.Shared.GameName,
                FenvoriaServerClient.ServerModelEnum(AppSettings.Shared.ModelName), ct).ConfigureAwait(false);
            AuthService.Shared.UpdateBalance(response.Balance);
            results = response.Translations;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Log.Warn($"Translate task failed ({items.Count} lines): {ex.Message}");
            var mapped = UserFacingError.Map(ex, () => Application.Current.Dispatcher.Invoke(() => UI.Settings.SettingsWindow.ShowOrFocus(null)));
            UI.Toast.ToastService.ShowError(mapped.Message, mapped.Title, mapped.ActionLabel, mapped.OnAction);
            // On failure the original Ids are reported, so callers can mark those records as
            // failed.
            RaiseErrorOccurred(ids, mapped.Title, mapped.Message);
            return;
        }

        if (ct.IsCancellationRequested) return;

        RaiseResolved(ids, results);
    }

    public void CancelAll()
    {
        CancellationTokenSource old;
        lock (_lock)
        {
            old = _cts;
            _cts = new CancellationTokenSource();
        }
        // Tasks already queued hold tokens from this old source and see the cancellation.
        // Exceptions thrown by Cancel are swallowed so the old source is still disposed.
        try { old.Cancel(); } catch { /* ignore */ }
        old.Dispose();
    }

    // A semaphore bounds the Gemini calls to at most MaxConcurrentGemini at a time.
    private const int MaxConcurrentGemini = 4;
    /// <summary>
    /// The initial and maximum counts are both MaxConcurrentGemini, so at most four server calls
    /// run at once.
    /// </summary>
    private readonly SemaphoreSlim _concurrencyGate = new(MaxConcurrentGemini, MaxConcurrentGemini);
    public void Dispose()
    {
        // Cancelling first wakes tasks that are waiting on the gate before it is disposed. A task
        // that touches the disposed gate afterwards gets ObjectDisposedException, which the submit
        // lambdas catch.
        try { CancelAll(); } catch { /* ignore */ }
        try { _concurrencyGate.Dispose(); } catch { /* ignore */ }
    }

    private void RaiseResolved(IReadOnlyList<Guid> ids, IReadOnlyList<string> translations)
    {
        // With no Application or dispatcher, for example during shutdown, the event is raised on
        // the calling thread; otherwise the background thread blocks until the handlers have run
        // on the UI thread.
        var d = Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) Resolved?.Invoke(ids, translations);
        else d.Invoke(() => Resolved?.Invoke(ids, translations));
    }

    private void RaiseErrorOccurred(IReadOnlyList<Guid> ids, string title, string body)
    {
        var d = Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) ErrorOccurred?.Invoke(ids, title, body);
        else d.Invoke(() => ErrorOccurred?.Invoke(ids, title, body));
    }

    private void RaiseImageResult(long seq, bool fromBurst, bool ok, IReadOnlyList<(string Source, string Translation)> pairs)
    {
        var d = Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) ImageResultArrived?.Invoke(seq, fromBurst, ok, pairs);
        else d.Invoke(() => ImageResultArrived?.Invoke(seq, fromBurst, ok, pairs));
    }

    private void RaiseTaskCount(int count)
    {
        var d = Application.Current?.Dispatcher;
        // Unlike the other raise helpers, this one uses BeginInvoke, so count updates are queued
        // without blocking the caller.
        if (d is null || d.CheckAccess()) ActiveTaskCountChanged?.Invoke(count);
        else d.BeginInvoke(() => ActiveTaskCountChanged?.Invoke(count));
    }

}
