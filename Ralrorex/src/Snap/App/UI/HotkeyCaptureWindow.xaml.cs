using System.Windows;
using System.Windows.Input;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Snap.App.UI;

/// <summary>Lets the user press the combination they want as their <i>custom</i> screenshot hotkey.</summary>
public partial class HotkeyCaptureWindow : Window
{
    public HotkeyCaptureWindow() => InitializeComponent();

    /// <summary>
    /// Null until a valid combination is shown or Print Screen is chosen. It is set before OK is
    /// pressed, so read it only when the dialog returns true.
    /// </summary>
    public HotkeyBinding? Result { get; private set; }

    /// <summary>
    /// Whether to offer Print Screen as a one-click "use this" choice.
    /// </summary>
    public bool OfferPrintScreen
    {
        get => PrintScreenButton.Visibility == Visibility.Visible;
        set => PrintScreenButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Without this
        // swap, every Alt combination would be recorded as the System key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Enter) return; // Enter is left to the OK button, it isn't captured as a key

        // Marking the preview event handled keeps the pressed keys from reaching the focused
        // button or other controls while a combination is being captured.
        e.Handled = true;

        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return; // a modifier isn't the key; wait for the one that completes the combo
        }

        var modifiers = HotkeyModifiers.None;
        var current = Keyboard.Modifiers;
        if (current.HasFlag(ModifierKeys.Control)) modifiers |= HotkeyModifiers.Control;
        if (current.HasFlag(ModifierKeys.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (current.HasFlag(ModifierKeys.Shift)) modifiers |= HotkeyModifiers.Shift;
        // Win counts whether it's reported as a modifier or only seen held down.
        if (current.HasFlag(ModifierKeys.Windows) || Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
        {
            modifiers |= HotkeyModifiers.Win;
        }

        // Stored as the Win32 virtual-key code plus modifier flags, not as the WPF Key value.
        ShowBinding(new HotkeyBinding(KeyInterop.VirtualKeyFromKey(key), modifiers));
    }

    // Print Screen on its own usually arrives only as a key release, so it's picked up here.
    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only a bare Print Screen is taken here. With any modifier held, the release is ignored.
        if (key == Key.Snapshot && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            ShowBinding(HotkeyBinding.Default);
        }
    }

    private void OnUsePrintScreen(object sender, RoutedEventArgs e)
    {
        Result = HotkeyBinding.Default;
        DialogResult = true;
    }

    private void ShowBinding(HotkeyBinding binding)
    {
        Preview.Text = binding.ToString();
        OkButton.IsEnabled = binding.IsValid;
        Warning.Text = !binding.IsValid
            ? "Add at least one of Ctrl, Alt, Shift or Win (only Print Screen, Pause, Scroll Lock and F13–F24 work alone)."
            : (binding.KnownConflict() is { } conflict ? $"Already used by {conflict}." : string.Empty);
        // Cleared on an invalid combination so an earlier valid binding can't be returned after
        // the user presses something else.
        Result = binding.IsValid ? binding : null;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
