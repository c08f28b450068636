using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ralrorex.Shots.Core.Settings;

/// <summary>A keyboard chord as modifier flags over a Windows virtual-key code: the
/// stored form. VK codes are stable across keyboard layouts (VK_A is A
/// everywhere), which is why the binding is stored as a code, not a character.</summary>
public readonly record struct HotkeyBinding(HotkeyModifiers Modifiers, int Key)
{
    /// <summary>The shipped defaults, expressed as bindings: Ctrl+Alt+S
    /// captures, Ctrl+Alt+Shift+S is the quick shot.</summary>
    public static readonly HotkeyBinding DefaultCapture =
        new(HotkeyModifiers.Ctrl | HotkeyModifiers.Alt, 'S');
    public static readonly HotkeyBinding DefaultQuick =
        new(HotkeyModifiers.Ctrl | HotkeyModifiers.Alt | HotkeyModifiers.Shift, 'S');

    /// <summary>VK_PRINT — bindable on purpose: capture is where PrintScreen
    /// belongs (the Snagit convention), not on the viewer's intent keys.</summary>
    public const int VkPrintScreen = 0x2C;

    /// <summary>
    /// Built once per process; the display names double as the parse vocabulary, so renaming one
    /// breaks settings saved with the old name.
    /// </summary>
    private static readonly Dictionary<int, string> Names = BuildNames();

    /// <summary>Valid as a global hotkey: a key at all, and a modifier unless it
    /// is a function/special key that stands alone.</summary>
    public bool IsValid => Key != 0
        && (Modifiers != HotkeyModifiers.None
            // Pause, PrintScreen, ScrollLock, F1..F24
            || Key is 0x13 or VkPrintScreen or 0x91 or (>= 0x70 and <= 0x87));

    public override string ToString()
    {
        // An unset binding prints as the empty string, and TryParse rejects that.
        if (Key == 0) return "";
        var parts = new List<string>();
        // Modifiers are written in a fixed order, Ctrl, Alt, Shift, Win, so equal bindings always
        // produce the same string.
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join("+", parts);
    }

    /// <summary>The display name of a virtual key; unnamed keys read as "VKxx" (hex).</summary>
    public static string KeyName(int vk) =>
        Names.TryGetValue(vk, out var name) ? name : $"VK{vk:X2}";

    /// <summary>Parses the accelerator form written by <see cref="ToString"/>; succeeds
    /// only for a binding that <see cref="IsValid"/>.</summary>
    public static bool TryParse(string text, out HotkeyBinding binding)
    {
        binding = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var modifiers = HotkeyModifiers.None;
        var key = 0;
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= HotkeyModifiers.Ctrl;
                    continue;
                case "alt":
                    modifiers |= HotkeyModifiers.Alt;
                    continue;
                case "shift":
                    modifiers |= HotkeyModifiers.Shift;
                    continue;
                case "win":
                case "super":
                    modifiers |= HotkeyModifiers.Win;
                    continue;
            }

            // Linear scan of about 70 entries, case-insensitive; digits "0".."9" match here before
            // the VK fallback.
            var named = Names.FirstOrDefault(p => string.Equals(p.Value, raw, StringComparison.OrdinalIgnoreCase));
            if (named.Value != null)
            {
                // A later key token replaces an earlier one, so "A+B" parses as B.
                key = named.Key;
                continue;
            }

            // Reads back the hex "VKxx" form that KeyName writes for unnamed keys, e.g. "VK7B"
            // gives 0x7B.
            if (raw.StartsWith("VK", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(raw.Substring(2), NumberStyles.HexNumber, null, out var vk))
            {
                key = vk;
            }
            else
            {
                return false;
            }
        }

        // A string of modifiers only leaves key at 0, so IsValid turns it into a failed parse.
        binding = new HotkeyBinding(modifiers, key);
        return binding.IsValid;
    }

    private static Dictionary<int, string> BuildNames()
    {
        var names = new Dictionary<int, string>();
        for (var c = 'A'; c <= 'Z'; c++) names[c] = c.ToString();
        for (var c = '0'; c <= '9'; c++) names[c] = c.ToString();
        // F1 is 0x70, so F24 lands on 0x87, the top of the range IsValid allows alone.
        for (var f = 1; f <= 24; f++) names[0x6F + f] = "F" + f;
        names[VkPrintScreen] = "PrintScreen";
        names[0x13] = "Pause";
        names[0x91] = "ScrollLock";
        names[0x20] = "Space";
        names[0x2D] = "Insert";
        names[0x2E] = "Delete";
        names[0x24] = "Home";
        names[0x23] = "End";
        names[0x21] = "PageUp";
        names[0x22] = "PageDown";
        names[0x25] = "Left";
        names[0x26] = "Up";
        names[0x27] = "Right";
        names[0x28] = "Down";
        // OEM punctuation codes assume the US layout; on other layouts the label can differ from
        // the printed key.
        names[0xC0] = "`";
        names[0xBD] = "-";
        names[0xBB] = "=";
        names[0xDB] = "[";
        names[0xDD] = "]";
        names[0xBA] = ";";
        names[0xDE] = "'";
        names[0xBC] = ",";
        names[0xBE] = ".";
        names[0xBF] = "/";
        names[0xDC] = "\\";
        // Numpad digits 0x60..0x69 are named Num0..Num9 so they stay apart from the top-row digits
        // 0x30..0x39.
        for (var n = 0; n <= 9; n++) names[0x60 + n] = "Num" + n;
        return names;
    }
}
