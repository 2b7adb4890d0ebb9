using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace Fenvoria.UI.Toast;

public enum ToastKind { Info, Success, Warn, Error }

public sealed class ToastItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public ToastKind Kind { get; init; }
    public string? Title { get; init; }
    public required string Message { get; init; }
    public string? ActionLabel { get; init; }
    public Action? OnAction { get; init; }
    public int AutoDismissMs { get; init; } = 3000;

    public bool IsDismissing { get; set; }
}

/// <summary>
/// Process-wide bridge that lets background code (settings handlers, error paths) request
/// a toast without holding a reference to the window. Bound to the most recent <see cref="ToastHost"/>
/// instance registered via <see cref="RegisterHost"/>, falling back to log-only if none exists.
/// </summary>
public static class ToastService
{
    private static readonly object _lock = new();
    /// <summary>
    /// Weak references keep a closed window from being held alive by this static. The top of the
    /// stack is the host that registered most recently.
    /// </summary>
    private static readonly Stack<WeakReference<ToastHost>> _hostStack = new();
    private static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(10);
    private static readonly Dictionary<string, DateTime> _recentByKey = new();

    public static void RegisterHost(ToastHost host)
    {
        lock (_lock)
            _hostStack.Push(new WeakReference<ToastHost>(host));
    }

    public static void UnregisterHost(ToastHost host)
    {
        lock (_lock)
        {
            // Pop dead weak references and any matching host. Simpler than scanning a stack.
            var keep = new Stack<WeakReference<ToastHost>>();
            // A Stack enumerates from top to bottom, and pushing the entries back reverses them
            // again. After the two passes the surviving hosts keep their original order.
            foreach (var wr in _hostStack)
            {
                if (wr.TryGetTarget(out var h) && !ReferenceEquals(h, host))
                    keep.Push(wr);
            }
            _hostStack.Clear();
            foreach (var wr in keep) _hostStack.Push(wr);
        }
    }

    /// <summary>
    /// Show a toast on the most recently registered host. Identical
    /// (Kind, Title, Message) toasts within <see cref="DedupWindow"/> are coalesced
    /// so hotkey auto-repeat doesn't flood the UI. Safe from any thread.
    /// </summary>
    public static bool Show(ToastItem item)
    {
        if (item is null) return false;

        // The dedup key joins the fields with '|'. A null Title becomes an empty segment, so a
        // toast with no title and one with an empty title share the same key.
        var key = $"{item.Kind}|{item.Title}|{item.Message}";
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // A suppressed duplicate still returns true. Callers cannot tell it apart from a toast
            // that was actually shown.
            if (_recentByKey.TryGetValue(key, out var last) && now - last < DedupWindow)
                return true; // suppressed as duplicate

            // The timestamp is recorded even when no host exists, so a repeat within 10 s is
            // suppressed even though the first one was only logged.
            _recentByKey[key] = now;
            // Lazy garbage-collect old entries when the map gets big
            if (_recentByKey.Count > 32)
            {
                var stale = new List<string>();
                foreach (var kv in _recentByKey)
                    if (now - kv.Value > DedupWindow * 4) stale.Add(kv.Key);
                foreach (var k in stale) _recentByKey.Remove(k);
            }
        }

        // The host is resolved outside the dedup lock. ResolveHost takes the same lock itself.
        var host = ResolveHost();
        if (host is null)
        {
            Logging.Log.Info($"Toast (no host): {item.Kind} · {item.Title} · {item.Message}");
            return false;
        }

        var d = host.Dispatcher;
        if (d.CheckAccess())
            host.Push(item);
        else
            d.BeginInvoke(new Action(() => host.Push(item)));
        return true;
    }

    public static bool ShowInfo(string message, string? title = null) =>
        Show(new ToastItem { Kind = ToastKind.Info, Title = title, Message = message });

    public static bool ShowSuccess(string message, string? title = null) =>
        Show(new ToastItem { Kind = ToastKind.Success, Title = title, Message = message });

    public static bool ShowWarn(string message, string? title = null) =>
        Show(new ToastItem { Kind = ToastKind.Warn, Title = title, Message = message });

    public static bool ShowError(string message, string? title = null, string? actionLabel = null, Action? onAction = null) =>
        Show(new ToastItem { Kind = ToastKind.Error, Title = title, Message = message, ActionLabel = actionLabel, OnAction = onAction, AutoDismissMs = 5000 });

    private static ToastHost? ResolveHost()
    {
        lock (_lock)
        {
            // Dead references are popped only while they are on top. Dead entries further down are
            // cleared later by UnregisterHost.
            while (_hostStack.Count > 0)
            {
                if (_hostStack.Peek().TryGetTarget(out var h))
                    return h;
                _hostStack.Pop(); // dead reference
            }
            return null;
        }
    }
}
