namespace Ralrorex.Monitor.Collectors;

/// <summary>
/// One adapter's hardware state. Every reading may be absent.
/// </summary>
public sealed record GpuTelemetry(
    string Name,
    uint? TemperatureC,
    double? PowerWatts,
    uint? CoreClockMHz,
    uint? MemoryClockMHz,
    uint? FanPercent,
    uint? UtilizationPercent,
    long? MemoryUsed,
    long? MemoryTotal);
