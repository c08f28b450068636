using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Shared.Models;

namespace Ralrorex.Flow.Core.Models;

/// <summary>How much of a download has arrived.</summary>
public readonly record struct DownloadProgress(long Received, long Total)
{
    public double Fraction => Total > 0 ? Math.Clamp((double)Received / Total, 0, 1) : 0;
}

/// <summary>
/// Where a catalogue model goes on disk, and its download, which the shared resumable
/// <see cref="ModelDownload"/> does: an interrupted download leaves a ".part" file that the next
/// attempt resumes.
/// </summary>
public static class ModelDownloader
{
    public static string TargetPath(CatalogModel model, AppPaths paths) =>
        Path.Combine(model.Kind == ModelKind.Speech ? paths.WhisperModelsDir : paths.LlmModelsDir, model.FileName);

    public static bool IsDownloaded(CatalogModel model, AppPaths paths) => File.Exists(TargetPath(model, paths));

    /// <summary>Downloads the model unless it is there already; returns its path.</summary>
    public static async Task<string> DownloadAsync(CatalogModel model, AppPaths paths, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var target = TargetPath(model, paths);
        if (File.Exists(target)) return target;
        var folder = Path.GetDirectoryName(target)!;
        var file = await ModelDownload.DownloadAsync(model.Url, folder,
            progress is null ? null : new Relay(progress, model.SizeBytes), ct).ConfigureAwait(false);
        // The shared download names the file after the URL; the catalogue's name is the one looked for.
        if (!string.Equals(file, target, StringComparison.OrdinalIgnoreCase)) File.Move(file, target, overwrite: true);
        return target;
    }

    /// <summary>Passes byte counts on as they come, with the catalogue size when the server gives none.</summary>
    private sealed class Relay(IProgress<DownloadProgress> inner, long expected) : IProgress<(long Received, long Total)>
    {
        public void Report((long Received, long Total) value) =>
            inner.Report(new DownloadProgress(value.Received, value.Total > 0 ? value.Total : expected));
    }
}
