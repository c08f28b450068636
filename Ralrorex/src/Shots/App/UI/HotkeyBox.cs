using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.UI;

/// <summary>A read-only box that takes a key combination.
/// <para/>
/// A key pressed with its modifiers becomes the text when <see cref="HotkeyBinding"/> finds the
/// combination valid, and focus moves on. A lone modifier is ignored; Esc and Tab move on without
/// changing the text. The hotkeys are suspended while the box has focus, and losing focus
/// raises <see cref="Committed"/>.
/// </summary>
internal sealed class HotkeyBox : TextBox
{
    public HotkeyBox()
    {
        IsReadOnly = true;                       // no caret of its own — the whole point
        IsReadOnlyCaretVisible = false;
        FontWeight = FontWeights.SemiBold;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        FlowDirection = FlowDirection.LeftToRight;   // a key does not become RTL in Arabic or Hebrew
        Cursor = Cursors.Hand;
        MinWidth = 220;

        // While the box has focus the hotkeys are suspended, so the current combination can be
        // typed here without triggering a capture.
        GotKeyboardFocus += (_, _) => HotkeyService.Current.Suspend();
        // The box does not resume the hotkeys itself; the Committed handler is expected to take
        // the setting and register them again.
        LostKeyboardFocus += (_, _) => Committed?.Invoke();
    }

    /// <summary>Fires when the box loses keyboard focus — the owning field then takes the
    /// combination into its setting.</summary>
    public event Action? Committed;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Every key is swallowed, including Enter and Backspace, so none reaches the text or the
        // window.
        e.Handled = true;

        // Alt arrives as SystemKey; everything else as Key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;        // a lone modifier is not a hotkey

        // Esc and Tab are never saved as hotkeys; pressing them leaves the box with the old text.
        if (key is Key.Escape or Key.Tab) { MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); return; }

        var modifiers = HotkeyModifiers.None;
        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) modifiers |= HotkeyModifiers.Control;
        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) modifiers |= HotkeyModifiers.Win;
        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) modifiers |= HotkeyModifiers.Shift;

        var binding = new HotkeyBinding(modifiers, KeyInterop.VirtualKeyFromKey(key));
        // An invalid combination keeps focus here so another can be tried.
        if (!binding.IsValid) return;

        Text = binding.ToString();
        // Moving focus raises Committed through LostKeyboardFocus.
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
}
