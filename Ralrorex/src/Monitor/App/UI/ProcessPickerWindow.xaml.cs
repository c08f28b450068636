/*
 * Modal picker that lists running processes, and returns the chosen one as a target spec, or null
 * when the dialog is cancelled or closed.
 */
using System.Windows;
using System.Windows.Input;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Monitor.Collectors;

namespace Ralrorex.Monitor.App.UI;

// Modal: pick a running process to watch. Returns the declaration.
public partial class ProcessPickerWindow : Window
{
    private readonly ProcessPickerViewModel _vm = new();

    /// <summary>
    /// The constructor is private, so the window is only opened through Pick.
    /// </summary>
    private ProcessPickerWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        Loaded += async (_, _) =>
        {
            FilterBox.Focus();
            // Focus goes to the filter first, so the user can type while the process list loads.
            await _vm.RefreshAsync();
        };
    }

    public static TargetSpec? Pick(Window? owner)
    {
        var window = new ProcessPickerWindow();
        if (owner != null) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Result is read only when the dialog returned true, which the handlers below set only
        // when a process is selected.
        return window.ShowDialog() == true ? window._vm.Result() : null;
    }

    private void OnSelect(object sender, RoutedEventArgs e)
    {
        if (_vm.Selected == null) return;
        // Setting DialogResult closes the modal window and ends ShowDialog.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.Selected != null) DialogResult = true;
    }
}
