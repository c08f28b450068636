/*
 * Builds a list of processes from one table snapshot, adding each one's memory use, executable
 * path and how many entries share its name.
 */
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Processes;

namespace Ralrorex.Monitor.Collectors;

public sealed record ProcessListItem(int Pid, string Name, long PrivateWorkingSet, string? ImagePath, int InstanceCount);

public static class ProcessCatalog
{
    public static List<ProcessListItem> List()
    {
        var entries = ProcessTable.Snapshot();
        // Names are grouped with the exe suffix stripped and case ignored, so "App.exe" and "app"
        // share one count.
        var counts = entries.GroupBy(e => ProcessTree.StripExe(e.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var items = new List<ProcessListItem>(entries.Count);
        // One buffer is reused for every process; size is reset each pass because the call
        // overwrites it with the length written.
        var path = new char[1024];
        foreach (var e in entries)
        {
            if (e.Pid is 0 or 4) continue;

            long wset = 0;
            string? image = null;
            using (var h = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, e.Pid))
            {
                if (!h.IsInvalid)
                {
                    // The extended size yields the private working set; if that fails, the plain
                    // working set is used, and if both fail wset stays 0.
                    if (Psapi.GetProcessMemoryInfo(h, out var c, Psapi.SizeEx2))
                        wset = (long)c.PrivateWorkingSetSize;
                    else if (Psapi.GetProcessMemoryInfo(h, out c, Psapi.SizeEx))
                        wset = (long)c.WorkingSetSize;
                    uint size = (uint)path.Length;
                    if (Kernel32.QueryFullProcessImageName(h, 0, path, ref size))
                        image = new string(path, 0, (int)size);
                }
            }
            items.Add(new ProcessListItem(e.Pid, e.Name, wset, image, counts[ProcessTree.StripExe(e.Name)]));
        }
        return items;
    }
}
