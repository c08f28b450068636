namespace Ralrorex.Shots.Core.Settings;

/// <summary>
/// The modifier keys of a hotkey, as bit flags.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// Values are single bits so several modifiers combine with bitwise OR.
    /// </summary>
    None = 0,
    Alt = 0x1,
    Ctrl = 0x2,
    Control = Ctrl,
    Shift = 0x4,
    Win = 0x8,
}
