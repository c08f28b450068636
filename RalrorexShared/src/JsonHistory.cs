namespace Ralrorex.Shared;

/// <summary>
/// A history, newest first, kept in one JSON file; entries are told apart by the id that
/// <paramref name="idOf"/> reads. Safe to use from any thread; <see cref="Changed"/> fires on the
/// thread that made the change. <paramref name="name"/> names the history in the log.
/// </summary>
public class JsonHistory<T>(string file, Func<T, string> idOf, string name)
{
    private readonly object _lock = new();
    private readonly List<T> _entries = JsonFile.LoadOrDefault(file, () => new List<T>());

    public event Action? Changed;

    /// <summary>Adds <paramref name="entry"/> at the top and drops the oldest beyond <paramref name="limit"/>.</summary>
    public void Add(T entry, int limit)
    {
        lock (_lock)
        {
            _entries.Insert(0, entry);
            var keep = Math.Max(limit, 1);
            if (_entries.Count > keep)
            {
                foreach (var old in _entries.Skip(keep)) Dropped(old);
                _entries.RemoveRange(keep, _entries.Count - keep);
            }
            Save();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<T> Snapshot()
    {
        lock (_lock) return _entries.ToList();
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var gone = _entries.FindAll(e => idOf(e) == id);
            if (gone.Count == 0) return;
            _entries.RemoveAll(e => idOf(e) == id);
            foreach (var entry in gone) Dropped(entry);
            Save();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_lock)
        {
            foreach (var entry in _entries) Dropped(entry);
            _entries.Clear();
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Called, under the history's lock, for each entry that leaves it (dropped, removed or cleared).</summary>
    protected virtual void Dropped(T entry) { }

    private void Save()
    {
        try { JsonFile.Save(file, _entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error($"Saving the {name} failed", ex); }
    }
}
