namespace Ralrorex.Shared;

/// <summary>
/// The one-time import of the standalone Ralrorex Talk Flow and Ralrorex Snap: their settings (with the
/// shortcuts), dictionary, prompts and history are copied into the module folders on the first start that
/// finds them. Models and logs are not copied; the standalone apps and their data are not changed.
/// </summary>
public static class LegacyImport
{
    /// <summary>What this start imported.</summary>
    public sealed record Result(bool ImportedFlow, bool ImportedSnap)
    {
        public bool Any => ImportedFlow || ImportedSnap;
    }

    /// <summary>
    /// Imports each standalone app whose data sits beside Ralrorex's root folder, when its module has no
    /// settings yet. Null when nothing was imported.
    /// </summary>
    public static Result? Run(RalrorexPaths paths)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(paths.Root));
        if (parent is null) return null;
        var result = new Result(
            Import(Path.Combine(parent, "RalrorexTalkFlow"), paths.FlowDir, "Ralrorex Talk Flow"),
            Import(Path.Combine(parent, "RalrorexSnap"), paths.SnapDir, "Ralrorex Snap"));
        return result.Any ? result : null;
    }

    static bool Import(string from, string to, string name)
    {
        // The module's own settings mean it has run (or imported) before: once is enough.
        if (!File.Exists(Path.Combine(from, "settings.json")) || File.Exists(Path.Combine(to, "settings.json")))
            return false;
        try
        {
            Copy(from, to);
            Log.Info($"Imported the settings, dictionary and history of the standalone {name}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Importing the standalone {name} failed", e);
            return false;
        }
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            var target = Path.Combine(to, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target);
        }
        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            var name = Path.GetFileName(dir);
            if (name.Equals("models", StringComparison.OrdinalIgnoreCase) || name.Equals("logs", StringComparison.OrdinalIgnoreCase))
                continue;
            Copy(dir, Path.Combine(to, name));
        }
    }
}
