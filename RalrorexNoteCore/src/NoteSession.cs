using Ralrorex.Shared;

namespace Ralrorex.Note.Core;

/// <summary>One tab as the session keeps it.</summary>
public sealed class SessionTab
{
    public string Id { get; set; } = string.Empty;

    /// <summary>Null for an untitled note.</summary>
    public string? Path { get; set; }

    public string Title { get; set; } = string.Empty;
    public bool NameChosen { get; set; }
    public string Language { get; set; } = "plain";

    /// <summary>A <see cref="TextEncoding.Id"/>.</summary>
    public string Encoding { get; set; } = TextEncoding.Utf8.Id;

    public LineEnding LineEnding { get; set; }
    public bool Dirty { get; set; }
    public bool PendingNoteShot { get; set; }

    /// <summary>The backup of the unsaved text, a file name in the backup folder.</summary>
    public string? BackupFile { get; set; }
}

/// <summary>The open tabs and the backups of their unsaved text, kept in the Note folder.</summary>
public sealed class NoteSession
{
    public List<SessionTab> Tabs { get; set; } = [];
    public string? ActiveId { get; set; }

    private static string FileIn(string folder) => System.IO.Path.Combine(folder, "session.json");
    private static string Backups(string folder) => System.IO.Path.Combine(folder, "backup");

    /// <summary>The saved session, or an empty one; never throws.</summary>
    public static NoteSession Load(string folder) => JsonFile.LoadOrDefault(FileIn(folder), () => new NoteSession());

    public void Save(string folder) => JsonFile.Save(FileIn(folder), this);

    /// <summary>Deletes the backups that no tab of this session names any more.</summary>
    public void CleanBackups(string folder)
    {
        if (!Directory.Exists(Backups(folder))) return;
        var kept = Tabs.Select(t => t.BackupFile).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(Backups(folder)))
            if (!kept.Contains(System.IO.Path.GetFileName(file)))
                File.Delete(file);
    }

    /// <summary>The backed-up text, or null when there is none.</summary>
    public static string? ReadBackup(string folder, string? file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        var path = System.IO.Path.Combine(Backups(folder), System.IO.Path.GetFileName(file));
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>Writes the tab's text as UTF-8 and returns the backup's file name.</summary>
    public static string WriteBackup(string folder, string id, string text)
    {
        var name = id + ".txt";
        var path = System.IO.Path.Combine(Backups(folder), name);
        Directory.CreateDirectory(Backups(folder));
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
        return name;
    }
}
