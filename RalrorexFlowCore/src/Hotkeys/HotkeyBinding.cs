namespace Ralrorex.Flow.Core.Hotkeys;

/// <summary>
/// A push-to-talk shortcut: the key that is held, plus the modifiers held with it. The trigger may
/// itself be a modifier (Right Ctrl alone), which is what makes a modifier-only hotkey possible.
/// Key codes are Windows virtual-key codes, left and right told apart.
/// </summary>
public sealed record HotkeyBinding(int TriggerKey, ModifierSet Modifiers)
{
    public const int VkRightCtrl = 0xA3;

    public static HotkeyBinding RightCtrl { get; } = new(VkRightCtrl, ModifierSet.None);
    public static HotkeyBinding RightCtrlShift { get; } = new(VkRightCtrl, ModifierSet.Shift);

    public bool IsValid => TriggerKey is > 0 and < 256;

    /// <summary>The modifier a key is, or None for any other key.</summary>
    public static ModifierSet ModifierOf(int vk) => vk switch
    {
        0x11 or 0xA2 or 0xA3 => ModifierSet.Ctrl,
        0x10 or 0xA0 or 0xA1 => ModifierSet.Shift,
        0x12 or 0xA4 or 0xA5 => ModifierSet.Alt,
        0x5B or 0x5C => ModifierSet.Win,
        _ => ModifierSet.None,
    };

    public static string KeyName(int vk) => vk switch
    {
        0xA0 => "Left Shift", 0xA1 => "Right Shift", 0x10 => "Shift",
        0xA2 => "Left Ctrl", 0xA3 => "Right Ctrl", 0x11 => "Ctrl",
        0xA4 => "Left Alt", 0xA5 => "Right Alt", 0x12 => "Alt",
        0x5B => "Left Win", 0x5C => "Right Win",
        0x14 => "Caps Lock", 0x20 => "Space", 0x09 => "Tab", 0x1B => "Esc", 0x5D => "Menu",
        0x13 => "Pause", 0x91 => "Scroll Lock", 0x2D => "Insert",
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        _ => $"Key {vk:X2}",
    };

    /// <summary>"Ctrl + Shift + Right Ctrl" style text, or "Not set".</summary>
    public override string ToString()
    {
        if (!IsValid) return "Not set";
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierSet.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierSet.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierSet.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierSet.Win)) parts.Add("Win");
        parts.Add(KeyName(TriggerKey));
        return string.Join(" + ", parts);
    }
}
