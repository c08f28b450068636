using System.IO;
using System.Windows;
using System.Windows.Threading;
using Ralrorex.Chat.App.UI;
using Ralrorex.Chat.Core;
using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Flow.Engines;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;
using Ralrorex.Shell.Online;
using Ralrorex.Snap.App;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Engines;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;

namespace Ralrorex.Chat.App;

/// <summary>
/// Chat — Ralrorex's conversational assistant. One instance, one window, any number of conversations.
///
/// It has no engine of its own until it needs one — a text model to talk, or a
/// vision model to look at pictures. Text comes from the online service if one is chosen,
/// then a downloaded model of Chat's own, then Write's engine. Pictures use a vision model
/// of Chat's own, then the one Snap has loaded. Nothing is loaded at start-up, and Chat's
/// own models don't stay loaded for longer than the idle checker cares to wait.
/// </summary>
internal static class ChatModule
{
    private static string _folder = string.Empty;
    private static DispatcherTimer? _saveTimer;
    private static ChatWindow? _window;

    /// <summary>Chat's own engines, and the Write engine it keeps while Write isn't running.</summary>
    private static WriteEngine? _writeEngine;
    private static LlamaTextProcessor? _ownText;
    private static string? _ownTextKey;
    private static VisionEngine? _ownVision;
    private static string? _ownVisionKey;

    public static bool IsRunning => Settings is not null;

    public static ChatSettings? Settings { get; private set; } = null;

    public static ChatStore? Store { get; private set; } = null;

    public static string Folder => _folder;

    public static HotkeySlot? Hotkey { get; private set; }

    /// <returns>
    /// If Chat's own hotkey couldn't be registered — because something else holds the
    /// chord — a line for the journal; otherwise null.
    /// </returns>
    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.ChatDir;
        Directory.CreateDirectory(_folder);
        Settings = JsonFile.LoadOrDefault(SettingsFile, () => new ChatSettings());
        Store = new ChatStore(Path.Combine(_folder, "conversations"));

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        // Each change restarts the timer, so a burst of edits ends in one save 600 ms after the
        // last one.
        Settings.PropertyChanged += (_, _) =>
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        };

        Hotkey = new HotkeySlot("Chat", "Open Ralrorex Chat", "chat.home",
            () => Settings.Hotkey,
            h => Settings.Hotkey = h,
            () => Settings.HotkeyEnabled,
            on => Settings.HotkeyEnabled = on,
            ChatSettings.DefaultHotkey,
            () => Application.Current.Dispatcher.BeginInvoke(() => Open()));

        Log.Info("Chat starting");
        // Start still succeeds when the chord is taken; the caller only gets a line to journal.
        return Hotkey.Register();
    }

    public static void SaveNow()
    {
        // Stopping first keeps a pending tick from saving a second time after an explicit save.
        _saveTimer?.Stop();
        if (IsRunning)
        {
            // A failed save is only logged, so Stop still goes on to dispose the engines.
            try { JsonFile.Save(SettingsFile, Settings); }
            catch (Exception e) { Log.Warn("Saving Chat settings failed", e); }
        }
    }

    public static void Stop()
    {
        // The window closes first, while Settings is still set, since IsRunning depends on it.
        _window?.Close();
        Hotkey?.Dispose();
        Hotkey = null;

        // A change still waiting on the timer is written before Settings is cleared; after that
        // SaveNow would skip it.
        SaveNow();
        _ownText?.Dispose();
        _ownText = null;
        _ownVision?.Dispose();
        _ownVision = null;
        _writeEngine?.Dispose();
        _writeEngine = null;
        // Clearing Settings last turns IsRunning false, and later idle checks then return at once.
        Settings = null;
    }

    /// <summary>The idle checker, handed the other modules' idle windows.</summary>
    public static void UnloadIfIdle(int writeMinutes)
    {
        if (!IsRunning) return;

        // The same limit covers the text and vision models; zero or less turns unloading off.
        var idle = TimeSpan.FromMinutes(Settings!.UnloadAfterMinutes);

        if (Settings!.UnloadAfterMinutes > 0 && _ownText is { IsLoaded: true } own
            && DateTime.UtcNow - own.LastUsedUtc > idle)
            own.Unload();

        if (Settings!.UnloadAfterMinutes > 0 && _ownVision is { IsLoaded: true } vision
            && DateTime.UtcNow - vision.LastUsedUtc > idle)
            vision.Unload();

        // Only the Write engine Chat keeps for itself; a running Write looks after its own.
        _writeEngine?.UnloadIfIdle(writeMinutes);
    }

    public static void Unload()
    {
        _ownText?.Unload();
        _ownVision?.Unload();
        _writeEngine?.Unload();
    }

    /// <summary>
    /// The online connection this conversation should use, or null for local.
    /// </summary>
    public static OnlineClient? Online() => OnlineAi.Client(Settings!.OnlineModel);

    /// <inheritdoc cref="OnlineAi.SeesPictures"/>
    public static bool OnlineSeesPictures => OnlineAi.SeesPictures(Settings!.OnlineModel);

    /// <summary>
    /// The text model to think with: the online one if chosen; otherwise a downloaded one of
    /// Chat's own if it has one; otherwise whichever model Write's engine resolves.
    /// </summary>
    public static (ITextProcessor? Model, string Name, string? Problem) TextModel()
    {
        if (Online() is { } online) return (online, "☁ " + online.Name, null);

        // A missing or empty path falls through to Write's engine, so clearing the setting is how
        // Chat goes back to borrowing.
        if (File.Exists(Settings!.ModelPath))
        {
            var (useGpu, layers) = GpuFor(Settings.ModelPath);
            // Any change to path, GPU choice, layer count or context size makes a new key, so the
            // old engine is disposed and reloaded with the new options.
            var key = $"{Settings.ModelPath}|{useGpu}|{layers}|{Settings.ContextSize}";
            if (_ownText is null || _ownTextKey != key)
            {
                _ownText?.Dispose();
                _ownText = new LlamaTextProcessor(Settings.ModelPath, useGpu, layers, Settings.ContextSize, owner: "Chat");
                _ownTextKey = key;
            }
            return (_ownText, Path.GetFileNameWithoutExtension(Settings.ModelPath), null);
        }

        // A running Write lends its engine; a Write that isn't running
        // gets Chat's own one, created once and kept.
        var writeEngine = WriteModule.IsRunning ? WriteModule.Engine : _writeEngine ??= new WriteEngine(new Write.Core.WriteSettings());
        var resolved = writeEngine.Resolve();
        return (resolved.Processor, resolved.Name, resolved.Problem);
    }

    /// <summary>
    /// The vision engine, for a picture in the conversation: a downloaded vision model of
    /// Chat's own first; otherwise Snap's if it's running and has one loaded; otherwise none, with the reason.
    /// </summary>
    public static (VisionEngine? Engine, string Name, string? Problem) VisionModel()
    {
        // A Chat vision model of its own beats borrowing Snap's.
        if (File.Exists(Settings!.ModelPath) && ModelLibrary.FindProjector(Settings.ModelPath) is { } projector)
        {
            var (useGpu, layers) = GpuFor(Settings.ModelPath);
            // Unlike the text key, context size is not part of this one, so changing it alone
            // keeps the loaded vision engine.
            var key = $"{Settings.ModelPath}|{projector}|{useGpu}";
            if (_ownVision is null || _ownVisionKey != key)
            {
                _ownVision?.Dispose();
                _ownVision = new VisionEngine(new VisionSettings
                {
                    ModelPath = Settings.ModelPath,
                    ProjectorPath = projector,
                    UseGpu = useGpu,
                    GpuLayers = layers,
                    ContextSize = Settings.ContextSize,
                });
                _ownVisionKey = key;
            }
            return (_ownVision, Path.GetFileNameWithoutExtension(Settings.ModelPath), null);
        }

        // Snap's engine only if a vision model is actually loaded in it.
        if (SnapModule.IsRunning && SnapModule.Host.Vision.CanAnswer)
            return (SnapModule.Host.Vision, SnapModule.Host.Vision.ModelName, null);

        return (null, string.Empty,
            "Pictures need a vision model. Download one under Snap → Vision models, or choose a vision model for Chat.");
    }

    /// <summary>
    /// How Chat's own model should be loaded: the way a running Snap or Flow loads the same
    /// file; otherwise on the GPU if any running module uses it, with the full 99 layers so
    /// llama.cpp puts as much on the GPU as it can.
    /// </summary>
    private static (bool UseGpu, int GpuLayers) GpuFor(string path)
    {
        // Matching the way Snap or Flow loads the same file keeps the GPU choice and layer count
        // the same for both, checking Snap before Flow.
        if (SnapModule.IsRunning && Same(SnapModule.Host.Settings.Vision.ModelPath, path))
            return (SnapModule.Host.Settings.Vision.UseGpu, SnapModule.Host.Settings.Vision.GpuLayers);
        if (FlowModule.IsRunning && Same(FlowModule.Host.Settings.Ai.LocalModelPath, path))
            return (FlowModule.Host.Settings.Ai.UseGpu, FlowModule.Host.Settings.Ai.GpuLayers);
        // With no module sharing the file, the GPU is used if any running module has it on; 99
        // layers asks for as many layers on the GPU as will fit.
        return ((FlowModule.IsRunning && FlowModule.Host.Settings.Ai.UseGpu)
            || (SnapModule.IsRunning && SnapModule.Host.Settings.Vision.UseGpu)
            || (WriteModule.IsRunning && WriteModule.Settings.UseGpu), 99);
    }

    /// <summary>Whether both paths name the same file.</summary>
    private static bool Same(string other, string path) =>
        !string.IsNullOrEmpty(other)
        && string.Equals(Path.GetFullPath(other), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens the Chat window or brings it forward, adding a screenshot if one is given.</summary>
    public static void Open(byte[]? image = null)
    {
        if (_window is null)
        {
            _window = new ChatWindow();
            // Dropping the closed window lets the next Open build a new one, since a closed WPF
            // window can't be shown again.
            _window.Closed += (_, _) => _window = null;
        }

        if (_window.IsVisible is false) _window.Show();
        // Activate alone won't restore a minimized window.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();

        // The screenshot is added after the window is shown and brought forward.
        if (image is not null)
            _window.AddImage(image, "Screenshot.png");
    }

    private static string SettingsFile => Path.Combine(_folder, "settings.json");
}
