namespace Ralrorex.Flow.Core.Hotkeys;

using System;

/// <summary>
/// Which modifier keys a push-to-talk hotkey is built from.
/// </summary>
/// <remarks>
/// Held as a flag set because configuration works on whole combinations ("ctrl+shift",
/// "ctrl+alt+win") and subsets of them have to be tested.
/// </remarks>
[Flags]
public enum ModifierSet
{
    /// <summary>
    /// Each key takes its own bit, so a combination such as Ctrl|Shift is 3 and subsets can be
    /// tested with bitwise and.
    /// </summary>
    None = 0,
    Ctrl = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2,
    Win = 1 << 3,

    /// <summary>Another name for <see cref="Ctrl"/>.</summary>
    Control = Ctrl
}
