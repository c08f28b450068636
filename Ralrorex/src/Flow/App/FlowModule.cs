using System;
using System.IO;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.App.UI;
using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App;

/// <summary>
/// The dictation side of Ralrorex as a module, hosted inside the app instead of owning it.
/// Started and stopped by the Talk Flow page.
/// </summary>
internal static class FlowModule
{
    private static AppHost? _host;
    private static HudWindow? _hud;

    /// <summary>What the Talk Flow page talks to while dictation is running.</summary>
    internal static DictationController? Controller { get; private set; }

    /// <summary>Whether dictation is currently running.</summary>
    public static bool IsRunning => _host != null;

    /// <summary>The running dictation. Throws while dictation is turned off.</summary>
    public static AppHost Host =>
        _host ?? throw new InvalidOperationException("Talk Flow is turned off.");

    /// <summary>
    /// Begins dictation inside the current process, or returns a message to show if it cannot.
    /// </summary>
    public static string? Start(RalrorexPaths paths)
    {
        // The host is published as AppHost.Current before the controller is built.
        var host = new AppHost(new AppPaths(paths.FlowDir, paths.ModelsDir, paths.LogsDir));
        AppHost.Current = host;

        try
        {
            // If building the controller throws, the host is disposed and _host stays null, so
            // IsRunning stays false.
            _hud = new HudWindow();
            Controller = new DictationController(host, _hud);
        }
        catch
        {
            _hud?.Close();
            _hud = null;
            AppHost.Current = null;
            host.Dispose();
            throw;
        }

        // Set before Start, so if the shortcut cannot be registered dictation still counts as
        // running and Stop can still release the host.
        _host = host;
        try
        {
            Controller.Start();
            return null;
        }
        catch (Exception ex)
        {
            Log.Error("Could not start dictation", ex);
            return "Talk Flow could not register its keyboard shortcut: " + ex.Message;
        }
    }

    /// <summary>Whether there is no speech model yet, so the page can guide the user to it.</summary>
    public static bool NeedsSetup => _host is not null && !File.Exists(_host.Settings.Speech.ModelPath);

    /// <summary>Saves any unsaved preferences, so nothing is lost when the app closes.</summary>
    public static void SaveNow() => _host?.SaveNow();

    /// <summary>
    /// Stops dictation and releases its shortcut, so the keys are free for other programs.
    /// </summary>
    public static void Stop()
    {
        // Calling Stop when dictation is off does nothing. The controller is disposed before the
        // host it was built on.
        if (_host is null) return;
        Controller?.Dispose();
        Controller = null;
        _hud?.Close();
        _hud = null;
        _host.Dispose();
        _host = null;
        AppHost.Current = null;
    }
}
