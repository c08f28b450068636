using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Collectors;

/// <summary>The monitor's own CPU% and private working set.</summary>
public sealed record SelfUsage(double CpuPercent, long PrivateWorkingSet);
