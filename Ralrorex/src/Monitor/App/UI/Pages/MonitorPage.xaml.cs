/*
 * Monitor page bound to the main view model. While loaded, it marks the main window as visible and
 * keeps the overlay button's caption in step with the overlay's visibility and its hotkey.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Monitor.Collectors;
using Ralrorex.Shell;

namespace Ralrorex.Monitor.App.UI.Pages;

public partial class MonitorPage : UserControl, IRefreshable
{
    public MonitorPage()
    {
        InitializeComponent();
        DataContext = MonitorModule.Main;

        Loaded += (_, _) =>
        {
            MonitorModule.Main.IsMainWindowVisible = true;

            // The subscription is paired with the removal in Unloaded, so a page that is unloaded
            // and loaded again never holds two handlers.
            MonitorModule.OverlayChanged += ShowOverlayState;
        };

        Unloaded += (_, _) =>
        {
            MonitorModule.Main.IsMainWindowVisible = false;

            MonitorModule.OverlayChanged -= ShowOverlayState;
        };
    }

    public void Refresh() => ShowOverlayState();

    private void ShowOverlayState()
    {
        HotkeySlot? slot = MonitorModule.OverlayHotkey;
        // An enabled hotkey adds its text in parentheses, for example "Hide the overlay
        // (Ctrl+O)"; a null or disabled slot adds nothing.
        string shortcut = slot is { Enabled: true } ? "  (" + slot.Text + ")" : string.Empty;

        OverlayButton.Content = (MonitorModule.IsOverlayVisible ? "Hide the overlay" : "Show the overlay") + shortcut;
    }

    private void OnOverlay(object sender, RoutedEventArgs e) => MonitorModule.ToggleOverlay();

    /// <summary>
    /// Game mode makes the foreground window the target.
    /// </summary>
    private void OnGameMode(object sender, RoutedEventArgs e)
        => MonitorModule.Main.SetTarget(TargetSpec.Foreground);
}
