namespace Ralrorex.Monitor.Collectors;

/// <summary>
/// A GPU as Windows sees it, with the LUID that ties it to per-process
/// counters.
/// </summary>
public sealed record GpuAdapter(long Luid, string Name, long DedicatedVideoMemory);
