using Ralrorex.Shared;

namespace Ralrorex.Write.Core;

/// <summary>
/// The writing history, newest first, kept in one JSON file. Safe to use from any thread;
/// <see cref="Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class WriteHistory(string file)
{
    private readonly object _lock = new();
    private readonly List<WriteHistoryEntry> _entries = JsonFile.LoadOrDefault(file, () => new List<WriteHistoryEntry>());

    public event Action? Changed;

    /// <summary>Adds <paramref name="entry"/> at the top and drops the oldest beyond <paramref name="limit"/>.</summary>
    public void Add(WriteHistoryEntry entry, int limit)
    {
        lock (_lock)
        {
            _entries.Insert(0, entry);
            var keep = Math.Max(limit, 1);
            if (_entries.Count > keep) _entries.RemoveRange(keep, _entries.Count - keep);
            Save();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<WriteHistoryEntry> Snapshot()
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
        try { JsonFile.Save(file, _entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("Saving the writing history failed", ex); }
    }
}
