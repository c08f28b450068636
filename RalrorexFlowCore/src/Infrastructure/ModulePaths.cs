namespace Ralrorex.Flow.Core.Infrastructure;

/// <summary>
/// Where a module keeps its files: its own folder for settings, history and prompts, beside the
/// shared models and logs folders.
/// </summary>
public abstract class ModulePaths(string dataDir, string modelsDir, string logsDir)
{
    public string DataDir { get; } = dataDir;
    public string ModelsDir { get; } = modelsDir;
    public string LogsDir { get; } = logsDir;

    public string SettingsFile => Path.Combine(DataDir, "settings.json");
    public string HistoryFile => Path.Combine(DataDir, "history.json");

    /// <summary>User prompt files; every *.json here is laid over the built-in prompts.</summary>
    public string PromptsDir => Path.Combine(DataDir, "prompts");
}
