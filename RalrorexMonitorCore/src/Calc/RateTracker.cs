namespace Ralrorex.Monitor.Core.Calc;

/// <summary>Turns cumulative counters (CPU ticks, disk bytes) into per-interval deltas, keyed per process.
/// A counter can legitimately go backwards when a key reappears (PID reuse) — that reads as 0, not a negative.</summary>
public sealed class RateTracker<TKey> where TKey : notnull
{
    private readonly Dictionary<TKey, long> _previous = [];
    private readonly HashSet<TKey> _seen = [];

    /// <summary>
    /// The first sight of a key returns 0 and only records a baseline.
    /// </summary>
    public long Delta(TKey key, long total)
    {
        _seen.Add(key);
        if (!_previous.TryGetValue(key, out var previous))
        {
            _previous[key] = total;
            return 0;
        }
        _previous[key] = total;
        // A counter that went backwards reports 0 for this interval and becomes the new baseline.
        return total >= previous ? total - previous : 0;
    }

    /// <summary>Drop tracked state for keys not seen since the last sweep — exited PIDs. Without this the
    /// dictionary only grew across games (observed: 4,090 → 13,321 entries over 647 flat samples, ~1 MB/day).
    /// Call once per collector tick, after collecting; a brand-new process is not "swept" because it was
    /// added to <c>_seen</c> by its own first <see cref="Delta"/> this tick.</summary>
    public void Sweep()
    {
        // Equal counts imply no stale keys, because every seen key was also stored by Delta.
        if (_previous.Count != _seen.Count) // steady state (nothing new, nothing exited) skips the scan entirely
            foreach (var gone in _previous.Keys.Where(k => !_seen.Contains(k)).ToList()) _previous.Remove(gone);
        // Clearing starts the next tick's tracking; a key missed for a single tick is dropped and
        // restarts at 0.
        _seen.Clear();
    }

    public void Reset()
    {
        _previous.Clear();
        _seen.Clear();
    }
}
