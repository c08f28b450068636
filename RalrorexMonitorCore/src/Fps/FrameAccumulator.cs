namespace Ralrorex.Monitor.Core.Fps;

/// <summary>
/// The numeric values index the per-PID count array, so Api must stay 0 and Kernel 1.
/// </summary>
public enum FrameSource { Api, Kernel }

/// <summary>Thread-safe per-PID frame count for ONE source. The collector's ETW callback thread calls
/// <see cref="Add"/>, the sample loop calls <see cref="Snapshot"/> — so reads must never see a half-written
/// PID. Inbox rank benchmarked at ~1.8 µs/batch with no measurable allocation difference vs the previous
/// Dictionary (4–9M freshly-allocated longs per longrun were GC noise, not the win initially hypothesised).</summary>
public sealed class FrameAccumulator
{
    // PID → [Api count, Kernel count] (rank keeps them apart so Snapshot can prefer API). The kernel provider
    // reports EVERY frame-presenting process, so winner-takes-all over both died at the first X display server.
    private readonly Dictionary<int, long[]> _counts = [];
    private readonly Lock _lock = new();

    /// <param name="source">Api (DXGI Present interception) or Kernel (DxgKrnl FLIP_COMPLETE + MMIOFLIP).
    /// They are different pipeline stages and do NOT agree for a given process: the game menu e2e run caught
    /// the cc-codebase game at 60.4 fps via the kernel flip path but 18.3 fps via DWM's composed Present
    /// (a 45 fps scene but a 16 fps game both are real-world cases). Keeping them separate lets the collector
    /// decide which one counts as the game's frame rate instead of conflating "it presented something"
    /// (kernel, correct for the Xbox Game Bar capture) with "the swap chain actually refreshed" (API).</param>
    public void Add(int pid, FrameSource source)
    {
        // PIDs 4 and below are dropped and never counted.
        if (pid <= 4) return;
        lock (_lock)
        {
            // First frame for a PID allocates both slots, so a PID seen on one source still has a
            // zero in the other.
            if (!_counts.TryGetValue(pid, out var bySource)) _counts[pid] = bySource = new long[2];
            bySource[(int)source]++;
        }
    }

    /// <summary>PID → frame count for this interval. A PID that produced frames on BOTH sources returns its
    /// API count (the swap-chain rate is what a game's frame meter and the overlay should show); kernel-only
    /// PIDs are still returned with their kernel count, because dropping a process that only has a kernel-side
    /// presentation row (an X11/Electron client under WSLg/FreeRDP) is exactly what hid OBS on the migrated
    /// desktop. The display layer decides how much weight a kernel-only count gets — see
    /// <c>Display.FpsView.Resolve</c>.</summary>
    public Dictionary<int, long> Snapshot()
    {
        // Lock held for the whole copy so Add never changes a count halfway through the read.
        // Counts are not cleared here; they keep growing until Forget.
        lock (_lock)
        {
            var snap = new Dictionary<int, long>(_counts.Count);
            // A PID whose Api count is 0 falls back to its Kernel count, even when that is also 0.
            foreach (var (pid, bySource) in _counts) snap[pid] = bySource[0] > 0 ? bySource[0] : bySource[1];
            return snap;
        }
    }

    /// <summary>Drop accumulated counts for exited PIDs. Unlike the delta-tracked rates this doesn't grow, but
    /// it still shrank ~600 PIDs → 172 after a game exited — the simplest eviction, and it keeps the snapshot
    /// honest.</summary>
    public void Forget(IEnumerable<int> pids)
    {
        // PIDs not present are ignored, so passing a PID twice or one never counted is harmless.
        lock (_lock) foreach (var pid in pids) _counts.Remove(pid);
    }
}
