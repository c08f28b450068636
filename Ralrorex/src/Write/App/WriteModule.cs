/*
 * Holds Write's settings, history and engine for the app's lifetime, with the non-null Settings
 * acting as the running flag. Start must run first: it creates the folder, loads settings, routes
 * every settings or custom-action change into a debounced save timer, starts a one-minute idle
 * timer that lets the engine unload, and registers the global hotkey whose press opens the
 * palette. Hotkeys are converted to Snap's binding type before registration. Stop closes the
 * palette, stops the timers and hotkey, saves, disposes the engine and finally clears Settings.
 */
using System.IO;
using System.Windows.Threading;
using Ralrorex.Shared;
using Ralrorex.Snap.App.Services;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.App.UI;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App;

internal static class WriteModule
{
    /// <summary>
    /// Set by Start; SaveNow does nothing while it is null, and SettingsFile assumes it is set.
    /// </summary>
    private static string? _folder;
    private static DispatcherTimer? _saveTimer;
    private static DispatcherTimer? _idleTimer;
    private static HotkeyService? _hotkey;
    private static WritePalette? _palette;

    public static bool IsRunning => Settings != null;
    public static WriteSettings? Settings { get; private set; }

    /// <summary>
    /// Null until Start runs.
    /// </summary>
    public static WriteHistory History { get; private set; } = null!;

    public static WriteEngine Engine { get; private set; } = null!;

    /// <summary>
    /// Empty while Write is not running.
    /// </summary>
    public static string HotkeyText => IsRunning ? ToSnap(Settings!.Hotkey).ToString() : string.Empty;

    /// <summary>
    /// Returns the hotkey registration failure text, or null when the hotkey registered.
    /// </summary>
    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.WriteDir;

        Directory.CreateDirectory(_folder);

        Settings = WriteSettings.Load(SettingsFile);
        History = new WriteHistory(Path.Combine(_folder, "history.json"));
        Engine = new WriteEngine(Settings);

        Log.Info("Write starting");

        // Debounce: each MarkDirty restarts this timer, so a burst of edits ends in one save 600
        // ms after the last.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();

        Settings.PropertyChanged += (_, _) => MarkDirty();
        // Existing actions are subscribed in the loop below; actions added later are subscribed in
        // OnCustomActionsChanged.
        Settings.CustomActions.CollectionChanged += OnCustomActionsChanged;

        foreach (var action in Settings.CustomActions)
        {
            action.PropertyChanged += OnCustomActionChanged;
        }

        // Every minute the engine is asked to unload; the engine decides whether it has been idle
        // long enough.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _idleTimer.Tick += (_, _) => Engine.UnloadIfIdle();
        _idleTimer.Start();

        _hotkey = new HotkeyService();
        // The task is discarded, so OpenAsync runs without the hotkey handler waiting on it.
        _hotkey.Pressed += () => _ = OpenAsync(fromHotkey: true);

        return RegisterHotkey(Settings.Hotkey);
    }

    private static void OnCustomActionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for changes that add nothing, such as a removal; the empty array skips
        // the loop, and the change still schedules a save.
        foreach (CustomAction action in e.NewItems ?? Array.Empty<CustomAction>())
        {
            action.PropertyChanged += OnCustomActionChanged;
        }

        MarkDirty();
    }

    private static void OnCustomActionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => MarkDirty();

    public static string? ChangeHotkey(GlobalHotkey hotkey)
    {
        // The new hotkey is tried first; on failure the stored one is registered again so a
        // shortcut stays active, and Settings is left unchanged.
        var failure = RegisterHotkey(hotkey);

        if (failure != null)
        {
            RegisterHotkey(Settings!.Hotkey);

            return failure;
        }

        Settings!.Hotkey = hotkey;

        return null;
    }

    public static void SuspendHotkey() => _hotkey?.Unregister();

    /// <summary>
    /// Re-registers the stored hotkey; any failure text is ignored.
    /// </summary>
    public static void ResumeHotkey() => RegisterHotkey(Settings!.Hotkey);

    /// <summary>Opens the palette near the cursor, reading the highlighted text first.</summary>
    /// <param name="fromHotkey">Opened by the global shortcut, over the window in front.</param>
    /// <param name="fromEditorHotkey">Opened from Ralrorex Note's editor, which is the window in front.</param>
    public static async Task OpenAsync(bool fromHotkey = false, bool fromEditorHotkey = false)
    {
        // A second open while the palette shows closes it instead, so the hotkey toggles the
        // palette.
        if (_palette is { IsVisible: true })
        {
            _palette.Close();

            return;
        }

        // Only the hotkey paths target the foreground window; opening from the UI passes zero.
        var target = fromHotkey || fromEditorHotkey ? SelectionGrabber.ForegroundWindow() : nint.Zero;
        // Stays empty if reading the selection throws, so the palette still opens.
        var selection = string.Empty;

        try
        {
            selection = await SelectionGrabber.CopySelectionAsync(target);
        }
        catch (Exception e)
        {
            Log.Warn("Reading the selection failed", e);
        }

        _palette = new WritePalette(target, selection, SelectionGrabber.IsTerminal(target));
        // Clearing the field lets the next OpenAsync build a fresh palette.
        _palette.Closed += (_, _) => _palette = null;
        _palette.ShowNearCursor();
    }

    /// <summary>
    /// Returns null when Start has not created the hotkey service.
    /// </summary>
    private static string? RegisterHotkey(GlobalHotkey hotkey) => _hotkey?.Register(ToSnap(hotkey));

    /// <summary>Write uses the shared hotkey type; this is the Snap view of the same binding.</summary>
    public static Ralrorex.Snap.Core.Settings.HotkeyBinding ToSnap(GlobalHotkey hotkey)
    {
        // Each of the four modifiers maps flag by flag; for example Control|Shift becomes Snap's
        // Shift|Control, and the key passes through unchanged.
        var modifiers = hotkey.Modifiers;

        var snap = (modifiers.HasFlag(KeyModifiers.Shift) ? Ralrorex.Snap.Core.Settings.HotkeyModifiers.Shift : Ralrorex.Snap.Core.Settings.HotkeyModifiers.None)
            | (modifiers.HasFlag(KeyModifiers.Control) ? Ralrorex.Snap.Core.Settings.HotkeyModifiers.Control : Ralrorex.Snap.Core.Settings.HotkeyModifiers.None)
            | (modifiers.HasFlag(KeyModifiers.Alt) ? Ralrorex.Snap.Core.Settings.HotkeyModifiers.Alt : Ralrorex.Snap.Core.Settings.HotkeyModifiers.None)
            | (modifiers.HasFlag(KeyModifiers.Windows) ? Ralrorex.Snap.Core.Settings.HotkeyModifiers.Windows : Ralrorex.Snap.Core.Settings.HotkeyModifiers.None);

        return new Ralrorex.Snap.Core.Settings.HotkeyBinding(hotkey.Key, snap);
    }

    /// <summary>
    /// The inverse of ToSnap over the same four flags.
    /// </summary>
    public static GlobalHotkey FromSnap(Ralrorex.Snap.Core.Settings.HotkeyBinding binding)
    {
        var snap = binding.Modifiers;

        var modifiers = (snap.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Shift) ? KeyModifiers.Shift : KeyModifiers.None)
            | (snap.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Control) ? KeyModifiers.Control : KeyModifiers.None)
            | (snap.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Alt) ? KeyModifiers.Alt : KeyModifiers.None)
            | (snap.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Windows) ? KeyModifiers.Windows : KeyModifiers.None);

        return new GlobalHotkey(binding.Key, modifiers);
    }

    private static void MarkDirty()
    {
        // Stopping before starting restarts the full interval rather than keeping the old
        // deadline.
        _saveTimer?.Stop();
        _saveTimer?.Start();
    }

    public static void SaveNow()
    {
        // Stopping first keeps a pending tick from saving the same state again; write errors are
        // logged, not thrown.
        _saveTimer?.Stop();

        if (!IsRunning || _folder == null)
        {
            return;
        }

        try
        {
            Settings!.Save(SettingsFile);
        }
        catch (Exception e)
        {
            Log.Error("Saving Write settings failed", e);
        }
    }

    public static void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        // The palette closes before the engine is disposed, and SaveNow runs while Settings is
        // still set, because SaveNow skips saving once IsRunning is false.
        _palette?.Close();

        _idleTimer?.Stop();
        _hotkey?.Dispose();

        SaveNow();
        Engine.Dispose();

        Settings = null;
    }

    private static string SettingsFile => Path.Combine(_folder!, "settings.json");
}
