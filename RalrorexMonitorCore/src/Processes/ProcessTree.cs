namespace Ralrorex.Monitor.Core.Processes;

/// <summary>One row of the system's process list (a toolhelp snapshot on Windows).</summary>
public readonly record struct ProcessEntry(int Pid, int ParentPid, string Name, int Threads);

/// <summary>Name matching and parent/child walks over a process list. A child counts only when it
/// was not created before its parent: a parent PID can be reused by an unrelated, younger process.</summary>
public static class ProcessTree
{
    /// <summary>Case-insensitive, with or without ".exe": "Game" equals "game.EXE".</summary>
    public static bool NameEquals(string a, string b)
        => string.Equals(StripExe(a), StripExe(b), StringComparison.OrdinalIgnoreCase);

    public static string StripExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>Matching processes whose parent is not itself a match (a launcher's helper copies
    /// are not roots), oldest first.</summary>
    public static IEnumerable<int> RootsByName(string name, IReadOnlyList<ProcessEntry> table, Func<int, long?> created)
    {
        var matches = table.Where(e => NameEquals(e.Name, name)).ToList();
        var pids = matches.Select(e => e.Pid).ToHashSet();
        return matches
            .Where(e => !(e.ParentPid != e.Pid && pids.Contains(e.ParentPid) && IsChild(e.Pid, e.ParentPid, created)))
            .OrderBy(e => created(e.Pid) ?? long.MaxValue)
            .Select(e => e.Pid)
            .ToList();
    }

    /// <summary>The roots and every process below them.</summary>
    public static HashSet<int> WithDescendants(IEnumerable<int> roots, IReadOnlyList<ProcessEntry> table, Func<int, long?> created)
    {
        var children = table.Where(e => e.Pid != e.ParentPid).ToLookup(e => e.ParentPid, e => e.Pid);
        var result = roots.ToHashSet();
        var queue = new Queue<int>(result);
        while (queue.TryDequeue(out var parent))
            foreach (var child in children[parent])
                if (IsChild(child, parent, created) && result.Add(child))
                    queue.Enqueue(child);
        return result;
    }

    // Unknown creation times (access denied) give the benefit of the doubt.
    private static bool IsChild(int child, int parent, Func<int, long?> created)
        => !(created(child) is { } c && created(parent) is { } p && c < p);
}
