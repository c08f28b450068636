namespace Ralrorex.Shared;

/// <summary>
/// A keyboard shortcut as a module declares it, in a form that can be compared
/// without knowing which module owns which key.
/// </summary>
public sealed record ShortcutInfo(string Module, string Action, int VirtualKey,
    KeyModifiers Modifiers, string Display, string PageKey);

/// <summary>
/// Detects two shortcuts claiming the same key combination.
/// </summary>
/// <remarks>
/// Conflicts are reported, never resolved. Left and right Shift, Ctrl and Alt
/// are paired: a shortcut on either physical key counts as the generic key,
/// so shortcuts on the left and the right variant collide.
/// </remarks>
public static class ShortcutConflicts
{
    /// <summary>Every pair of shortcuts that resolve to the same combination.</summary>
    public static IReadOnlyList<(ShortcutInfo A, ShortcutInfo B)> Find(
        IEnumerable<ShortcutInfo> shortcuts)
    {
        // Entries with a VirtualKey of zero or below are unbound and dropped, so two unbound
        // actions never count as a conflict.
        var all = shortcuts.Where(s => s.VirtualKey > 0).ToList();
        var result = new List<(ShortcutInfo, ShortcutInfo)>();
        // Each pair is compared once, earlier entry first. Three shortcuts on one combination
        // yield three pairs: (0,1), (0,2) and (1,2).
        for (var i = 0; i < all.Count; i++)
            for (var j = i + 1; j < all.Count; j++)
                if (Same(all[i], all[j]))
                    result.Add((all[i], all[j]));
        return result;
    }

    /// <summary>
    /// Modifiers must match exactly. Module, Action, Display and PageKey play no part, so the same
    /// action declared twice still conflicts with itself.
    /// </summary>
    static bool Same(ShortcutInfo a, ShortcutInfo b) =>
        a.Modifiers == b.Modifiers && Normalize(a.VirtualKey) == Normalize(b.VirtualKey);

    static int Normalize(int vk) => vk switch
    {
        0xA0 or 0xA1 => 0x10,   // left or right Shift
        0xA2 or 0xA3 => 0x11,   // left or right Ctrl
        0xA4 or 0xA5 => 0x12,   // left or right Alt
        _ => vk,
    };
}

/// <summary>
/// A system wide hotkey that fires while another application has focus,
/// independently of any shortcut chord.
/// </summary>
public sealed record GlobalHotkey(int Key, KeyModifiers Modifiers)
{
    public override string ToString()
    {
        var parts = new List<string>();
        // The order is always Ctrl, Alt, Shift, Win, whatever order the flags were set in. Ctrl
        // and Shift on 0x41 reads "Ctrl + Shift + A".
        if (Modifiers.HasFlag(KeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(KeyModifiers.Win)) parts.Add("Win");
        // A letter or digit is shown as the character of its own code. 0x70 to 0x87 become F1 to
        // F24, since 0x70 - 0x6F is 1.
        parts.Add(Key is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 ? ((char)Key).ToString()
                  : Key is >= 0x70 and <= 0x87 ? "F" + (Key - 0x6F)
                  : Key == 0x20 ? "Space"
                  : Key == 0x13 ? "Pause"
                  : Key == 0x2C ? "Print Screen"
                  : $"Key {Key}");
        return string.Join(" + ", parts);
    }
}
