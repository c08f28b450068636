using Ralrorex.Shared;

namespace Ralrorex.Snap.Core.Settings;

/// <summary>Modifier keys of a global shortcut. The values are those of <see cref="KeyModifiers"/>.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
    // The name Write uses for the same key.
    Windows = Win,
}

/// <summary>
/// A global shortcut: a Windows virtual-key code plus the modifiers held with it.
/// </summary>
public sealed record HotkeyBinding(int Key, HotkeyModifiers Modifiers)
{
    /// <summary>Print Screen on its own.</summary>
    public static HotkeyBinding Default { get; } = new(0x2C, HotkeyModifiers.None);

    /// <summary>
    /// A key at all, and a modifier unless it is one of the keys that work alone: Print Screen,
    /// Pause, Scroll Lock and F13-F24.
    /// </summary>
    public bool IsValid => Key is > 0 and < 256
        && (Modifiers != HotkeyModifiers.None || Key is 0x2C or 0x13 or 0x91 or (>= 0x7C and <= 0x87));

    /// <summary>Combinations Windows or well-known apps already own, and who owns them.</summary>
    private static readonly Dictionary<HotkeyBinding, string> Known = new()
    {
        [new(0x53, HotkeyModifiers.Win | HotkeyModifiers.Shift)] = "Windows Snipping Tool",
        [new(0x2C, HotkeyModifiers.Win)] = "Windows (saves a screenshot)",
        [new(0x2C, HotkeyModifiers.Alt)] = "Windows (copies the active window)",
        [new(0x47, HotkeyModifiers.Win)] = "Xbox Game Bar",
        [new(0x52, HotkeyModifiers.Win | HotkeyModifiers.Alt)] = "Xbox Game Bar (recording)",
        [new(0x56, HotkeyModifiers.Win)] = "Windows clipboard history",
        [new(0x1B, HotkeyModifiers.Control | HotkeyModifiers.Shift)] = "Task Manager",
    };

    /// <summary>Who already uses this combination, or null when none of the well-known owners does.</summary>
    public string? KnownConflict() => Known.GetValueOrDefault(this);

    /// <summary>"Ctrl + Shift + A" style text, the same as the shared hotkey's.</summary>
    public override string ToString() => new GlobalHotkey(Key, (KeyModifiers)(int)Modifiers).ToString();
}
