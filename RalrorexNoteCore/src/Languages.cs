namespace Ralrorex.Note.Core;

/// <summary>A language the editor can colour; <see cref="Id"/> is what the editor page is told.</summary>
public sealed record NoteLanguage(string Id, string Name, params string[] Extensions);

/// <summary>The editor's languages, and the one a file's extension asks for.</summary>
public static class Languages
{
    public static readonly NoteLanguage Plain = new("plain", "Plain text");

    public static IReadOnlyList<NoteLanguage> All { get; } =
    [
        Plain,
        new("markdown", "Markdown", ".md", ".markdown"),
        new("csharp", "C#", ".cs", ".csx"),
        new("cpp", "C / C++", ".c", ".h", ".cpp", ".hpp", ".cc"),
        new("java", "Java", ".java"),
        new("javascript", "JavaScript", ".js", ".mjs", ".jsx"),
        new("typescript", "TypeScript", ".ts", ".tsx"),
        new("json", "JSON", ".json"),
        new("html", "HTML", ".html", ".htm"),
        new("css", "CSS", ".css"),
        new("xml", "XML", ".xml", ".xaml", ".csproj", ".props", ".svg"),
        new("python", "Python", ".py"),
        new("sql", "SQL", ".sql"),
        new("yaml", "YAML", ".yaml", ".yml"),
        new("shell", "Shell", ".sh", ".bat", ".cmd", ".ps1"),
        new("ini", "INI", ".ini", ".cfg", ".toml"),
    ];

    /// <summary>Unknown or missing ids give plain text.</summary>
    public static NoteLanguage FromId(string? id) => All.FirstOrDefault(l => l.Id == id) ?? Plain;

    /// <summary>By the file's extension, in any case; plain text when none fits.</summary>
    public static NoteLanguage ForFile(string path)
    {
        var ext = Path.GetExtension(path);
        return All.FirstOrDefault(l => l.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) ?? Plain;
    }
}
