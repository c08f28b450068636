/*
 * Bundles one collection tick's results: the metric sample, target state, per-process readings,
 * GPU engine and adapter figures, the monitor's own usage and network status.
 */
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Collectors;

public sealed record MonitorSnapshot(MetricSample Sample, TargetState State, TargetSpec Target,
    int? CurrentPid, IReadOnlyList<ProcessReading> Processes,
    IReadOnlyDictionary<string, double> GpuEngines, IReadOnlyList<AdapterUsage> Adapters,
    IReadOnlyList<GpuTelemetry> Telemetry, SelfUsage Self, NetworkState NetworkState,
    int AccessDeniedCount, string? CurrentName = null, NetworkState FpsState = NetworkState.Off);
