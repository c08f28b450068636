namespace Ralrorex.Monitor.Core.Calc;

public static class CpuUsage
{
    /// <summary>Per-process CPU percent from the user+privileged time delta between two snapshots, normalized
    /// to the whole machine (matches Task Manager when "summarize as percentage of total" is on).</summary>
    public static double Percent(long cpuTimeDelta, long wallTimeDelta, int logicalProcessors)
    {
        // Zero or negative deltas, or no processor count, read as 0 rather than dividing by zero.
        if (wallTimeDelta <= 0 || logicalProcessors <= 0 || cpuTimeDelta <= 0) return 0;
        // Example: 2 s of CPU in 1 s wall on 8 logical processors gives 25%.
        return Math.Clamp(cpuTimeDelta * 100.0 / wallTimeDelta / logicalProcessors, 0, 100);
    }
}
