using System.IO;
using System.Windows.Threading;
using Ralrorex.Calls.App.Services;
using Ralrorex.Calls.App.UI;
using Ralrorex.Calls.Core;
using Ralrorex.Shared;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Calls.App;

/// <summary>The Ralrorex → Calls module: settings, history, and the live window.</summary>
internal static class CallsModule
{
    /// <summary>Fires when the module or a session changes, for the panel.</summary>
    public static event Action? Changed;

    private static string _folder = string.Empty;

    private static string SettingsFile => Path.Combine(_folder, "settings.json");

    public static CallSettings Settings { get; private set; } = null!;

    public static CallStore Store { get; private set; } = null!;

    private static DispatcherTimer? _saveTimer;

    // The call's own text model, used only when Write is not running, so that
    // switching Write off cannot take away a call's summary.
    private static WriteEngine? _ownEngine;
    private static CallWindow? _window;

    /// <summary>Starts the module; returns an error message on failure.</summary>
    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.CallsDir;
        Directory.CreateDirectory(_folder);

        Settings = CallSettings.Load(SettingsFile);
        Store = new CallStore(Path.Combine(_folder, "history"));
        Log.Info("Calls starting");

        // Every settings change restarts this 600 ms timer, so a burst of changes is written once,
        // 600 ms after the last one.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        Settings.PropertyChanged += (_, _) =>
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        };
        return null;
    }

    /// <summary>
    /// Settings is null before Start and after Stop, so it also serves as the running flag.
    /// </summary>
    public static bool IsRunning => Settings is not null;

    /// <summary>Whether a call is under way.</summary>
    public static bool InCall => _window?.IsListening ?? false;

    /// <summary>Frees the call's own model after a period without calls.</summary>
    public static void UnloadIfIdle(int minutes) => _ownEngine?.UnloadIfIdle(minutes);

    /// <summary>Frees the call's own model.</summary>
    public static void UnloadModel() => _ownEngine?.Unload();

    /// <summary>The model the call should use, sharing Write's when it is on.</summary>
    public static WriteModel Model()
    {
        WriteEngine engine;
        if (!WriteModule.IsRunning)
        {
            // Used only while Write is off. It is created on first use and kept for later calls
            // until it is unloaded or the module stops.
            engine = _ownEngine ??= new WriteEngine(new WriteSettings());
        }
        else
        {
            // While Write runs, the call shares Write's engine rather than loading a second model.
            engine = WriteModule.Engine!;
        }

        return engine.Resolve();
    }

    // -------------------------------------------------------------------------
    // The window
    // -------------------------------------------------------------------------

    /// <summary>Opens the call window, starting the call unless told not to.</summary>
    public static void OpenWindow(bool startListening = true)
    {
        if (_window is null)
        {
            _window = new CallWindow();
            _window.Closed += (_, _) =>
            {
                _window = null;
                RaiseChanged();
            };
        }

        if (!_window.IsVisible)
        {
            _window.Show();
        }

        _window.Activate();

        if (startListening && !_window.IsListening)
        {
            _window.StartCall();
        }
    }

    /// <summary>Asks an ongoing call to stop and waits for the translation tail.</summary>
    public static async Task ShutdownAsync()
    {
        if (_window is { IsListening: true } window)
        {
            await window.StopCallAsync();
        }
    }

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Summarises a stored call with the model the call uses.
    /// </summary>
    public static async Task<string> SummarizeAsync(CallTranscript call, CancellationToken ct)
    {
        var model = Model();
        if (model.Processor is null)
        {
            // The model's own Problem text is shown when it gives one.
            throw new InvalidOperationException(model.Problem ?? "No AI model is available.");
        }

        var summary = await model.Processor.CompleteAsync(CallPrompts.Summarize(call), ct);
        return CallPrompts.Clean(summary);
    }

    public static void SaveNow()
    {
        // Stops a pending debounced save so that an explicit save is not followed by a second
        // write.
        _saveTimer?.Stop();

        if (!IsRunning)
        {
            return;
        }

        try
        {
            Settings.Save(SettingsFile);
        }
        catch (Exception ex)
        {
            Log.Warn("Saving Calls settings failed", ex);
        }
    }

    public static void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        // The window is closed while Settings is still set, because the window reads
        // CallsModule.Settings.
        _window?.Close();
        SaveNow();
        _ownEngine?.Dispose();
        _ownEngine = null;
        // Clearing Settings marks the module as not running, so a second Stop returns early and
        // Start must run again.
        Settings = null!;
    }
}
