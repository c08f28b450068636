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
/// is kept. Safe to use from any thread; <see cref="Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _file;
    private readonly string _images;
    private readonly object _lock = new();
    private readonly List<HistoryEntry> _entries;

    public HistoryStore(AppPaths paths)
    {
        _file = paths.HistoryFile;
        _images = paths.HistoryImagesDir;
        _entries = JsonFile.LoadOrDefault(_file, () => new List<HistoryEntry>());
    }

    public event Action? Changed;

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
        lock (_lock)
        {
            if (keepImage && job.ImagePng.Length > 0)
            {
                try
                {
                    Directory.CreateDirectory(_images);
                    File.WriteAllBytes(ImagePath(entry), job.ImagePng);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Saving the snap image failed", ex); }
            }
            _entries.Insert(0, entry);
            var keep = Math.Max(limit, 1);
            if (_entries.Count > keep)
            {
                foreach (var old in _entries.Skip(keep)) DeleteImage(old);
                _entries.RemoveRange(keep, _entries.Count - keep);
            }
            Save();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<HistoryEntry> Snapshot()
    {
        lock (_lock) return _entries.ToList();
    }

    /// <summary>Where the entry's image is, or would be; the file exists only when the image was kept.</summary>
    public string ImagePath(HistoryEntry entry) => Path.Combine(_images, entry.Id + ".png");

    public void Remove(string id)
    {
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;
            _entries.Remove(entry);
            DeleteImage(entry);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Empties the history and deletes its images.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            foreach (var entry in _entries) DeleteImage(entry);
            _entries.Clear();
            Save();
        }
        Changed?.Invoke();
    }

    private void DeleteImage(HistoryEntry entry)
    {
        try { File.Delete(ImagePath(entry)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Deleting a snap image failed", ex); }
    }

    private void Save()
    {
        try { JsonFile.Save(_file, _entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("Saving the snap history failed", ex); }
    }
}
