using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace Fenvoria.Models;

/// <summary>
/// Serialisable record of a desktop hotkey (modifiers + virtual key code).
/// Used by the voice-input feature to make the shortcut user-tunable from
/// Settings → Voice.
///
/// Windows-specific: stores Win32 virtual-key codes (VK_*) and Win32 modifier
/// masks (MOD_ALT/CONTROL/SHIFT/WIN).
/// </summary>
public sealed class HotkeyCombo : IEquatable<HotkeyCombo>
{
    /// <summary>The Alt modifier flag for RegisterHotKey.</summary>
    public const uint MOD_ALT = 0x0001;
    /// <summary>The Control modifier flag for RegisterHotKey.</summary>
    public const uint MOD_CONTROL = 0x0002;
    /// <summary>The Shift modifier flag for RegisterHotKey.</summary>
    public const uint MOD_SHIFT = 0x0004;
    /// <summary>The Win modifier flag for RegisterHotKey.</summary>
    public const uint MOD_WIN = 0x0008;
    /// <summary>Suppresses hotkey auto-repeat while held, if this flag is passed.</summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>MapVirtualKey translation type (virtual key code → scan code).</summary>
    private const uint MAPVK_VK_TO_VSC = 0x00;

    /// <summary>Translates a VK into a hardware scan code, layout-aware.</summary>
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>Returns the localised / keyboard-layout-correct name of a key.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder lpString, int cchSize);

    /// <summary>Win32 virtual-key code.</summary>
    public uint VirtualKey { get; init; }

    /// <summary>Modifier flags (MOD_*).</summary>
    public uint Modifiers { get; init; }

    [JsonConstructor]
    public HotkeyCombo(uint virtualKey, uint modifiers)
    {
        VirtualKey = virtualKey;
        Modifiers = modifiers;
    }

    /// <summary>Default: Ctrl+Alt+A.</summary>
    public static readonly HotkeyCombo Default = new(
        virtualKey: 0x41 /* VK_A */,
        modifiers: MOD_CONTROL | MOD_ALT);

    /// <summary>
    /// Builds a combo from a captured WPF Input.Key + Input.ModifierKeys.
    /// Bare modifier presses and a null combo (no actual combo) return null
    /// so callers can keep their UI debounced.
    /// </summary>
    public static HotkeyCombo? FromWpf(Key key, ModifierKeys mods)
    {
        // A null return from any branch means no valid combo, and callers keep their previous one.
        if (key == Key.None) return null;

        // Disallow bare modifier presses — they can't form a hotkey by themselves.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
            return null;

        uint fwMod = 0;
        if (mods.HasFlag(ModifierKeys.Control)) fwMod |= MOD_CONTROL;
        if (mods.HasFlag(ModifierKeys.Alt))     fwMod |= MOD_ALT;
        if (mods.HasFlag(ModifierKeys.Shift))   fwMod |= MOD_SHIFT;
        if (mods.HasFlag(ModifierKeys.Windows)) fwMod |= MOD_WIN;

        // Let the combo refuse zero modifiers — a bare letter shouldn't register a
        // system-wide hotkey (it'd conflict with every app's text input).
        if (fwMod == 0) return null;

        // VirtualKeyFromKey returns 0 for keys that have no Win32 virtual-key code.
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0) return null;
        return new HotkeyCombo(vk, fwMod);
    }

    /// <summary>"Ctrl+Alt+A" style display string.</summary>
    [JsonIgnore]
    public string DisplayString
    {
        get
        {
            var sb = new StringBuilder();
            if ((Modifiers & MOD_CONTROL) != 0) sb.Append("Ctrl+");
            if ((Modifiers & MOD_ALT)     != 0) sb.Append("Alt+");
            if ((Modifiers & MOD_SHIFT)   != 0) sb.Append("Shift+");
            if ((Modifiers & MOD_WIN)     != 0) sb.Append("Win+");
            sb.Append(VirtualKeyToString(VirtualKey));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Human-readable label for a virtual-key code. Resolution order:
    /// <list type="number">
    ///   <item>A small hand-picked list of navigation / editing keys that
    ///   softwares conventionally spell out;</item>
    ///   <item><c>F1</c>–<c>F24</c> for the function key range;</item>
    ///   <item>Everything else (letters, digits, punctuation, <c>OEM_*</c>
    ///   layout-shifted chars, keypad, media/browser/app-launch keys) →
    ///   <see cref="MapVirtualKey"/> + <see cref="GetKeyNameText"/>
    ///   so the on-screen spelling matches the user's current keyboard layout.</item>
    /// </list>
    /// </summary>
    public static string VirtualKeyToString(uint vk)
    {
        switch (vk)
        {
            case 0x20: return "Space";
            case 0x0D: return "Enter";
            case 0x1B: return "Esc";
            case 0x09: return "Tab";
            case 0x08: return "Backspace";
            case 0x25: return "←";
            case 0x27: return "→";
            case 0x26: return "↑";
            case 0x28: return "↓";
            default:
                // VK_F1..VK_F24.
                if (vk >= 0x70 && vk <= 0x87)
                    return $"F{vk - 0x6FU}";

                // Layout-aware lookup: translates the VK into a hardware scan code at
                // runtime (respects the user's current keyboard layout, so we show the
                // key's *current* printed face). If the OS can't name the code, fall
                // back to the raw hex form.
                uint scanCode = MapVirtualKey(vk, MAPVK_VK_TO_VSC) << 16;
                // PageUp, PageDown, End, Home, Insert and Delete share scan codes with the numpad
                // keys; the extended-key bit (24) names the real key.
                if (vk is >= 0x21 and <= 0x24 or 0x2D or 0x2E) scanCode |= 1u << 24;
                var buf = new StringBuilder(64);
                int n = GetKeyNameText((int)scanCode, buf, buf.Capacity);
                // A result of 0 means the key has no name, and then the hex form is used, for
                // example VK_FF.
                return n > 0 ? buf.ToString() : $"VK_{vk:X2}";
        }
    }

    public bool Equals(HotkeyCombo? other) =>
        other is not null && other.VirtualKey == VirtualKey && other.Modifiers == Modifiers;

    public override bool Equals(object? obj) => obj is HotkeyCombo other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(VirtualKey, Modifiers);
}
