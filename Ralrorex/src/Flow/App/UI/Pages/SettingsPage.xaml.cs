using System.Windows.Controls;
using Ralrorex.Flow.App.Services;
using Ralrorex.Shell;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>General settings: microphone and updates.</summary>
public partial class SettingsPage : UserControl, IRefreshable
{
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
        Root.DataContext = AppHost.Current.Settings;
        // The update check is the hub's setting, which the shell reads at start-up.
        UpdatesBox.DataContext = RalrorexApp.Settings;
    }

    public void Refresh()
    {
        // The flag stops the selection change caused by refilling the list from writing back to
        // the settings.
        _loading = true;
        var devices = new List<string> { "Windows default microphone" };
        devices.AddRange(MicrophoneRecorder.ListDevices());
        MicBox.ItemsSource = devices;
        // Stored -1 maps to row 0; the clamp keeps a stale device index inside the list, for
        // example 5 with two devices selects the last row.
        MicBox.SelectedIndex = Math.Clamp(AppHost.Current.Settings.General.MicrophoneDevice + 1, 0, devices.Count - 1);
        _loading = false;
    }

    private void OnMicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && MicBox.SelectedIndex >= 0)
        {
            // Index 0 is "Windows default" (stored as -1), device N is stored as N-1.
            AppHost.Current.Settings.General.MicrophoneDevice = MicBox.SelectedIndex - 1;
        }
    }
}
