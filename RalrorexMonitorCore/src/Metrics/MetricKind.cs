namespace Ralrorex.Monitor.Core.Metrics;

/// <summary>Every metric Ralrorex can show, overlay and alert on. FPS joined once the driverless PerfCounter
/// provider landed — it's per-PID (the FPS badge brings the process's number along), not system-wide.</summary>
public enum MetricKind
{
    /// <summary>
    /// Order and names are shared across every consumer of these collectors; renaming or reordering
    /// affects all of them.
    /// </summary>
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

/// <summary>Real units, not pre-formatted strings — tray icons, Prometheus and future history all share these
/// collectors, so formatting decisions (unit symbol, decimals) belong with the UI that shows them.</summary>
public enum MetricUnit
{
    /// <summary>
    /// Alert thresholds treat only Bytes and BytesPerSecond as MB-scaled; Percent and
    /// FramesPerSecond compare directly.
    /// </summary>
    Percent,
    Bytes,
    BytesPerSecond,
    FramesPerSecond,
}
