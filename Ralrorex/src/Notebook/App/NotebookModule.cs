using System.IO;
using System.Windows.Threading;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Notebook.Core;
using Ralrorex.Shared;
using Ralrorex.Shell.Online;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Notebook.App;

/// <summary>
/// Notebook — sources, questions answered from them with numbered citations, and notes made
/// from them. It has no engine of its own: text comes from the online model the settings name,
/// otherwise from Write's engine. Nothing is loaded at start-up.
/// </summary>
internal static class NotebookModule
{
    private static string _folder = string.Empty;
    private static DispatcherTimer? _saveTimer;

    /// <summary>The Write engine Notebook keeps while Write isn't running.</summary>
    private static WriteEngine? _writeEngine;

    public static bool IsRunning => Settings is not null;

    public static NotebookSettings? Settings { get; private set; }

    public static NotebookStore? Store { get; private set; }

    private static string SettingsFile => Path.Combine(_folder, "settings.json");

    /// <returns>Always null: Notebook has no shortcut that could be taken.</returns>
    public static string? Start(RalrorexPaths paths)
    {
        _folder = Path.Combine(paths.Root, "notebook");
        Directory.CreateDirectory(_folder);
        Settings = JsonFile.LoadOrDefault(SettingsFile, () => new NotebookSettings());
        Store = new NotebookStore(Path.Combine(_folder, "notebooks"));

        // A burst of changes ends in one save 600 ms after the last one.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        Settings.PropertyChanged += (_, _) =>
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        };

        Log.Info("Notebook starting");
        return null;
    }

    public static void SaveNow()
    {
        _saveTimer?.Stop();
        if (!IsRunning) return;
        try { JsonFile.Save(SettingsFile, Settings); }
        catch (Exception e) { Log.Warn("Saving Notebook settings failed", e); }
    }

    public static void Stop()
    {
        SaveNow();
        _writeEngine?.Dispose();
        _writeEngine = null;
        Settings = null;
    }

    public static void Unload() => _writeEngine?.Unload();

    /// <summary>Only the Write engine Notebook keeps for itself; a running Write looks after its own.</summary>
    public static void UnloadIfIdle(int writeMinutes) => _writeEngine?.UnloadIfIdle(writeMinutes);

    /// <summary>The online model the settings name; otherwise whichever model Write's engine resolves.</summary>
    public static (ITextProcessor? Model, string Name, string? Problem) TextModel()
    {
        if (OnlineAi.Client(Settings!.OnlineModel) is { } online) return (online, "☁ " + online.Name, null);
        var write = WriteModule.IsRunning ? WriteModule.Engine : _writeEngine ??= new WriteEngine(new WriteSettings());
        var model = write.Resolve();
        return (model.Processor, model.Name, model.Problem);
    }

    /// <summary>What NotebookAssistant asks the text model through: a system and a user text.</summary>
    public static async Task<string> CompleteAsync(string system, string user, CancellationToken ct)
    {
        var (model, _, problem) = TextModel();
        if (model is null)
            throw new InvalidOperationException(problem ?? "No AI model is available. Choose one under Notebook or Write.");
        var prompt = new LlmPrompt([new LlmMessage("system", system), new LlmMessage("user", user)], 2000, 0.3);
        var answer = await Task.Run(() => model.CompleteAsync(prompt, ct), ct);
        return LlmOutputSanitizer.Sanitize(answer);
    }
}
