using Ralrorex.Flow.Core.Infrastructure;

namespace Ralrorex.Snap.Core.Infrastructure;

/// <summary>
/// Where Snap keeps its files: its own folder for settings, history, the history's images and
/// prompts, and the shared models folder, where vision models have a folder of their own.
/// </summary>
public sealed class AppPaths(string snapDir, string modelsDir, string logsDir) : ModulePaths(snapDir, modelsDir, logsDir)
{
    /// <summary>The snap images kept with the history, one PNG an entry.</summary>
    public string HistoryImagesDir => Path.Combine(DataDir, "images");

    public string VisionModelsDir => Path.Combine(ModelsDir, "vision");

    public void EnsureCreated()
    {
        foreach (var dir in new[] { DataDir, LogsDir, HistoryImagesDir, PromptsDir, VisionModelsDir })
            Directory.CreateDirectory(dir);
    }
}
