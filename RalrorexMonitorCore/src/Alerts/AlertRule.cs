using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Alerts;

/// <summary>One alert: fires when <paramref name="Kind"/> exceeds <paramref name="Threshold"/> for the
/// evaluator's sustain window. Threshold is in the metric's display unit (%, MB, MB/s).</summary>
public sealed record AlertRule(
    MetricKind Kind,
    double Threshold,
    bool Enabled)
{
    /// <summary>Byte kinds are stored in MB (or MB/s) but collected in bytes — convert once here
    /// instead of at every call site. Percent and FPS kinds compare directly.</summary>
    public double ThresholdInBaseUnits => MetricKinds.UnitOf(Kind) is MetricUnit.Bytes or MetricUnit.BytesPerSecond
        ? Threshold * 1024 * 1024
        : Threshold;
}
