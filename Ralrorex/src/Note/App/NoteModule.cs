using System.IO;
using Microsoft.Win32;
using Ralrorex.Note.App.Services;
using Ralrorex.Note.App.UI;
using Ralrorex.Note.Core;
using Ralrorex.Shared;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Note.App;

internal static class NoteModule
{
    public static NoteSettings Settings { get; private set; } = null!;

    public static string Folder { get; private set; } = string.Empty;

    // HKCU, so no elevation is needed.
    private const string ExplorerKey = @"Software\Classes\*\shell\RalrorexNote";

    private static NoteWindow? _window;
    private static HotkeyService? _hotkey;

    /// <summary>Created on first use and kept. <c>null</c> whenever Windows has no spell checker.</summary>
    private static WindowsSpelling? _spelling;

    private static bool _spellingTried;

    /// <summary>True once the settings have been loaded by <c>Start</c>.</summary>
    public static bool IsRunning => Settings is not null;

    public static string SettingsFile => Path.Combine(Folder, "settings.json");

    /// <summary>The WebView2 profile folder for the markdown preview.</summary>
    public static string WebViewFolder => Path.Combine(Folder, "webview");

    public static bool IsWindowOpen => _window is { IsVisible: true };

    /// <summary>The Windows spell checker, when this machine has one installed.</summary>
    internal static WindowsSpelling? Spelling
    {
        get
        {
            if (!_spellingTried)
            {
                _spellingTried = true;
                _spelling = WindowsSpelling.TryCreate();
            }
            return _spelling;
        }
    }

    /// <summary>Custom spell dictionaries, under the data folder.</summary>
    public static string WordsFolder => Path.Combine(Folder, "words");

    /// <summary>Returns a hotkey conflict, or null. Called once at app start.</summary>
    public static string? Start(RalrorexPaths paths)
    {
        Folder = paths.NoteDir;
        Directory.CreateDirectory(Folder);

        Settings = NoteSettings.Load(SettingsFile);
        // Every settings property change writes the whole settings file at once; there is no
        // batching.
        Settings.PropertyChanged += (_, _) => Save();
        // Covers changes to the list, which do not go through a settings property.
        Settings.RecentFiles.CollectionChanged += (_, _) => Save();
        Log.Info("Note starting");

        // Runs before the hotkey so the Explorer entry follows the saved setting even when
        // registering the shortcut fails.
        SyncExplorerMenu();

        // The service is always created, even with the shortcut disabled, so enabling it later
        // only needs a Register call.
        _hotkey = new HotkeyService();
        _hotkey.Pressed += NewNote;
        if (!Settings.NewNoteHotkeyEnabled)
            return null;

        // The conflict text is returned to the caller instead of shown, since no window exists yet
        // at start.
        return RegisterHotkey(Settings.NewNoteHotkey);
    }

    /// <summary>The shortcut as its display string, or empty while this module is not running.</summary>
    public static string HotkeyText => IsRunning ? ToSnap(Settings.NewNoteHotkey).ToString() : string.Empty;

    /// <summary>Opens the window and starts a new note shot in it.</summary>
    public static void NewNoteShot()
    {
        Open();
        _window?.NewNoteShot();
    }

    /// <summary>Like the shortcut: opens the window and starts a new note.</summary>
    public static void NewNote()
    {
        Open();
        _window?.NewNoteFromShortcut();
    }

    /// <summary>Returns the conflict message, or null. Keeps the old binding when it fails.</summary>
    public static string? ChangeHotkey(GlobalHotkey hotkey)
    {
        // The new binding is tried before the settings change, so a conflict leaves the stored
        // shortcut untouched.
        var error = RegisterHotkey(hotkey);
        if (error is not null)
        {
            // The failed attempt may have dropped the previous registration, so the stored one is
            // registered again when enabled.
            if (Settings.NewNoteHotkeyEnabled)
                RegisterHotkey(Settings.NewNoteHotkey);
            return error;
        }

        // Assigning these triggers two settings saves through PropertyChanged.
        Settings.NewNoteHotkey = hotkey;
        Settings.NewNoteHotkeyEnabled = true;
        return null;
    }

    public static string? SetHotkeyEnabled(bool enabled)
    {
        // The setting is stored before registering, so it stays enabled even when registration
        // reports a conflict.
        Settings.NewNoteHotkeyEnabled = enabled;
        if (enabled)
            return RegisterHotkey(Settings.NewNoteHotkey);

        _hotkey?.Unregister();
        return null;
    }

    /// <summary>Releases the shortcut while a modal dialog is open, and takes it back afterwards.</summary>
    public static void SuspendHotkey() => _hotkey?.Unregister();
    public static void ResumeHotkey()
    {
        // Nothing is re-registered when the shortcut is off, so a suspend while disabled stays a
        // no-op.
        if (Settings.NewNoteHotkeyEnabled)
            RegisterHotkey(Settings.NewNoteHotkey);
    }

    public static HotkeyBinding ToSnap(GlobalHotkey hotkey)
    {
        var mods = hotkey.Modifiers;
        // Maps each flag by name rather than casting, so the two enums need not share bit values;
        // unknown flags are dropped.
        var modifiers =
            (mods.HasFlag(KeyModifiers.Control) ? HotkeyModifiers.Control : 0) |
            (mods.HasFlag(KeyModifiers.Shift) ? HotkeyModifiers.Shift : 0) |
            (mods.HasFlag(KeyModifiers.Alt) ? HotkeyModifiers.Alt : 0) |
            (mods.HasFlag(KeyModifiers.Win) ? HotkeyModifiers.Win : 0);
        return new HotkeyBinding(hotkey.Key, modifiers);
    }

    public static GlobalHotkey FromSnap(HotkeyBinding binding)
    {
        var mods = binding.Modifiers;
        var modifiers =
            (mods.HasFlag(HotkeyModifiers.Control) ? KeyModifiers.Control : 0) |
            (mods.HasFlag(HotkeyModifiers.Shift) ? KeyModifiers.Shift : 0) |
            (mods.HasFlag(HotkeyModifiers.Alt) ? KeyModifiers.Alt : 0) |
            (mods.HasFlag(HotkeyModifiers.Win) ? KeyModifiers.Win : 0);
        return new GlobalHotkey(binding.Key, modifiers);
    }

    private static string? RegisterHotkey(GlobalHotkey hotkey)
    {
        var conflict = _hotkey?.Register(ToSnap(hotkey));
        return conflict is null ? null : "New note shortcut: " + conflict;
    }

    public static void Open(IEnumerable<string>? files = null)
    {
        if (!IsRunning)
            return;

        if (_window is null)
            _window = CreateWindow();
        // A window mid-close cannot be shown again, so a fresh one replaces it; its Closed handler
        // will not clear the new one.
        if (_window.IsClosing)
            _window = CreateWindow();
        if (!_window.IsVisible)
            _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();

        // Files open after activation, into the window that was just shown.
        foreach (var file in files ?? [])
            _window.OpenFile(file);
    }

    public static async Task ShutdownAsync()
    {
        _hotkey?.Dispose();
        _hotkey = null;

        if (_window is not null)
            await _window.CloseForExitAsync();
    }

    public static void Save()
    {
        if (!IsRunning)
            return;
        try { Settings.Save(SettingsFile); }
        catch (Exception ex) { Log.Warn("Saving Note settings failed", ex); }
    }

    public static void SyncExplorerMenu()
    {
        try
        {
            // Without a known process path the entry is removed, since the command would have
            // nothing to launch.
            if (Settings.ExplorerMenu && Environment.ProcessPath is { } exe)
            {
                using var key = Registry.CurrentUser.CreateSubKey(ExplorerKey);
                key.SetValue(null, "Edit with Ralrorex Note");
                key.SetValue("Icon", $"\"{exe}\",0");
                using var command = key.CreateSubKey("command");
                // %1 is quoted so Explorer passes paths with spaces as a single argument.
                command.SetValue(null, $"\"{exe}\" --note \"%1\"");
            }
            else
            {
                // A missing key is not an error, so turning the option off twice is harmless.
                Registry.CurrentUser.DeleteSubKeyTree(ExplorerKey, throwOnMissingSubKey: false);
            }
        }
        catch (Exception ex)
        {
            // A settings toggle should not be able to take the tray down.
            Log.Warn("Could not update the Explorer menu entry", ex);
        }
    }

    private static NoteWindow CreateWindow()
    {
        var window = new NoteWindow();
        // Match the assignment's referent, not just the type, so a window replaced after one already
        // raised Closed cannot have its successor cleared by the old handler.
        window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
        return window;
    }
}
