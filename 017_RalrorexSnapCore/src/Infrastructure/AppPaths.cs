namespace Ralrorex.Snap.Core.Infrastructure;

/// <summary>
/// Where Snap keeps its files: its own folder for settings, history, the history's images and
/// prompts, and the shared models folder, where vision models have a folder of their own.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string snapDir, string modelsDir, string logsDir)
    {
        DataDir = snapDir;
        ModelsDir = modelsDir;
        LogsDir = logsDir;
    }

    public string DataDir { get; }
    public string ModelsDir { get; }
    public string LogsDir { get; }

    public string SettingsFile => Path.Combine(DataDir, "settings.json");
    public string HistoryFile => Path.Combine(DataDir, "history.json");

    /// <summary>The snap images kept with the history, one PNG an entry.</summary>
    public string HistoryImagesDir => Path.Combine(DataDir, "images");

    /// <summary>User prompt files; every *.json here is laid over the built-in prompts.</summary>
    public string PromptsDir => Path.Combine(DataDir, "prompts");

    public string VisionModelsDir => Path.Combine(ModelsDir, "vision");

    public void EnsureCreated()
    {
        foreach (var dir in new[] { DataDir, LogsDir, HistoryImagesDir, PromptsDir, VisionModelsDir })
            Directory.CreateDirectory(dir);
    }
}
