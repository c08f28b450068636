/*
 * Holds one timestamped snapshot of every counter as an immutable record set through initializers;
 * MetricKinds.ValueOf picks nine of its readings by kind, and the rest are read by property.
 */
namespace Ralrorex.Monitor.Core.Metrics;

/// <summary>One reading of every metric.</summary>
public sealed record MetricSample
{
    public DateTime Timestamp { get; init; }

    public double CpuPercent { get; init; }
    public long PrivateWorkingSet { get; init; }
    public long PrivateBytes { get; init; }
    public long WorkingSet { get; init; }
    public double DiskReadBps { get; init; }
    public double DiskWriteBps { get; init; }
    public double GpuPercent { get; init; }
    public long VramDedicated { get; init; }
    public long VramShared { get; init; }

    public bool HasNetwork { get; init; }

    public double NetDownBps { get; init; }
    public double NetUpBps { get; init; }
    public double NetLoopbackBps { get; init; }

    public int Handles { get; init; }
    public int Threads { get; init; }
    public int ProcessCount { get; init; }

    public bool HasFps { get; init; }

    public double Fps { get; init; }

    /// <summary>
    /// All readings stay at their defaults, so counts and rates are zero, both Has flags are false
    /// and Fps is 0 rather than NaN.
    /// </summary>
    public static MetricSample Empty(DateTime timestamp) => new() { Timestamp = timestamp };
}
