using System.Diagnostics;
using System.Runtime.InteropServices;
using Ralrorex.Monitor.Core.Calc;
using Ralrorex.Monitor.Core.Fps;
using Ralrorex.Monitor.Core.Gpu;
using Ralrorex.Monitor.Core.Metrics;
using Ralrorex.Monitor.Core.Processes;

namespace Ralrorex.Monitor.Collectors;

/// <summary>
/// What the user wants to watch. <see cref="FollowForeground"/> tracks the focused app —
/// watching whatever you play beats guessing its process name. <see cref="AllInstances"/>
/// aggregates every live process with that name — launchers spawn several.
/// </summary>
public sealed record TargetSpec(string Name, int? Pid, bool AllInstances, bool FollowForeground = false)
{
    public static TargetSpec Foreground { get; } = new("Program in front", null, false, FollowForeground: true);
}

/// <summary>
/// One sample per interval (a second by default). Subscribers get a fresh <see cref="MonitorSnapshot"/>
/// on <see cref="SnapshotReady"/> from a background thread.
/// </summary>
public sealed class MonitorEngine : IDisposable
{
    private readonly ProcessSampler _processes = new();
    private readonly ProcessSampler _self = new(); // Monitor's own

    private readonly GpuSampler _gpu = new();

    /// <summary>NVIDIA telemetry, refreshed every other tick.</summary>
    private readonly GpuTelemetrySampler _telemetry = new();

    public NetworkMonitor Network { get; } = new();
    public FpsMonitor Fps { get; } = new();

    private readonly RateTracker<(int Pid, int Counter)> _netRates = new();

    private readonly Lock _lock = new();
    private readonly int _ownPid = Environment.ProcessId;
    private CancellationTokenSource? _cts;
    private PeriodicTimer? _timer;
    private TargetSpec? _target;
    private bool _includeChildren = true;
    private bool _autoReattach = true;
    private TimeSpan _interval = TimeSpan.FromSeconds(1);

    // Continuity of "the same app" in single-instance mode: a PID can be reused.
    private int? _currentPid;
    private long? _currentCreated;
    private bool _resetRates;
    private IReadOnlyList<GpuTelemetry> _lastTelemetry = [];
    private readonly FpsMeter _fpsMeter = new();
    private long _lastTick;               // Stopwatch ticks
    private int _tickCount;
    private string? _currentName;          // Of the follow-foreground app
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public event Action<MonitorSnapshot>? SnapshotReady;

    public bool GpuCountersAvailable => _gpu.IsAvailable;
    public bool NvidiaTelemetryAvailable => _telemetry.IsAvailable;

    public void Start()
    {
        PeriodicTimer timer;
        CancellationToken ct;

        lock (_lock)
        {
            // A second Start while running does nothing, so only one loop ever runs.
            if (_cts is not null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            _timer = new PeriodicTimer(_interval);
            ct = _cts.Token;
            timer = _timer;

            // The loop samples once immediately, then waits on the timer; cancellation ends it
            // through OperationCanceledException.
            _ = Task.Run(() => LoopAsync(timer, ct), ct);
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                return _cts is not null;
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _timer?.Dispose();
            _cts = null;
            _timer = null;
            // Clearing the last tick makes the next Start treat its first sample as having no
            // elapsed time.
            _lastTick = 0;
        }
    }

    public void SetTarget(TargetSpec? target)
    {
        lock (_lock)
        {
            _target = target;
            // An explicit PID becomes the current one; its creation time is taken on the next
            // resolve.
            _currentPid = target?.Pid;
            _currentCreated = null;
            _resetRates = true;
            _currentName = null;
        }
    }

    /// <summary>Sampling interval, whether child processes count, and what to do when the watched program goes away.</summary>
    public void Configure(TimeSpan interval, bool includeChildren, bool autoReattach)
    {
        lock (_lock)
        {
            _includeChildren = includeChildren;
            _autoReattach = autoReattach;

            // Child and reattach settings apply at once even when the interval is unchanged.
            if (interval == _interval)
            {
                return;
            }

            _interval = interval;
            if (_timer is not null)
            {
                // Changing the period of a running timer takes effect without restarting the loop.
                _timer.Period = interval;
            }
        }
    }

    private async Task LoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        Tick();
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                Tick();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        try
        {
            var snapshot = Sample();
            // Subscribers are invoked on the sampling thread; an exception in a handler is
            // swallowed with the tick.
            SnapshotReady?.Invoke(snapshot);
        }
        catch
        {
            // One bad tick (process gone, permission) must not kill the loop.
        }
    }

    private MonitorSnapshot Sample()
    {
        var sampledAt = DateTime.UtcNow;
        var tick = Stopwatch.GetTimestamp();

        // The first sample after Start or Stop has no previous tick, so wall is zero and network
        // rates come out as zero rather than dividing by an unknown span.
        var wall = _lastTick == 0
            ? TimeSpan.Zero
            : Stopwatch.GetElapsedTime(_lastTick, tick);
        _lastTick = tick;
        _tickCount++;

        var table = ProcessTable.Snapshot();
        _processes.PruneCache(table);

        // Read settings under the lock once, compute outside —
        // the expensive work never holds the lock the UI thread also wants.
        TargetSpec? target;
        bool includeChildren;

        lock (_lock)
        {
            target = _target;
            includeChildren = _includeChildren;

            // A pending reset from SetTarget is applied here on the sampling thread, so the rate
            // trackers are only touched by the loop.
            if (_resetRates)
            {
                _netRates.Reset();
                _fpsMeter.Reset();
            }

            _resetRates = false;
        }

        var self = SampleSelf(table);

        // GPU telemetry on every other tick: still plenty for memory, half the
        // adapter-info calls. The previous values are kept.
        if (_tickCount % 2 == 1 && _telemetry.IsAvailable)
        {
            _lastTelemetry = _telemetry.Sample();
        }

        var (state, pids) = ResolveTarget(target, table);

        if (pids.Count == 0)
        {
            // With nothing to watch, an empty snapshot still carries self usage, telemetry and
            // network state so the UI keeps updating.
            return new MonitorSnapshot(MetricSample.Empty(sampledAt), state, target, _currentPid,
                [], new Dictionary<string, double>(), AdapterUsages(GpuUsage.None), _lastTelemetry, self, Network.State, AccessDeniedCount: 0, _currentName, Fps.State);
        }

        // Without children only the matched PIDs are read; with them, descendants are found
        // through the table and checked against creation times.
        var tree = includeChildren ? ProcessTree.WithDescendants(pids, table, _processes.CreationTime) : pids.ToHashSet();
        var processReadings = _processes.Sample(tree, table);

        // A target that exists but every sample is refused reports access denied.
        if (processReadings.Count == 0 && _processes.DeniedCount > 0)
        {
            state = TargetState.AccessDenied;
        }
        var gpu = _gpu.Sample(tree);
        var (netDown, netUp, netLoopback) = SampleNetwork(tree, wall);
        var fps = SampleFps(tree);

        // CPU is summed over the process tree, not divided by the core count, and capped at 100.
        var sample = new MetricSample
        {
            Timestamp = sampledAt,
            CpuPercent = Math.Min(100, processReadings.Sum(r => r.CpuPercent)),
            PrivateWorkingSet = processReadings.Sum(r => r.PrivateWorkingSet),
            PrivateBytes = processReadings.Sum(r => r.PrivateBytes),
            WorkingSet = processReadings.Sum(r => r.WorkingSet),
            DiskReadBps = processReadings.Sum(r => r.DiskReadBps),
            DiskWriteBps = processReadings.Sum(r => r.DiskWriteBps),
            GpuPercent = gpu.Percent,
            VramDedicated = gpu.Dedicated,
            VramShared = gpu.Shared,
            HasNetwork = Network.IsRunning,
            NetDownBps = netDown,
            NetUpBps = netUp,
            NetLoopbackBps = netLoopback,
            Handles = processReadings.Sum(r => r.Handles),
            Threads = processReadings.Sum(r => r.Threads),
            ProcessCount = processReadings.Count,
            HasFps = !double.IsNaN(fps),
            Fps = double.IsNaN(fps) ? 0 : fps
        };

        // Readings are ranked by private working set, largest first.
        var ranked = processReadings.OrderByDescending(r => r.PrivateWorkingSet).ToList();

        return new MonitorSnapshot(sample, state, target, _currentPid, ranked, gpu.ByEngineType, AdapterUsages(gpu), _lastTelemetry, self, Network.State, _processes.DeniedCount, _currentName, Fps.State);
    }

    /// <summary>
    /// Single-instance targeting sticks to the PID it found, verified against its
    /// creation time — a second matching process auto-exiting (launchers relaunch
    /// themselves) must not steal the reading. It picks one back up only after every
    /// instance has been gone for a while.
    /// </summary>
    private (TargetState State, List<int> Pids) ResolveTarget(TargetSpec? target, List<ProcessEntry> table)
    {
        if (target is null)
        {
            return (TargetState.None, []);
        }

        if (target.FollowForeground)
        {
            return ResolveForeground(table);
        }

        if (target.AllInstances)
        {
            var all = table.Where(e => ProcessTree.NameEquals(e.Name, target.Name)).Select(e => e.Pid).ToList();
            return (all.Count > 0 ? TargetState.Running : TargetState.Waiting, all);
        }

        lock (_lock)
        {
            // The creation time is captured lazily the first time a known PID is seen, then
            // compared on every tick; a reused PID with a different creation time fails the match
            // and falls through to a fresh lookup.
            if (_currentPid is { } known
                && table.Any(e => e.Pid == known)
                && (_currentCreated ??= _processes.CreationTime(known)) == _processes.CreationTime(known))
            {
                return (TargetState.Running, [known]);
            }

            // Once a single-instance target has been found and lost, it stays Exited instead of
            // picking up a new process unless auto-reattach is on.
            if (_currentPid is not null && !_autoReattach)
            {
                return (TargetState.Exited, []);
            }

            var roots = ProcessTree.RootsByName(target.Name, table, _processes.CreationTime);
            var root = roots.FirstOrDefault();

            // A root of zero means no matching process was found; a real target never has PID
            // zero.
            if (root == 0)
            {
                return (TargetState.Waiting, []);
            }

            _currentPid = root;
            _currentCreated = _processes.CreationTime(root);

            return (TargetState.Running, [root]);
        }
    }

    /// <summary>
    /// The window you're actually using decides. GetForegroundWindow is a trivial
    /// call; no window at all (desktop focused) keeps watching the last target
    /// instead of throwing the history away.
    /// </summary>
    private (TargetState State, List<int> Pids) ResolveForeground(List<ProcessEntry> table)
    {
        var hwnd = GetForegroundWindow();
        GetWindowThreadProcessId(hwnd, out var focusedPid);
        var pid = (int)focusedPid;
        var entry = table.FirstOrDefault(e => e.Pid == pid);

        // Shell surfaces (the desktop, the taskbar, Start, the tray) are not target
        // candidates — a reading of "Windows Explorer" is noise. These are the
        // special names only; other utility windows are deliberately left alone.
        var appWindow = pid > 4 && pid != _ownPid && entry.Name is not null
            && !ProcessTree.NameEquals(entry.Name, "explorer.exe")
            && !ProcessTree.NameEquals(entry.Name, "ShellExperienceHost.exe")
            && !ProcessTree.NameEquals(entry.Name, "StartMenuExperienceHost.exe")
            && !ProcessTree.NameEquals(entry.Name, "SearchHost.exe");

        lock (_lock)
        {
            // Switching to a new app clears the creation time and resets the network and
            // frame-rate history, so the new app's first deltas aren't computed against the old
            // app's counters.
            if (appWindow && pid != _currentPid)
            {
                _currentPid = pid;
                _currentCreated = null;
                _currentName = entry.Name;
                _netRates.Reset();
                _fpsMeter.Reset();
            }

            // When focus is on a shell surface or nothing, the last app keeps being watched for as
            // long as it is alive.
            if (_currentPid is { } current && table.Any(e => e.Pid == current))
            {
                return (TargetState.Running, [current]);
            }

            return (TargetState.Waiting, []);
        }
    }

    /// <summary>Frame rate from the summed frame counters of the given processes; NaN when none of them presented.</summary>
    private double SampleFps(HashSet<int> pids)
    {
        if (!Fps.IsRunning)
        {
            return double.NaN;
        }

        var total = 0L;
        var any = false;

        foreach (var pid in pids)
        {
            if (Fps.TryGetFrames(pid, out var frames))
            {
                total += frames;
                any = true;
            }
        }

        // Frames are summed across the tree first and the meter turns the running total into a
        // rate against the monotonic clock.
        return any ? _fpsMeter.Update(total, _clock.Elapsed.TotalSeconds) : double.NaN;
    }

    private (double Down, double Up, double Loopback) SampleNetwork(HashSet<int> pids, TimeSpan elapsed)
    {
        if (!Network.IsRunning)
        {
            return (0, 0, 0);
        }

        long down = 0, up = 0, loopback = 0;

        foreach (var pid in pids)
        {
            if (!Network.TryGetTotals(pid, out var totals))
            {
                continue;
            }

            // Each PID has four independent counters keyed by (pid, index): 0 received, 1 sent, 2
            // and 3 loopback received and sent. Loopback adds both directions into one figure.
            down += _netRates.Delta((pid, 0), totals.Received);
            up += _netRates.Delta((pid, 1), totals.Sent);
            loopback += _netRates.Delta((pid, 2), totals.LoopbackReceived) + _netRates.Delta((pid, 3), totals.LoopbackSent);
        }

        // Entries not touched this tick are swept, so a PID that left the tree doesn't keep a
        // stale baseline.
        _netRates.Sweep();

        var seconds = elapsed.TotalSeconds;

        // Byte deltas are divided by the real elapsed time, not the configured interval; 3,000,000
        // bytes over 1.5 s reports 2,000,000 B/s.
        return seconds > 0 ? (down / seconds, up / seconds, loopback / seconds) : (0, 0, 0);
    }

    private SelfUsage SampleSelf(List<ProcessEntry> table)
    {
        // Sampled like the target: one counter set feeds both the CPU delta and working set.
        var sample = _self.Sample(new HashSet<int> { _ownPid }, table);

        // If the own process can't be read, self usage reports zero rather than failing the tick.
        return sample.Count == 0 ? new SelfUsage(0, 0) : new SelfUsage(sample[0].CpuPercent, sample[0].PrivateWorkingSet);
    }

    /// <summary>
    /// Per-GPU dedicated use: each adapter's share from the sample (zero when it
    /// reported none) against the adapter's dedicated video memory.
    /// </summary>
    private List<AdapterUsage> AdapterUsages(GpuUsage gpu)
    {
        return _gpu.Adapters
            .Select(a => new AdapterUsage(a.Name, gpu.DedicatedByAdapter.GetValueOrDefault(a.Luid), a.DedicatedVideoMemory))
            .ToList();
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    public void Dispose()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _timer?.Dispose();
            _cts = null;
        }

        // The samplers are disposed after the loop is cancelled; a tick already in flight may
        // still be using them.
        Network.Dispose();
        Fps.Dispose();
        _processes.Dispose();
        _self.Dispose();
        _gpu.Dispose();
        _telemetry.Dispose();
    }
}

/// <summary>
/// One adapter's dedicated memory use against its total.
/// </summary>
public sealed record AdapterUsage(string Name, long Dedicated, long Total);
