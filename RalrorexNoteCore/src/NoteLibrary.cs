using System.Text;
using System.Text.RegularExpressions;

namespace Ralrorex.Note.Core;

/// <summary>
/// The notes folder: notes named from their first words, never overwriting one another, with
/// one earlier copy a day kept beside them.
/// </summary>
public static class NoteLibrary
{
    /// <summary>Documents\Ralrorex Notes.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ralrorex Notes");

    /// <summary>True when the file sits directly in the folder.</summary>
    public static bool Contains(string folder, string? path)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        return string.Equals(parent?.TrimEnd('\\', '/'), Path.GetFullPath(folder).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A file name without the characters Windows refuses; may be empty.</summary>
    public static string SafeName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(ch < 32 || "<>:\"/\\|?*".Contains(ch) ? ' ' : ch);
        var safe = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.').Trim();
        if (safe.Length > 80) safe = safe[..80].TrimEnd('.', ' ');
        // CON, NUL, COM1 and the like are devices, not files.
        return Regex.IsMatch(safe, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\..*)?$", RegexOptions.IgnoreCase) ? safe + "_" : safe;
    }

    /// <summary>A name from the note's first words, or the date and time when it has none.</summary>
    public static string NameFor(string text, DateTime now)
    {
        var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
        var name = string.Empty;
        foreach (var word in SafeName(first).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (name.Length > 0 && name.Length + 1 + word.Length > 40) break;
            name = name.Length == 0 ? word : name + " " + word;
        }
        if (name.Length > 40) name = name[..40].TrimEnd('.', ' ');
        return name.Length > 0 ? name : "Note " + now.ToString("yyyy-MM-dd HH-mm");
    }

    /// <summary>name + ext in the folder, or "name (2)" and onwards when that is taken; <paramref name="except"/> may be reused.</summary>
    public static string FreePath(string folder, string name, string ext, string? except = null)
    {
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(folder, (n == 1 ? name : $"{name} ({n})") + ext);
            if (!File.Exists(path) || string.Equals(path, except, StringComparison.OrdinalIgnoreCase)) return path;
        }
    }

    /// <summary>Where the earlier copies of one note are kept.</summary>
    public static string VersionsFolder(string folder, string path) =>
        Path.Combine(folder, ".versions", Path.GetFileName(path));

    /// <summary>Copies the note as it is on disk now, once per day: the first save of the day keeps the day's start.</summary>
    public static void KeepVersion(string folder, string path, DateTime day)
    {
        if (!File.Exists(path)) return;
        var versions = VersionsFolder(folder, path);
        var copy = Path.Combine(versions, day.ToString("yyyy-MM-dd") + Path.GetExtension(path));
        if (File.Exists(copy)) return;
        Directory.CreateDirectory(versions);
        File.Copy(path, copy);
    }

    /// <summary>The earlier copies follow a renamed note.</summary>
    public static void MoveVersions(string folder, string oldPath, string newPath)
    {
        var from = VersionsFolder(folder, oldPath);
        var to = VersionsFolder(folder, newPath);
        if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to);
    }

    /// <summary>The notes in the folder, newest first; empty when the folder does not exist.</summary>
    public static IReadOnlyList<FileInfo> List(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => !f.Name.StartsWith('.'))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();
    }
}
