/*
 * Settings page for the overlay hotkey, follow-foreground and FPS. The checkboxes write straight
 * into the module's settings object and save them through the main view model.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Monitor.Collectors;
using Ralrorex.Monitor.Core.Settings;
using Ralrorex.Shell;

namespace Ralrorex.Monitor.App.UI.Pages;

// Monitor settings: the overlay hotkey, follow-the-foreground, and the
// FPS switch.
public partial class MonitorSettingsPage : UserControl, IRefreshable
{
    public MonitorSettingsPage()
    {
        InitializeComponent();
        DataContext = MonitorModule.SettingsVm;

        // The hotkey box is given the shared slot once; Refresh only redraws it.
        HotkeyBox.Slot = MonitorModule.OverlayHotkey;
    }

    public void Refresh()
    {
        HotkeyBox.Refresh();

        // Refresh reloads the checkboxes from the settings, so values changed elsewhere replace
        // stale ticks.
        GameModeBox.IsChecked = MonitorModule.Settings.Overlay.FollowForeground;
        FpsBox.IsChecked = MonitorModule.Settings.FpsEnabled;
    }

    private void OnGameMode(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) check state counts as off.
        MonitorModule.Settings.Overlay.FollowForeground = GameModeBox.IsChecked == true;
        MonitorModule.Main.SaveSettings();
    }

    private void OnFps(object sender, RoutedEventArgs e)
    {
        MonitorModule.Settings.FpsEnabled = FpsBox.IsChecked == true;
        MonitorModule.Main.SaveSettings();
    }
}
