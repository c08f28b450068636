using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.History;

/// <summary>
/// The dictation history, newest first, kept in one JSON file. Safe to use from any thread;
/// <see cref="Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _file;
    private readonly object _lock = new();
    private readonly List<HistoryEntry> _entries;

    public HistoryStore(AppPaths paths)
    {
        _file = paths.HistoryFile;
        _entries = JsonFile.LoadOrDefault(_file, () => new List<HistoryEntry>());
    }

    public event Action? Changed;

    /// <summary>Adds <paramref name="entry"/> at the top and drops the oldest beyond <paramref name="limit"/>.</summary>
    public void Add(HistoryEntry entry, int limit)
    {
        lock (_lock)
        {
            _entries.Insert(0, entry);
            if (_entries.Count > Math.Max(limit, 1)) _entries.RemoveRange(Math.Max(limit, 1), _entries.Count - Math.Max(limit, 1));
            Save();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<HistoryEntry> Snapshot()
    {
        lock (_lock) return _entries.ToList();
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(e => e.Id == id) == 0) return;
            Save();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
        Changed?.Invoke();
    }

    private void Save()
    {
        try { JsonFile.Save(_file, _entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("Saving the history failed", ex); }
    }
}
