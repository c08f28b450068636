using System.Windows;
using Ralrorex.Monitor.App.UI;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Monitor.Collectors;
using Ralrorex.Monitor.Core.Sessions;
using Ralrorex.Monitor.Core.Settings;
using Ralrorex.Shared;
using Ralrorex.Shell;

namespace Ralrorex.Monitor.App;

/// <summary>
/// Ralrorex → Monitor: the sampling engine, its view models, the recorded sessions and the
/// floating overlay, with the overlay's global shortcut.
/// </summary>
internal static class MonitorModule
{
    /// <summary>Ctrl+Shift+O, used while no shortcut of its own is stored.</summary>
    private static readonly GlobalHotkey DefaultOverlayHotkey = new(0x4F, KeyModifiers.Ctrl | KeyModifiers.Shift);

    private static OverlayWindow? _overlay;

    /// <summary>Raised when the overlay is shown or hidden.</summary>
    public static event Action? OverlayChanged;

    /// <summary>A threshold alert, for the tray balloon (title, text), when notifications are on.</summary>
    public static event Action<string, string>? Notice;

    public static bool IsRunning { get; private set; }

    public static string Folder { get; private set; } = string.Empty;

    public static string SettingsFile => Path.Combine(Folder, "settings.json");

    public static AppSettings Settings { get; private set; } = null!;

    public static MonitorEngine Engine { get; private set; } = null!;

    public static MainViewModel Main { get; private set; } = null!;

    public static SessionsViewModel Sessions { get; private set; } = null!;

    public static SettingsViewModel SettingsVm { get; private set; } = null!;

    public static HotkeySlot? OverlayHotkey { get; private set; }

    public static bool IsOverlayVisible => _overlay is not null;

    /// <summary>Starts the module; returns a line for the journal when the overlay shortcut is taken.</summary>
    public static string? Start(RalrorexPaths paths)
    {
        Folder = Path.Combine(paths.Root, "Monitor");
        Directory.CreateDirectory(Folder);
        Settings = SettingsStore.Load(SettingsFile);
        Engine = new MonitorEngine();
        var store = new SessionStore(Path.Combine(Folder, "sessions"));
        Main = new MainViewModel(Settings, Engine, store, Application.Current.Dispatcher);
        Sessions = new SessionsViewModel(store);
        SettingsVm = new SettingsViewModel(Main);

        Main.SessionsChanged += Sessions.Refresh;
        Main.PickProcess = () => ProcessPickerWindow.Pick(Application.Current.MainWindow is { IsVisible: true } owner ? owner : null);
        Main.AlertRaised += message =>
        {
            if (Settings.AlertNotifications) Notice?.Invoke("Ralrorex Monitor", message);
        };
        SettingsVm.OverlayAppearanceChanged += () => _overlay?.ApplySettings();

        // The program in front, or the last program watched by name.
        if (Settings.Overlay.FollowForeground) Main.SetTarget(TargetSpec.Foreground);
        else if (Settings.LastTargetName is { } last) Main.SetTarget(new TargetSpec(last, null, Settings.LastTargetAllInstances));
        if (Settings.FpsEnabled) Engine.Fps.Start();
        Engine.Start();

        OverlayHotkey = new HotkeySlot("Monitor", "Show or hide the Monitor overlay", "monitor.settings",
            () => Settings.OverlayHotkeyKey == 0 ? DefaultOverlayHotkey : new GlobalHotkey(Settings.OverlayHotkeyKey, FromMod(Settings.OverlayHotkeyModifiers)),
            h =>
            {
                Settings.OverlayHotkeyKey = h.Key;
                Settings.OverlayHotkeyModifiers = ToMod(h.Modifiers);
                Settings.OverlayHotkey = h.ToString();
                Main.SaveSettings();
            },
            () => Settings.OverlayHotkeyEnabled,
            on =>
            {
                Settings.OverlayHotkeyEnabled = on;
                Main.SaveSettings();
            },
            DefaultOverlayHotkey,
            () => Application.Current.Dispatcher.BeginInvoke(ToggleOverlay));

        IsRunning = true;
        Log.Info("Monitor starting");
        if (Settings.Overlay.Visible) ToggleOverlay();
        return OverlayHotkey.Register();
    }

    public static void ToggleOverlay()
    {
        if (!IsRunning) return;
        if (_overlay is not null)
        {
            _overlay.Close();
            return;
        }

        var overlay = new OverlayWindow(Main, SettingsVm);
        overlay.OpenMainRequested += () => Navigation.Open("monitor.home");
        overlay.Closed += (_, _) =>
        {
            // Stop takes the overlay away first, so closing at exit keeps it shown for next time.
            if (_overlay != overlay) return;
            _overlay = null;
            Settings.Overlay.Visible = false;
            Main.SaveSettings();
            OverlayChanged?.Invoke();
        };
        _overlay = overlay;
        overlay.Show();
        Settings.Overlay.Visible = true;
        Main.SaveSettings();
        OverlayChanged?.Invoke();
    }

    public static void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        var overlay = _overlay;
        _overlay = null;
        overlay?.Close();
        OverlayHotkey?.Dispose();
        OverlayHotkey = null;
        // Ends a recording, writing its buffered samples.
        Main.Dispose();
        Engine.Dispose();
        Main.SaveSettings();
        OverlayChanged?.Invoke();
    }

    // The settings keep RegisterHotKey's MOD_* flags: Alt 1, Control 2, Shift 4, Win 8.
    private static KeyModifiers FromMod(int mod)
        => ((mod & 1) != 0 ? KeyModifiers.Alt : 0) | ((mod & 2) != 0 ? KeyModifiers.Ctrl : 0)
         | ((mod & 4) != 0 ? KeyModifiers.Shift : 0) | ((mod & 8) != 0 ? KeyModifiers.Win : 0);

    private static int ToMod(KeyModifiers m)
        => (m.HasFlag(KeyModifiers.Alt) ? 1 : 0) | (m.HasFlag(KeyModifiers.Ctrl) ? 2 : 0)
         | (m.HasFlag(KeyModifiers.Shift) ? 4 : 0) | (m.HasFlag(KeyModifiers.Win) ? 8 : 0);
}
