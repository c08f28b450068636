namespace Ralrorex.Monitor.Core.Metrics;

/// <summary>The unit a metric's value is measured in.</summary>
public enum MetricUnit
{
    Percent,
    Bytes,
    /// <summary>Alert thresholds of byte kinds are entered in megabytes (see AlertRule).</summary>
    Megabytes = Bytes,
    BytesPerSecond,
    FramesPerSecond,
}

/// <summary>The readings of a <see cref="MetricSample"/> that can be selected by kind.</summary>
public enum MetricKind
{
    Cpu,
    Ram,
    Gpu,
    Vram,
    DiskRead,
    DiskWrite,
    NetDown,
    NetUp,
    Fps,
}

/// <summary>The unit, display formatting and sample accessor of each <see cref="MetricKind"/>.</summary>
public static class MetricKinds
{
    /// <summary>Every kind, in declaration order.</summary>
    public static IReadOnlyList<MetricKind> All { get; } = Enum.GetValues<MetricKind>();

    /// <summary>
    /// Every kind not listed, meaning DiskRead, DiskWrite, NetDown and NetUp, falls to
    /// BytesPerSecond, so a new kind added to the enum is treated as a rate unless it gets its own
    /// arm here.
    /// </summary>
    public static MetricUnit UnitOf(MetricKind kind) => kind switch
    {
        MetricKind.Cpu or MetricKind.Gpu => MetricUnit.Percent,
        MetricKind.Ram or MetricKind.Vram => MetricUnit.Bytes,
        MetricKind.Fps => MetricUnit.FramesPerSecond,
        _ => MetricUnit.BytesPerSecond,
    };

    /// <summary>
    /// Ram reads PrivateWorkingSet and Vram reads VramDedicated. PrivateBytes, WorkingSet and
    /// VramShared are never selectable by kind.
    /// </summary>
    public static double ValueOf(MetricSample sample, MetricKind kind) => kind switch
    {
        MetricKind.Cpu => sample.CpuPercent,
        MetricKind.Ram => sample.PrivateWorkingSet,
        MetricKind.Gpu => sample.GpuPercent,
        MetricKind.Vram => sample.VramDedicated,
        MetricKind.DiskRead => sample.DiskReadBps,
        MetricKind.DiskWrite => sample.DiskWriteBps,
        MetricKind.NetDown => sample.NetDownBps,
        MetricKind.NetUp => sample.NetUpBps,
        MetricKind.Fps => sample.Fps,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Formats a raw reading of <paramref name="kind"/> by its unit.</summary>
    public static string Format(MetricKind kind, double value) => UnitOf(kind) switch
    {
        MetricUnit.Percent => Units.FormatPercent(value),
        MetricUnit.Bytes => Units.FormatBytes((long)value),
        MetricUnit.FramesPerSecond => Units.FormatFps(value),
        _ => Units.FormatRate(value),
    };
}
