using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Monitor.Core.Gpu;

/// <summary>GPU usage attributed to a (grouped) process.</summary>
/// <param name="Percent">The busiest engine's utilization across the summed engine instances, clamped to
/// 0–100. NOT the sum across engines: "3D 95% + Copy 8% + Video Decode 8%" is the engines running in
/// parallel, not 111%. Summing engine instances of the same type is what produces >100% in Task Manager.</param>
/// <param name="ByEngineType">Per-type (clamped) breakdown — the "which engine is eating the GPU" answer.</param>
public sealed record GpuUsage(
    double Percent,
    IReadOnlyDictionary<string, double> ByEngineType,
    long Dedicated,
    long Shared,
    IReadOnlyDictionary<long, long> DedicatedByAdapter) // adapter luid → dedicated bytes
{
    /// <summary>
    /// Shared empty instance for a process with no GPU rows; its dictionaries are fresh and not
    /// shared with any Aggregate result.
    /// </summary>
    public static GpuUsage None { get; } = new(0, new Dictionary<string, double>(), 0, 0, new Dictionary<long, long>());

    /// <summary>Combine a process's PIDs' engine instances + memory rows (params, so AdvancedSource and the
    /// fake collectors share it). Per (adapter, physical core, engine#): SUM utilization across PIDs (a
    /// frozen/0% instance contributes its last value), then clamp each to 0–100. The old code summed
    /// everything then clamped the total — which reported the summed adapters as 95+2.1+1.9 = 99% at once
    /// when the game alone was at 95%. Negative readings (fast-freeze) count as 0.</summary>
    public static GpuUsage Aggregate(IReadOnlySet<int> pids, IEnumerable<GpuEngineReading> engines, IEnumerable<GpuMemoryReading> memory)
    {
        // Keyed by (luid, phys, engine#) exactly — the old key was (luid, engineType), which collapsed every 3D
        // instance of the same adapter into one, summing UP TO 95% busy + 5% idle of the SAME core into ~100%.
        var perCore = new Dictionary<(long Luid, int Phys, int Engine), (string Type, double Sum)>();
        // Only engine rows whose PID is in the group count; rows for other processes are skipped,
        // so an empty pid set yields all zeros.
        foreach (var e in engines)
            if (pids.Contains(e.Instance.Pid))
            {
                var key = (e.Instance.Luid, e.Instance.Phys, e.Instance.Engine);
                // A missing key leaves cur at default, so the first reading starts from a Sum of
                // 0.
                perCore.TryGetValue(key, out var cur);
                // Negative utilization adds nothing. The type is overwritten per row, so the last
                // row seen for a core supplies its engine type.
                perCore[key] = (e.Instance.EngineType, cur.Sum + Math.Max(0, e.Utilization));
            }

        var byType = new Dictionary<string, double>(StringComparer.Ordinal);
        var maxPercent = 0.0;
        foreach (var (type, sum) in perCore.Values)
        {
            // Clamp per core, not per total: two PIDs at 70% and 50% on one core read as 100%, not
            // 120%.
            var clamped = Math.Min(100, sum);
            // A null or empty engine type is grouped under "Other" so it still shows in the
            // breakdown.
            var key = string.IsNullOrEmpty(type) ? "Other" : type;
            // Each type shows its busiest core, not a sum across cores of that type.
            byType[key] = Math.Max(byType.GetValueOrDefault(key), clamped);
            maxPercent = Math.Max(maxPercent, clamped);
        }

        // Memory is summed across every row of the group's PIDs with no clamp, in bytes.
        long dedicated = 0, shared = 0;
        var byAdapter = new Dictionary<long, long>();
        foreach (var m in memory)
            if (pids.Contains(m.Instance.Pid))
            {
                dedicated += m.Dedicated;
                shared += m.Shared;
                // Per-adapter dedicated bytes; the values across all adapters add up to the
                // dedicated total.
                byAdapter[m.Instance.Luid] = byAdapter.GetValueOrDefault(m.Instance.Luid) + m.Dedicated;
            }

        return new GpuUsage(maxPercent, byType, dedicated, shared, byAdapter);
    }
}
