using Ralrorex.Flow.Core.Models;
using Ralrorex.Shared.Models;
using Ralrorex.Snap.Core.Infrastructure;

namespace Ralrorex.Snap.Core.Models;

/// <summary>A vision model that can be downloaded: its weights and the projector that lets it see, each a direct file address.</summary>
public sealed record VisionModel(
    string Name, string Folder, string ModelUrl, string ProjectorUrl,
    string SizeText, string Description, string License, bool Recommended = false);

/// <summary>The vision models the models page offers.</summary>
public static class ModelCatalog
{
    public static IReadOnlyList<VisionModel> Vision { get; } =
    [
        new("Qwen3-VL 4B (Q8)", "qwen3-vl-4b",
            "https://huggingface.co/Qwen/Qwen3-VL-4B-Instruct-GGUF/resolve/main/Qwen3VL-4B-Instruct-Q8_0.gguf",
            "https://huggingface.co/Qwen/Qwen3-VL-4B-Instruct-GGUF/resolve/main/mmproj-Qwen3VL-4B-Instruct-F16.gguf",
            "5.1 GB", "Reads Arabic, tables and small print reliably; writes image prompts", "Apache 2.0", Recommended: true),
        new("Qwen2.5-VL 7B (Q4_K_M)", "qwen2.5-vl-7b",
            "https://huggingface.co/ggml-org/Qwen2.5-VL-7B-Instruct-GGUF/resolve/main/Qwen2.5-VL-7B-Instruct-Q4_K_M.gguf",
            "https://huggingface.co/ggml-org/Qwen2.5-VL-7B-Instruct-GGUF/resolve/main/mmproj-Qwen2.5-VL-7B-Instruct-f16.gguf",
            "6.0 GB", "Larger; for GPUs with 12 GB or more", "Apache 2.0"),
        new("Gemma 3 4B (Q4_K_M)", "gemma-3-4b",
            "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/gemma-3-4b-it-Q4_K_M.gguf",
            "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/mmproj-model-f16.gguf",
            "3.3 GB", "Small and quick; good descriptions, weaker Arabic", "Gemma Terms of Use"),
    ];
}

/// <summary>
/// Where a catalogue model goes on disk (a folder of its own under the vision models folder), and
/// its download: the weights, then the projector, each through the shared resumable
/// <see cref="ModelDownload"/>, so a cancelled or broken download resumes from its ".part" file.
/// </summary>
public static class ModelDownloader
{
    private static string Folder(VisionModel model, AppPaths paths) => Path.Combine(paths.VisionModelsDir, model.Folder);

    public static string MainPath(VisionModel model, AppPaths paths) => Path.Combine(Folder(model, paths), ModelDownload.FileName(model.ModelUrl));

    public static string ProjectorPath(VisionModel model, AppPaths paths) => Path.Combine(Folder(model, paths), ModelDownload.FileName(model.ProjectorUrl));

    public static bool IsDownloaded(VisionModel model, AppPaths paths) =>
        File.Exists(MainPath(model, paths)) && File.Exists(ProjectorPath(model, paths));

    /// <summary>Part of the model is here: a ".part" file, or one of the two files.</summary>
    public static bool HasPartialDownload(VisionModel model, AppPaths paths) =>
        !IsDownloaded(model, paths)
        && (File.Exists(MainPath(model, paths)) || File.Exists(ProjectorPath(model, paths))
            || File.Exists(MainPath(model, paths) + ".part") || File.Exists(ProjectorPath(model, paths) + ".part"));

    /// <summary>Downloads what is not here yet; progress counts both files.</summary>
    public static async Task DownloadAsync(VisionModel model, AppPaths paths, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var folder = Folder(model, paths);
        long first = 0;
        var main = await ModelDownload.DownloadAsync(model.ModelUrl, folder,
            new Relay(p => { first = p.Total; progress?.Report(new DownloadProgress(p.Received, p.Total)); }), ct).ConfigureAwait(false);
        // A weights file that was already here reports nothing; its size is counted as done.
        if (first == 0) first = new FileInfo(main).Length;
        await ModelDownload.DownloadAsync(model.ProjectorUrl, folder,
            new Relay(p => progress?.Report(new DownloadProgress(first + p.Received, first + p.Total))), ct).ConfigureAwait(false);
    }

    /// <summary>Deletes both files and any partial ones; throws IOException while a file is in use.</summary>
    public static void Delete(VisionModel model, AppPaths paths)
    {
        foreach (var file in new[] { MainPath(model, paths), ProjectorPath(model, paths) })
        {
            File.Delete(file);
            File.Delete(file + ".part");
        }
        var folder = Folder(model, paths);
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    /// <summary>Reports on the caller's thread of choice: the shared download reports from its own.</summary>
    private sealed class Relay(Action<(long Received, long Total)> report) : IProgress<(long Received, long Total)>
    {
        public void Report((long Received, long Total) value) => report(value);
    }
}
