using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Fenvoria.Logging;
using Fenvoria.Models;

namespace Fenvoria.Hotkey;

/// <summary>
/// Wraps user32 RegisterHotKey + WindowsBase HwndSource for a global hotkey.
/// No third-party dependency — single API surface, well-known pattern.
///
/// The combo is configurable. RegisterHotKey fails if another app owns
/// the combo — we surface the failure via the warning log line.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Application hotkey ids must lie in 0x0000–0xBFFF; WndProc matches WM_HOTKEY's wParam against
    /// this id.
    /// </summary>
    private const int HotkeyId = 0xB00B;

    private HwndSource? _source;
    private bool _registered;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event Action? Pressed;

    public bool Install(HotkeyCombo combo)
    {
        // Releases any previous registration first, so calling Install again swaps the combo while
        // reusing the same message window.
        Uninstall();
        EnsureMessageWindow();

        // MOD_NOREPEAT keeps a held chord from firing repeatedly while the
        // modifier stays down — without it, holding the combo would
        // re-capture every auto-repeat tick.
        uint fsModifiers = combo.Modifiers | HotkeyCombo.MOD_NOREPEAT;
        if (!RegisterHotKey(_source!.Handle, HotkeyId, fsModifiers, combo.VirtualKey))
        {
            int err = Marshal.GetLastWin32Error();
            Log.Warn($"RegisterHotKey({combo.DisplayString}) failed, error {err} (combo may already be taken).");
            return false;
        }
        _registered = true;
        return true;
    }

    public void Uninstall()
    {
        if (_source == null) return;
        // Only unregisters; the message window and its hook live on until Dispose.
        if (_registered) { UnregisterHotKey(_source.Handle, HotkeyId); _registered = false; }
    }

    public void Dispose()
    {
        Uninstall();
        if (_source != null) { _source.RemoveHook(WndProc); _source.Dispose(); _source = null; }
    }

    private void EnsureMessageWindow()
    {
        if (_source != null) return;
        // A message-only window (parent HWND_MESSAGE) is never shown but still receives the
        // WM_HOTKEY posted to it, on the thread that created it.
        var p = new HwndSourceParameters("FenvoriaHotkeyWindow")
        {
            ParentWindow = new IntPtr(-3),  // HWND_MESSAGE
            WindowStyle = 0,
            Width = 0, Height = 0,
        };
        _source = new HwndSource(p);
        _source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            // Subscriber exceptions are logged instead of escaping the window procedure.
            try { Pressed?.Invoke(); }
            catch (Exception ex) { Log.Warn($"Hotkey handler threw: {ex}"); }
            handled = true;
        }
        return IntPtr.Zero;
    }
}
