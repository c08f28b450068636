/*
 * Holds one process sample: CPU share, three memory sizes, disk read and write bytes per second,
 * and handle and thread counts.
 */
namespace Ralrorex.Monitor.Collectors;

public readonly record struct ProcessReading(
    int Pid,
    string Name,
    double CpuPercent,
    long PrivateWorkingSet,
    long PrivateBytes,
    long WorkingSet,
    double DiskReadBps,
    double DiskWriteBps,
    int Handles,
    int Threads);
