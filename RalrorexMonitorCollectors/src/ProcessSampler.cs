/*
 * Samples CPU, memory, disk I/O and handle counts for a chosen set of PIDs. It keeps one open
 * query handle per process between calls, so each rate is the difference of cumulative counters
 * divided by elapsed time. Sample filters the process table down to the requested PIDs and
 * releases handles for processes no longer listed. It opens handles for new processes and records
 * PIDs it could not open, which DeniedCount exposes. CreationTime answers from the tracked handles
 * or from a separate cache, and PruneCache trims that cache against a fresh table.
 */
using Microsoft.Win32.SafeHandles;
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Calc;
using Ralrorex.Monitor.Core.Processes;

namespace Ralrorex.Monitor.Collectors;

public sealed class ProcessSampler : IDisposable
{
    private const uint QueryLimitedInformation = 0x1000;

    /// <summary>
    /// Exit code that GetExitCodeProcess reports while a process is still running.
    /// </summary>
    private const uint StillActive = 259;

    private readonly Dictionary<int, Tracked> _tracked = [];

    private readonly Dictionary<int, long> _creationCache = [];

    private readonly HashSet<int> _denied = [];

    private readonly int _processors = Environment.ProcessorCount;

    /// <summary>
    /// Probed once, when the type is initialized, and shared by every instance.
    /// </summary>
    private static readonly bool Ex2Supported = ProbeEx2();

    public int DeniedCount => _denied.Count;

    public List<ProcessReading> Sample(IReadOnlySet<int> pids, IReadOnlyList<ProcessEntry> table)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var byPid = new Dictionary<int, ProcessEntry>(pids.Count);

        foreach (var entry in table)
        {
            if (pids.Contains(entry.Pid))
            {
                byPid[entry.Pid] = entry;
            }
        }

        // The keys are copied with ToList because Untrack removes entries from _tracked during the
        // loop.
        foreach (var gone in _tracked.Keys.Where(p => !byPid.ContainsKey(p)).ToList())
        {
            Untrack(gone);
        }

        // Rebuilt on each call, so DeniedCount reflects only the most recent Sample.
        _denied.Clear();

        var readings = new List<ProcessReading>(byPid.Count);
        foreach (var (pid, entry) in byPid)
        {
            var tracked = GetOrOpen(pid);
            if (tracked is null)
            {
                _denied.Add(pid);
                continue;
            }

            // A tracked process that has exited is dropped. If its PID is still requested later, a
            // new handle is opened on that later call.
            if (!Kernel32.GetExitCodeProcess(tracked.Handle, out var exit) || exit != StillActive)
            {
                Untrack(pid);
                continue;
            }

            readings.Add(Read(tracked, entry, now));
        }

        return readings;
    }

    public long? CreationTime(int pid)
    {
        if (_tracked.TryGetValue(pid, out var tracked))
        {
            return tracked.Created;
        }

        if (_creationCache.TryGetValue(pid, out var cached))
        {
            return cached;
        }

        // The handle is closed on return; only the creation time is kept.
        using var handle = Kernel32.OpenProcess(QueryLimitedInformation, inheritHandle: false, pid);
        if (handle.IsInvalid || !Kernel32.GetProcessTimes(handle, out var created, out _, out _, out _))
        {
            return null;
        }

        // The entry stays until PruneCache finds the PID missing from a table.
        _creationCache[pid] = created;
        return created;
    }

    public void PruneCache(IReadOnlyList<ProcessEntry> table)
    {
        if (_creationCache.Count == 0)
        {
            return;
        }

        var alive = table.Select(e => e.Pid).ToHashSet();
        foreach (var stale in _creationCache.Keys.Where(p => !alive.Contains(p)).ToList())
        {
            _creationCache.Remove(stale);
        }
    }

    private Tracked? GetOrOpen(int pid)
    {
        if (_tracked.TryGetValue(pid, out var existing))
        {
            return existing;
        }

        var handle = Kernel32.OpenProcess(QueryLimitedInformation, inheritHandle: false, pid);
        if (handle.IsInvalid || !Kernel32.GetProcessTimes(handle, out var created, out _, out _, out _))
        {
            // Open succeeded but the times query failed, so the handle is released here rather
            // than left unowned.
            handle.Dispose();
            return null;
        }

        var tracked = new Tracked(handle, created);
        _tracked[pid] = tracked;
        return tracked;
    }

    /// <summary>
    /// The first reading of a process only stores its baseline and reports zero CPU and disk rates.
    /// Later readings use the difference from the stored counters.
    /// </summary>
    private ProcessReading Read(Tracked t, ProcessEntry entry, long now)
    {
        double cpuPercent = 0;
        double readBps = 0;
        double writeBps = 0;

        Kernel32.GetProcessTimes(t.Handle, out _, out _, out var kernel, out var user);
        var cpuTime = kernel + user;

        Kernel32.GetProcessIoCounters(t.Handle, out var io);

        if (t.HasPrevious)
        {
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(t.Timestamp, now);
            // This guard skips the rates when no time has passed, which avoids a division by zero.
            if (elapsed > TimeSpan.Zero)
            {
                // CPU time from GetProcessTimes and TimeSpan ticks are both in 100-nanosecond
                // units, so the two values are compared in the same unit.
                cpuPercent = CpuUsage.Percent(cpuTime - t.CpuTime, elapsed.Ticks, _processors);

                // If a counter is lower than the stored value, the delta is clamped to zero
                // instead of wrapping the unsigned subtraction. For example, a read counter going
                // from 1,000,000 to 3,000,000 over 2 s gives 1,000,000 bytes per second.
                var readDelta = io.ReadTransferCount >= t.ReadBytes ? io.ReadTransferCount - t.ReadBytes : 0UL;
                var writeDelta = io.WriteTransferCount >= t.WriteBytes ? io.WriteTransferCount - t.WriteBytes : 0UL;
                readBps = readDelta / elapsed.TotalSeconds;
                writeBps = writeDelta / elapsed.TotalSeconds;
            }
        }

        // The baseline is updated even when no rate was computed, so the next call has a starting
        // point.
        t.CpuTime = cpuTime;
        t.ReadBytes = io.ReadTransferCount;
        t.WriteBytes = io.WriteTransferCount;
        t.Timestamp = now;
        t.HasPrevious = true;

        var (privateWorkingSet, privateBytes, workingSet) = ReadMemory(t.Handle);
        Kernel32.GetProcessHandleCount(t.Handle, out var handles);

        return new ProcessReading(
            entry.Pid,
            entry.Name,
            cpuPercent,
            privateWorkingSet,
            privateBytes,
            workingSet,
            readBps,
            writeBps,
            (int)handles,
            entry.Threads);
    }

    /// <summary>
    /// Returns zeros when the query fails. Without Ex2 support, the first slot is filled from the
    /// full working set.
    /// </summary>
    private (long PrivateWorkingSet, long PrivateBytes, long WorkingSet) ReadMemory(SafeProcessHandle handle)
    {
        if (Ex2Supported)
        {
            if (!Psapi.GetProcessMemoryInfo(handle, out var counters, Psapi.SizeEx2))
            {
                return (0, 0, 0);
            }

            return (
                (long)counters.PrivateWorkingSetSize,
                (long)counters.PrivateUsage,
                (long)counters.WorkingSetSize);
        }

        if (!Psapi.GetProcessMemoryInfo(handle, out var legacy, Psapi.SizeEx))
        {
            return (0, 0, 0);
        }

        return ((long)legacy.WorkingSetSize, (long)legacy.PrivateUsage, (long)legacy.WorkingSetSize);
    }

    /// <summary>
    /// Queries the current process with the Ex2 size; success means this system accepts the larger
    /// counters layout.
    /// </summary>
    private static bool ProbeEx2()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        return Psapi.GetProcessMemoryInfo(self.SafeHandle, out _, Psapi.SizeEx2);
    }

    private void Untrack(int pid)
    {
        if (_tracked.Remove(pid, out var tracked))
        {
            tracked.Handle.Dispose();
        }
    }

    public void Dispose()
    {
        foreach (var tracked in _tracked.Values)
        {
            tracked.Handle.Dispose();
        }

        _tracked.Clear();
    }

    /// <summary>
    /// Holds the open handle and the previous cumulative counters and timestamp for one process.
    /// </summary>
    private sealed class Tracked(SafeProcessHandle handle, long created)
    {
        public SafeProcessHandle Handle { get; } = handle;

        public long Created { get; } = created;

        public long CpuTime;

        public ulong ReadBytes;

        public ulong WriteBytes;

        public long Timestamp;

        public bool HasPrevious;
    }
}
