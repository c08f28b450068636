using Ralrorex.Shared;
using Ralrorex.Snap.Core.Infrastructure;
using Ralrorex.Snap.Core.Jobs;

namespace Ralrorex.Snap.Core.History;

/// <summary>One finished snap job, as the history shows it.</summary>
public sealed class HistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; set; } = DateTime.Now;
    /// <summary>The result, or the error of a failed job.</summary>
    public string Text { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    public string Engine { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool Failed { get; set; }
}

/// <summary>
/// The snap history, newest first, in one JSON file, with each entry's image beside it when it
/// is kept. Safe to use from any thread; <see cref="JsonHistory{T}.Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class HistoryStore(AppPaths paths) : JsonHistory<HistoryEntry>(paths.HistoryFile, e => e.Id, "snap history")
{
    private readonly string _images = paths.HistoryImagesDir;

    /// <summary>Stores <paramref name="job"/> at the top, with its image when <paramref name="keepImage"/>, and drops the oldest beyond <paramref name="limit"/>.</summary>
    public void Add(SnapJob job, bool keepImage, int limit)
    {
        var failed = job.Status != JobStatus.Done;
        var entry = new HistoryEntry
        {
            Id = job.Id,
            Timestamp = job.Timestamp,
            Text = failed ? job.Error ?? string.Empty : job.Result,
            ActionLabel = SnapJob.ActionLabel(job.Action),
            Engine = job.Engine,
            DurationMs = job.DurationMs,
            Failed = failed,
        };
        if (keepImage && job.ImagePng.Length > 0)
        {
            try
            {
                Directory.CreateDirectory(_images);
                File.WriteAllBytes(ImagePath(entry), job.ImagePng);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Saving the snap image failed", ex); }
        }
        Add(entry, limit);
    }

    /// <summary>Where the entry's image is, or would be; the file exists only when the image was kept.</summary>
    public string ImagePath(HistoryEntry entry) => Path.Combine(_images, entry.Id + ".png");

    /// <summary>An entry that leaves the history takes its image with it.</summary>
    protected override void Dropped(HistoryEntry entry)
    {
        try { File.Delete(ImagePath(entry)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Deleting a snap image failed", ex); }
    }
}
