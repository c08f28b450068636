using System;

namespace Ralrorex.Shared
{
    /// <summary>Modifier keys of the pause hotkey.</summary>
    [Flags]
    public enum KeyModifiers
    {
        /// <summary>
        /// Flag values combine, so Ctrl+Shift is stored as 5.
        /// </summary>
        None = 0,
        Ctrl = 1,
        Alt = 2,
        Shift = 4,
        Win = 8,
        // The names other modules use for the same keys.
        Control = Ctrl,
        Windows = Win
    }
}
