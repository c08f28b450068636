using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Engines;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;
using Ralrorex.Shell.Online;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Engines;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;
using Ralrorex.X.Core;

namespace Ralrorex.X.App;

/// <summary>
/// Ralrorex X, the local AI for the browser. The extension reaches Ralrorex through
/// a native host registered per user, which pipes bytes between it and Ralrorex.
/// </summary>
internal static class XModule
{
    private const string OnlinePrefix = "online:";
    private const string FilePrefix = "file:";

    /// <summary>The settings window. It also decides whether Ralrorex X is running.</summary>
    public static XSettings? Settings { get; private set; }

    /// <summary>
    /// Stop sets Settings to null, so everything that checks IsRunning reads the same flag the
    /// settings window depends on.
    /// </summary>
    public static bool IsRunning => Settings is not null;

    /// <summary>The unpacked extension inside the install, for "Load unpacked".</summary>
    public static string ExtensionFolder => Path.Combine(AppContext.BaseDirectory, "browser", "ralrorex-x");

    private static readonly List<XSession> Sessions = [];
    private static CancellationTokenSource? _cts;

    private static LlamaTextProcessor? _own;
    private static string _ownKey = string.Empty;

    private static VisionEngine? _ownVision;
    private static string _ownVisionKey = string.Empty;

    private static WriteEngine? _writeEngine;

    public static int Connected { get { lock (Sessions) return Sessions.Count; } }

    public static DateTime? LastSeen { get; private set; }

    public static event Action? ConnectionsChanged;

    /// <summary>A note worth a toast, from any browser window.</summary>
    public static event Action<string, string>? Notice;

    public static void RaiseNotice(string title, string text) => Notice?.Invoke(title, text);

    /// <summary>
    /// Whether a Write choice can take pictures: an online model that looks, or
    /// a local model with its projector.
    /// </summary>
    public static bool SeesPictures(string? choice)
    {
        if (choice?.StartsWith(OnlinePrefix, StringComparison.Ordinal) == true)
            return OnlineAi.SeesPictures(choice[OnlinePrefix.Length..]);
        if (choice?.StartsWith(FilePrefix, StringComparison.Ordinal) == true)
            return ModelLibrary.FindProjector(choice[FilePrefix.Length..]) is not null;
        if (string.IsNullOrEmpty(choice))
        {
            // An empty choice follows Chat: its online model wins when a client exists for it,
            // otherwise the local model file decides, and a missing file means no pictures.
            if (OnlineAi.Client(Settings!.OnlineModel) is null)
                return File.Exists(Settings.ModelPath) && ModelLibrary.FindProjector(Settings.ModelPath) is not null;
            return OnlineAi.SeesPictures(Settings.OnlineModel);
        }
        // Any other value, such as "local", is reported as not seeing pictures.
        return false;
    }

    /// <summary>
    /// The local model pointed at <paramref name="path"/>, reading a picture
    /// of the document on its own pass when the model has a projector.
    /// </summary>
    private static ITextProcessor Seeing(string path)
    {
        var own = Own(path);

        // A Ralrorex X picture goes to the model through a separate vision
        // engine, beside the text reply.
        var projector = ModelLibrary.FindProjector(path);
        if (projector is null) return own;
        var gpu = RalrorexApp.GpuWanted;
        // The key holds everything the vision engine is built from, so a change to the path,
        // projector, GPU wish or context size rebuilds it, and an unchanged key reuses the loaded
        // one.
        var key = $"{path}|{projector}|{gpu}|{Settings!.ContextSize}";
        if (_ownVision is null || _ownVisionKey != key)
        {
            // The old engine is disposed before the new one is made, so two copies of a model are
            // never held at once.
            _ownVision?.Dispose();
            _ownVision = new VisionEngine(new VisionSettings
            {
                ModelPath = path,
                ProjectorPath = projector,
                UseGpu = gpu,
                GpuLayers = 99,

                // At least the vision engine's floor, so a page's images fit.
                ContextSize = Math.Max(8192, Settings.ContextSize),
            });
            _ownVisionKey = key;
        }
        return new LocalVisionProcessor(own, _ownVision);
    }

    /// <summary>
    /// Loads the settings, starts listening for the browsers' host and
    /// registers it; returns a problem to show, or null.
    /// </summary>
    public static string? Start(RalrorexPaths paths)
    {
        _folder = Path.Combine(paths.Root, "x");
        Directory.CreateDirectory(_folder);

        Settings = JsonFile.LoadOrDefault<XSettings>(SettingsFile, () => new XSettings());
        // Every property change writes the file at once, so settings survive a crash without a
        // separate save step.
        Settings.PropertyChanged += (_, _) => SaveNow();

        // The pipe is the thing browsers reach, and only exists while Ralrorex is up.
        _cts = new CancellationTokenSource();
        // The listener is started before registration, so a browser that finds the manifest can
        // already reach the pipe.
        _ = Task.Run(() => ListenAsync(_cts.Token));

        Log.Info("Ralrorex X starting");
        return Register();
    }

    public static void Stop()
    {
        if (!IsRunning) return;
        _cts?.Cancel();
        // The list is copied first, because each session's own finally removes it from Sessions
        // while disposal runs.
        lock (Sessions) foreach (var session in Sessions.ToList()) session.Dispose();
        SaveNow();
        _own?.Dispose(); _own = null;
        _ownVision?.Dispose(); _ownVision = null;
        _writeEngine?.Dispose(); _writeEngine = null;
        // Settings is cleared last, since SaveNow above returns early once IsRunning is false.
        Settings = null;
    }

    public static void SaveNow()
    {
        if (!IsRunning) return;
        try { JsonFile.Save(SettingsFile, Settings); }
        catch (Exception ex) { Log.Warn("Saving Ralrorex X settings failed", ex); }
    }

    /// <summary>
    /// Writes the host manifest to its own file and points the browsers at it.
    /// Per user and under HKCU only: Ralrorex X does not change what any other
    /// user of the machine can do.
    /// </summary>
    public static string? Register()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return "Ralrorex X: the path of Ralrorex.exe is unknown.";
        try
        {
            File.WriteAllText(HostFile, HostManifest.Build(exe));
            foreach (var key in HostManifest.RegistryKeys)
            {
                using var subKey = Registry.CurrentUser.CreateSubKey(key);
                // The default value of each browser's key holds the manifest's path, which is how
                // the browser finds the host.
                subKey.SetValue(string.Empty, HostFile);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warn("Registering Ralrorex X with the browsers failed", ex);
            return "Ralrorex X: could not register with the browsers.";
        }
    }

    public static void Unregister()
    {
        try
        {
            foreach (var key in HostManifest.RegistryKeys)
                Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warn("Removing the Ralrorex X registration failed", ex);
        }
    }

    /// <summary>
    /// Accepts the browsers' host on the pipe, one session per connection,
    /// until Ralrorex X stops.
    /// </summary>
    private static async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(
                    Relay.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                var session = new XSession(pipe);
                // Clearing the local hands ownership to the session, so the finally below does not
                // dispose a live pipe.
                pipe = null; // the session owns it now
                lock (Sessions) Sessions.Add(session);
                LastSeen = DateTime.Now;
                ConnectionsChanged?.Invoke();
                // The session runs without being awaited, so the loop goes straight back to
                // offering a new pipe for the next connection.
                _ = RunSessionAsync(session);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The pipe breaking is the browser going away or trying twice;
                // either way the next host gets a fresh pipe.
                Log.Warn("Ralrorex X connection error", ex);
                // The pause keeps a pipe that fails at once from spinning the loop; it is not
                // cancellable, so Stop can wait up to a second for the loop to notice.
                await Task.Delay(1000, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task RunSessionAsync(XSession session)
    {
        try { await session.RunAsync().ConfigureAwait(false); }
        finally
        {
            // Removal, disposal and the event happen even when the session throws, so Connected
            // never counts a dead session.
            lock (Sessions) Sessions.Remove(session);
            session.Dispose();
            ConnectionsChanged?.Invoke();
        }
    }

    /// <summary>What the page's chooser lists. The first entry stays Ralrorex X itself.</summary>
    public static List<(string Value, string Label, bool Gray)> Choices()
    {
        // The model line names what the choice actually does, not what the
        // setting says.
        var (_, label, _, online) = TextModel(string.Empty);
        var choices = new List<(string, string, bool)>
        {
            // The first entry stands for Ralrorex X's own pick, but names the
            // model it stands for.
            (string.Empty, "Ralrorex X: " + label, online),
        };
        choices.AddRange(OnlineAi.Settings.Available().Select(m =>
        {
            // Item3 is the id that TextModel later hands to OnlineAi.Client after stripping the
            // prefix.
            var value = OnlinePrefix + m.Item3;
            return (value, $"☁ {m.Item1.Name} · {m.Item2.Id}{(m.Item2.Vision ? " 👁" : string.Empty)}", true);
        }));

        // The local resolution's own answer, listed while it has a model.
        var (_, localLabel, localProblem, _) = TextModel("local");
        // The "local" entry is listed only when resolving it gives no problem.
        if (localProblem is null) choices.Add(("local", "💻 " + localLabel, false));

        // Chat's other local models: a chosen file is always the one the work
        // runs on, which the first entry does not promise.
        foreach (var model in RalrorexModels.Library().For(LibraryModelKind.Language))
        {
            // The configured model file is skipped, since the first entry or "local" already
            // stands for it.
            if (string.Equals(model.Path, Settings!.ModelPath, StringComparison.OrdinalIgnoreCase)) continue;
            choices.Add((FilePrefix + model.Path, "💻 " + model.Name + (ModelLibrary.FindProjector(model.Path) is not null ? " 👁" : string.Empty), false));
        }
        return choices;
    }

    /// <summary>The model a chosen value stands for, with its name and any reason there is none.</summary>
    public static (ITextProcessor? Processor, string Label, string? Problem, bool Online) TextModel(string choice)
    {
        if (choice?.StartsWith(OnlinePrefix, StringComparison.Ordinal) == true)
        {
            var id = choice[OnlinePrefix.Length..];
            var client = OnlineAi.Client(id);
            return client is null
                ? (null, string.Empty, OnlineAi.Problem(id), true)
                : (client, "☁ " + client.Name, null, true);
        }

        // Ralrorex X following Chat means Chat's own text AI: its online model
        // while one is configured, otherwise a local one.
        if (string.IsNullOrEmpty(choice))
        {
            var chat = OnlineAi.Client(Settings!.OnlineModel);
            if (chat is not null) return (chat, "☁ " + chat.Name, null, true);
        }

        // A local model chosen by name.
        if (choice?.StartsWith(FilePrefix, StringComparison.Ordinal) == true)
        {
            var path = choice[FilePrefix.Length..];
            var model = RalrorexModels.Library().For(LibraryModelKind.Language)
                .FirstOrDefault(m => string.Equals(m.Path, path, StringComparison.OrdinalIgnoreCase));
            // Only files still in the library are accepted, so a stale choice gives a problem
            // instead of loading an arbitrary path.
            if (model is not null) return (Seeing(model.Path), model.Name, null, false);
            return (null, string.Empty, "That model is no longer in the model library.", false);
        }

        // Both an empty choice without an online model and "local" end here: the configured file
        // first, then a Write engine.
        if (File.Exists(Settings!.ModelPath))
            return (Seeing(Settings.ModelPath), Path.GetFileNameWithoutExtension(Settings.ModelPath), null, false);

        // With no model file of its own, Ralrorex X takes Write's engine when
        // Write is running, and otherwise runs one itself.
        var engine = WriteModule.IsRunning ? WriteModule.Engine : _writeEngine ??= new WriteEngine(new WriteSettings());

        var resolved = engine.Resolve();
        return (resolved.Processor, resolved.Name, resolved.Problem, false);
    }

    /// <summary>The local model Ralrorex X loads itself, kept while its file and settings stay the same.</summary>
    private static LlamaTextProcessor Own(string path)
    {
        var gpu = RalrorexApp.GpuWanted;
        // Same reuse rule as the vision engine: any change to path, GPU wish or context size
        // rebuilds the model.
        var key = $"{path}|{gpu}|{Settings!.ContextSize}";
        if (_own is null || _ownKey != key)
        {
            _own?.Dispose();
            _own = new LlamaTextProcessor(path, gpu, 99, Settings.ContextSize, "Ralrorex X");
            _ownKey = key;
        }
        return _own;
    }

    /// <summary>
    /// The budget for a reply: a model Ralrorex X loaded itself gets the
    /// configured context, any other local model 4096, and online models
    /// the online budget.
    /// </summary>
    public static Budget BudgetFor(ITextProcessor processor, bool online)
    {
        if (!online)
        {
            // Models Ralrorex X loaded itself were built with the configured context, so they get all
            // of it; 4096 covers a local model whose context Ralrorex X did not set.
            return Budget.Local(processor == _own || processor is LocalVisionProcessor
                ? Settings!.ContextSize
                : 4096);
        }
        return Budget.Online;
    }

    /// <summary>
    /// Unloads Ralrorex X's own models once they have gone unused for longer
    /// than the setting allows.
    /// </summary>
    public static void UnloadIfIdle(int writeMinutes)
    {
        if (!IsRunning) return;
        // A setting of zero or less turns idle unloading off; Unload keeps the object, so the next
        // use can load it again.
        if (Settings!.UnloadAfterMinutes > 0 && _own is { IsLoaded: true } own
            && DateTime.UtcNow - own.LastUsedUtc > TimeSpan.FromMinutes(Settings.UnloadAfterMinutes))
        {
            own.Unload();
        }
        if (Settings.UnloadAfterMinutes > 0 && _ownVision is { IsLoaded: true } vision
            && DateTime.UtcNow - vision.LastUsedUtc > TimeSpan.FromMinutes(Settings.UnloadAfterMinutes))
        {
            vision.Unload();
        }
        // Write's borrowed engine is left to Write; only Ralrorex X's own copy is unloaded here.
        _writeEngine?.UnloadIfIdle(writeMinutes);
    }

    /// <summary>All of Ralrorex X's own models out of memory, for the tray's menu.</summary>
    public static void Unload()
    {
        _ownVision?.Unload();
        _own?.Unload();
        _writeEngine?.Unload();
    }

    public static bool ModelLoaded => _own is { IsLoaded: true };

    private static string HostFile => Path.Combine(_folder, Relay.HostName + ".json");

    private static string SettingsFile => Path.Combine(_folder, "settings.json");

    private static string _folder = string.Empty;
}
