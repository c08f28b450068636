namespace Ralrorex.Flow.Core.Infrastructure;

/// <summary>
/// Where Talk Flow keeps its files: its own folder for settings, dictionary, history and prompts,
/// and the shared models folder, in which speech folders are told apart by name.
/// </summary>
public sealed class AppPaths(string flowDir, string modelsDir, string logsDir) : ModulePaths(flowDir, modelsDir, logsDir)
{
    public string DictionaryFile => Path.Combine(DataDir, "dictionary.json");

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
