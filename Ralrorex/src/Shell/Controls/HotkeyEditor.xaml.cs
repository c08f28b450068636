using Ralrorex.Snap.App.UI;
using Ralrorex.Snap.Core.Settings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ralrorex.Shell.Controls;

/// <summary>
/// One keyboard shortcut with the same controls the modules use: enabled box, show
/// pressed shortcut, capture, default and the reason a shortcut can't be used.
/// Changes apply immediately.
///
/// Checking a shortcut uses the hotkeys' own validation and registration
/// (<see cref="HotkeySlot"/>), the same for every hotkey in Ralrorex.
/// </summary>
public partial class HotkeyEditor : UserControl
{
    public HotkeyEditor() => InitializeComponent();

    public string Label
    {
        get => (string)EnabledBox.Content;
        set => EnabledBox.Content = value;
    }

    /// <summary>The shortcut to edit, shown with its enabled box, capture button, default and problem note.</summary>
    internal HotkeySlot? Slot
    {
        get => _slot;
        set { _slot = value; Refresh(); }
    }

    private HotkeySlot? _slot;

    /// <summary>Shows the slot's current shortcut, state and problem.</summary>
    public void Refresh()
    {
        IsEnabled = _slot is not null;
        if (_slot is null) return;
        EnabledBox.IsChecked = _slot.Enabled;
        KeyText.Text = _slot.Text;
        DefaultButton.Content = "Use " + _slot.Default;
        // The default button hides when the shortcut already is the default.
        DefaultButton.Visibility = _slot.Current == _slot.Default
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnEnabled(object sender, RoutedEventArgs e)
    {
        // The slot returns a problem text or null; null clears the note.
        ErrorText.Text = _slot?.SetEnabled(EnabledBox.IsChecked == true) ?? string.Empty;
        Refresh();
    }

    private void OnChange(object sender, RoutedEventArgs e)
    {
        if (_slot is null) return;
        // The shortcut is paused while capturing so pressing it doesn't trigger its action.
        _slot.Suspend();
        var dialog = new HotkeyCaptureWindow
        {
            Owner = Window.GetWindow(this),
            OfferPrintScreen = false,
            Title = _slot.Action + " shortcut",
        };
        var chosen = dialog.ShowDialog() == true ? dialog.Result as HotkeyBinding : null;
        if (chosen is null)
        {
            // Cancelled: the old shortcut comes back as it was. Otherwise Change is expected to
            // take over the slot's registration.
            _slot.Resume();
            return;
        }
        ErrorText.Text = _slot.Change(HotkeySlot.FromSnap(chosen)) ?? string.Empty;
        Refresh();
    }

    private void OnDefault(object sender, RoutedEventArgs e)
    {
        if (_slot is null) return;
        ErrorText.Text = _slot.Change(_slot.Default) ?? string.Empty;
        Refresh();
    }
}
