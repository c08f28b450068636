/*
 * Tests for the process monitor core: recording metric sessions and exporting them as CSV and
 * JSON, alerts that need a threshold held over several samples, the line protocols written by the
 * FPS and network collector hosts, turning counters into rates, finding a process and its
 * children, and settings repaired on load. Each test instance has its own temporary folder,
 * removed in Dispose if created. Sample builds a MetricSample a given number of seconds after the
 * fixed UTC instant T0. Leaving FPS or download null marks the sample as having no reading of that
 * kind.
 */
using System.Text.Json;
using Ralrorex.Monitor.Core.Alerts;
using Ralrorex.Monitor.Core.Calc;
using Ralrorex.Monitor.Core.Fps;
using Ralrorex.Monitor.Core.Metrics;
using Ralrorex.Monitor.Core.Net;
using Ralrorex.Monitor.Core.Processes;
using Ralrorex.Monitor.Core.Sessions;
using Ralrorex.Monitor.Core.Settings;

namespace Ralrorex.Tests;

public class MonitorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rf-monitor-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A UTC instant with no milliseconds, which keeps the CSV timestamps predictable.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 3, 2, 13, 5, 9, DateTimeKind.Utc);

    private static MetricSample Sample(int second, double cpu, long ram, double? fps = null, double? netDown = null) => new()
    {
        Timestamp = T0.AddSeconds(second),
        CpuPercent = cpu,
        PrivateWorkingSet = ram,
        HasFps = fps is not null,
        Fps = fps ?? 0,
        HasNetwork = netDown is not null,
        NetDownBps = netDown ?? 0,
    };

    [Fact]
    public void RecordedSessionIsStoredListedReadBackSummarisedAndExported()
    {
        // The way MainViewModel records: start, add in batches (the caller clears its list), end.
        var store = new SessionStore(_dir);
        // StartSession returns the id used by every later call.
        var id = store.StartSession("game.exe", T0);
        var batch = new List<MetricSample> { Sample(0, 10, 100, fps: 60), Sample(1, 30, 300) };
        store.AddSamples(id, batch);
        // The list is cleared and reused, so the stored samples must not depend on it.
        batch.Clear();
        batch.Add(Sample(2, 20, 200, fps: 30, netDown: 1000));
        store.AddSamples(id, batch);
        store.EndSession(id, T0.AddSeconds(3));
        // A later session that is left open.
        var other = store.StartSession("other.exe", T0.AddHours(1));

        var listed = store.ListSessions().ToList();
        // Sessions are listed newest start first.
        Assert.Equal([other, id], listed.Select(s => s.Id));
        var info = listed[1];
        // Duration is end minus start, 3 s. SampleCount counts both batches.
        Assert.Equal(("game.exe", 3, TimeSpan.FromSeconds(3)), (info.Target, info.SampleCount, info.Duration));
        Assert.Null(listed[0].EndedUtc);

        var samples = store.GetSamples(id);
        // Samples come back in order, and the third equals the one still in the batch.
        Assert.Equal(batch[0], samples[2]);

        // Statistics: FPS only over the samples that carry it, network only where it was read,
        // the peak at the earliest maximum.
        var stats = SessionStatistics.Compute(samples).ToDictionary(s => s.Kind);
        // CPU values 10, 30 and 20 give min 10, max 30, average 20 and a peak at second 1.
        Assert.Equal((10, 30, 20, T0.AddSeconds(1)), (stats[MetricKind.Cpu].Min, stats[MetricKind.Cpu].Max, stats[MetricKind.Cpu].Average, stats[MetricKind.Cpu].PeakAt));
        // FPS averages only the two samples that have it: (60+30)/2 = 45.
        Assert.Equal(45, stats[MetricKind.Fps].Average);
        // Only one sample has a network reading, so the minimum is 1000, not 0.
        Assert.Equal(1000, stats[MetricKind.NetDown].Min);

        var csv = new StringWriter();
        SessionExport.WriteCsv(csv, samples);
        var rows = csv.ToString().TrimEnd().Split(Environment.NewLine);
        // A header plus three rows.
        Assert.Equal(4, rows.Length);
        Assert.StartsWith("timestamp_utc,cpu_percent,", rows[0]);
        // The timestamp is ISO form with milliseconds and Z, followed by CPU and RAM as plain
        // numbers.
        Assert.Equal("2025-03-02T13:05:09.000Z,10,100", string.Join(',', rows[1].Split(',')[..3]));
        // FPS is the last column.
        Assert.Equal("60", rows[1].Split(',')[^1]);
        // The second sample has neither reading, so column 10 and the last column are empty.
        Assert.Equal(("", ""), (rows[2].Split(',')[10], rows[2].Split(',')[^1]));

        var json = new MemoryStream();
        SessionExport.WriteJson(json, info, samples);
        using var doc = JsonDocument.Parse(json.ToArray());
        Assert.Equal("game.exe", doc.RootElement.GetProperty("meta").GetProperty("target").GetString());
        Assert.Equal("Cpu", doc.RootElement.GetProperty("stats")[0].GetProperty("kind").GetString());
        // The JSON holds meta, stats and samples, and the stats begin with Cpu.
        Assert.Equal(3, doc.RootElement.GetProperty("samples").GetArrayLength());

        store.DeleteSession(id);
        Assert.Equal([other], store.ListSessions().Select(s => s.Id));
        // Deleting a session removes its samples too.
        Assert.Empty(store.GetSamples(id));
    }

    [Fact]
    public void AlertFiresOnlyAfterItsThresholdHeldForTheSustainWindow()
    {
        // A rule fires only after three samples in a row break it.
        var evaluator = new AlertEvaluator { SustainSamples = 3 };
        var rules = new[]
        {
            new AlertRule(MetricKind.Cpu, 50, true),
            new AlertRule(MetricKind.Ram, 100, true),     // MB
            new AlertRule(MetricKind.Fps, 100, true),     // frames per second, not scaled
        };
        const long mb = 1024 * 1024;

        // Every sample uses second 0, since only the values matter to the evaluator.
        IReadOnlyList<AlertRule> Feed(double cpu, long ram, double? fps) => evaluator.Evaluate(Sample(0, cpu, ram, fps), rules);

        // Streaks after this sample: CPU 1, RAM 1, FPS 1.
        Assert.Empty(Feed(90, 150 * mb, 120));
        Assert.Empty(Feed(90, 150 * mb, null));            // no FPS reading: the FPS streak waits
        // RAM reaches 3 and fires, FPS is at 2, and CPU drops to 0.
        Assert.Equal([MetricKind.Ram], Feed(40, 150 * mb, 120).Select(r => r.Kind));   // CPU dips: its streak restarts
        Assert.Equal([MetricKind.Fps], Feed(90, 150 * mb, 120).Select(r => r.Kind));   // fires once per period above the line
        Assert.True(evaluator.IsActive(MetricKind.Ram));
        // CPU is back at 2. RAM and FPS are already active, so nothing new fires.
        Assert.Empty(Feed(90, 150 * mb, 120));
        // CPU's third sample above 50 fires.
        Assert.Equal([MetricKind.Cpu], Feed(90, 150 * mb, 120).Select(r => r.Kind));

        Feed(90, 100 * mb, 100);                           // equal to the threshold re-arms
        Assert.False(evaluator.IsActive(MetricKind.Ram));
        // A value equal to the threshold is not above it, so both RAM and FPS are inactive again.
        Assert.False(evaluator.IsActive(MetricKind.Fps));
    }

    [Fact]
    public async Task CollectorWireFormatsRoundTripThroughTheMonitorsParsers()
    {
        // FPS: what the --fps-collector host writes, FrameAccumulator's snapshot in FpsProtocol.
        var frames = new FrameAccumulator();
        // PID 1234 gets one kernel frame and two API frames, 777 gets one kernel frame, and PID 4
        // gets only an API frame.
        frames.Add(1234, FrameSource.Kernel);
        frames.Add(1234, FrameSource.Api);
        frames.Add(1234, FrameSource.Api);
        frames.Add(777, FrameSource.Kernel);
        frames.Add(4, FrameSource.Api);
        // Junk and incomplete frames surround the real frame, and exactly one frame is read back.
        var fpsWire = "junk\nF\n1 2\n" + FpsProtocol.Serialize(frames.Snapshot()) + "F\n9 9\n";
        var fpsFrames = new List<Dictionary<int, long>>();
        await FpsProtocol.ReadFramesAsync(new StringReader(fpsWire), fpsFrames.Add, CancellationToken.None);
        // The expected counts are 2 for 1234 and 1 for 777, with PID 4 absent.
        Assert.Equal(new Dictionary<int, long> { [1234] = 2, [777] = 1 }, Assert.Single(fpsFrames));

        // Network: what the --net-collector host writes, read by NetworkMonitor's parser.
        var totals = new Dictionary<int, NetTotals> { [42] = new(1000, 200, 30, 4), [7] = new(0, long.MaxValue, 0, 0) };
        // A full frame, then a frame holding a three-field row closed by E, then an empty frame.
        var netWire = NetProtocol.Serialize(totals) + "F\n42 1 2\nE\n" + NetProtocol.Serialize(new Dictionary<int, NetTotals>());
        var netFrames = new List<Dictionary<int, NetTotals>>();
        await NetProtocol.ReadFramesAsync(new StringReader(netWire), netFrames.Add, CancellationToken.None);
        Assert.Equal(3, netFrames.Count);
        Assert.Equal(totals, netFrames[0]);
        Assert.Empty(netFrames[1]);                        // a malformed row is skipped
    }

    [Fact]
    public void RatesFollowCountersAcrossSamples()
    {
        var rates = new RateTracker<(int Pid, int Counter)>();
        Assert.Equal(0, rates.Delta((1, 0), 1000));        // first sight is a baseline
        rates.Sweep();
        // 500 = 1500 − 1000, the change since the previous value.
        Assert.Equal(500, rates.Delta((1, 0), 1500));
        Assert.Equal(0, rates.Delta((2, 0), 9000));
        rates.Sweep();
        Assert.Equal(0, rates.Delta((1, 0), 100));         // went backwards (PID reuse)
        rates.Sweep();                                     // pid 2 missed a tick and is dropped
        // After being dropped, the key starts again from a baseline.
        Assert.Equal(0, rates.Delta((2, 0), 9500));

        var meter = new FpsMeter();
        // The first update has no earlier count, so it returns NaN.
        Assert.True(double.IsNaN(meter.Update(600, 1)));
        // 660 − 600 = 60 frames in one second.
        Assert.Equal(60, meter.Update(660, 2));
        // 70 frames in the next second, smoothed as 0.3·60 + 0.7·70 = 67.
        Assert.Equal(0.3 * 60 + 0.7 * 70, meter.Update(730, 3), 6);
        Assert.True(double.IsNaN(meter.Update(10, 4)));    // the game restarted
    }

    [Fact]
    public void ProcessTreeFindsTheOldestRootAndItsRealChildren()
    {
        var table = new List<ProcessEntry>
        {
            new(100, 1, "Game.exe", 10),
            new(101, 100, "game.exe", 3),          // a helper copy: not a root
            new(102, 100, "crash.exe", 1),
            new(103, 102, "worker.exe", 1),
            new(104, 100, "old.exe", 1),           // its PID's parent was reused: created before 100
            new(50, 1, "GAME", 2),                 // another instance, younger
            new(0, 0, "Idle", 1),
        };
        // Creation times. 104's value of 5 is older than 100's value of 10.
        var created = new Dictionary<int, long> { [100] = 10, [101] = 11, [102] = 12, [103] = 13, [104] = 5, [50] = 20 };
        long? Created(int pid) => created.TryGetValue(pid, out var t) ? t : null;

        // Names match ignoring case and an .exe suffix.
        Assert.True(ProcessTree.NameEquals("game", "Game.EXE"));
        // Roots come oldest first: 100 (created 10) before 50 (created 20).
        Assert.Equal([100, 50], ProcessTree.RootsByName("game.exe", table, Created));
        Assert.Empty(ProcessTree.RootsByName("none", table, Created));
        // 104 is left out because it was created before 100, and 103 is included through 102.
        Assert.Equal([100, 101, 102, 103], ProcessTree.WithDescendants([100], table, Created).Order());
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBackRepaired()
    {
        var path = Path.Combine(_dir, "settings.json");
        var settings = SettingsStore.Load(path);                       // missing file: defaults
        Assert.Equal(1000, settings.IntervalMs);
        settings.IntervalMs = 2000;
        settings.Alerts.Add(new AlertRule(MetricKind.Fps, 144, true));
        // Unknown and duplicate metric names are dropped by the time the settings are loaded.
        settings.Overlay.Metrics = ["Cpu", "Bogus", "Cpu", "Fps"];
        // Remembers app0 to app7, then APP3 again in a different case.
        for (var i = 0; i < 8; i++) settings.RememberTarget("app" + i);
        settings.RememberTarget("APP3");
        SettingsStore.Save(path, settings);

        var loaded = SettingsStore.Load(path);
        Assert.Equal(2000, loaded.IntervalMs);
        Assert.Equal(new AlertRule(MetricKind.Fps, 144, true), Assert.Single(loaded.Alerts));
        Assert.Equal(["Cpu", "Fps"], loaded.Overlay.Metrics);
        // Newest first, with the repeat moved to the front in its new spelling and the list cut to
        // six, which drops app1 and app0.
        Assert.Equal(["APP3", "app7", "app6", "app5", "app4", "app2"], loaded.RecentTargets);

        File.WriteAllText(path, "{ \"IntervalMs\": 750, \"AlertSustainSeconds\": 99, \"Overlay\": { \"Scale\": 1.2 } }");
        var repaired = SettingsStore.Load(path);
        // Out-of-range values revert to defaults: interval 750 to 1000, sustain 99 to 60, scale
        // 1.2 to 1.0.
        Assert.Equal((1000, 60, 1.0), (repaired.IntervalMs, repaired.AlertSustainSeconds, repaired.Overlay.Scale));
        File.WriteAllText(path, "{ broken");
        // Unparseable JSON loads the defaults.
        Assert.Equal(1000, SettingsStore.Load(path).IntervalMs);
    }
}
