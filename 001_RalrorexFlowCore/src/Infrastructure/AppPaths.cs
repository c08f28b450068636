namespace Ralrorex.Flow.Core.Infrastructure;

/// <summary>
/// Where Talk Flow keeps its files: its own folder for settings, dictionary, history and prompts,
/// and the shared models folder, in which speech folders are told apart by name.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string flowDir, string modelsDir, string logsDir)
    {
        DataDir = flowDir;
        ModelsDir = modelsDir;
        LogsDir = logsDir;
    }

    public string DataDir { get; }
    public string ModelsDir { get; }
    public string LogsDir { get; }

    public string SettingsFile => Path.Combine(DataDir, "settings.json");
    public string DictionaryFile => Path.Combine(DataDir, "dictionary.json");
    public string HistoryFile => Path.Combine(DataDir, "history.json");

    /// <summary>User prompt files; every *.json here is layered over the built-in prompts.</summary>
    public string PromptsDir => Path.Combine(DataDir, "prompts");

    public string WhisperModelsDir => Path.Combine(ModelsDir, "whisper");
    public string LlmModelsDir => Path.Combine(ModelsDir, "llm");

    /// <summary>The model library counts everything under "speech" and "speech-engine*" as speech.</summary>
    public string SpeechModelsDir => Path.Combine(ModelsDir, "speech");
    public string SpeechEngineDir => Path.Combine(ModelsDir, "speech-engine");

    public void EnsureCreated()
    {
        foreach (var dir in new[] { DataDir, LogsDir, PromptsDir, WhisperModelsDir, LlmModelsDir })
            Directory.CreateDirectory(dir);
    }
}
