using System.Text.Json.Serialization;

namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// A screenshot or note in the spaced-repetition library, with its review state.
/// </summary>
public sealed class Shot
{
    /// <summary>
    /// A new id is made for each instance, then replaced when loading saved data.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public ShotKind Kind { get; set; }
    /// <summary>The note's text when <see cref="Kind"/> is Note.</summary>
    public string Body { get; set; } = "";
    public string SourceFile { get; set; } = "";
    /// <summary>Path of the picture file.</summary>
    public string FilePath { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>Optional heading.</summary>
    public string Title { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public Difficulty Difficulty { get; set; }
    public int IntervalDays { get; set; }
    public int Reviews { get; set; }
    public long DueAt { get; set; }
    public long? LastReviewedAt { get; set; }
    public long CapturedAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// Non-null means deleted but still kept for sync.
    /// </summary>
    public long? DeletedAt { get; set; }
    [JsonIgnore] public bool IsDeleted => DeletedAt != null;
    public bool Uploaded { get; set; }
    public bool Dirty { get; set; }
    /// <summary>Notes added on the picture.</summary>
    public List<Note> Notes { get; set; } = [];

    [JsonIgnore] public bool IsNote => Kind == ShotKind.Note;
    /// <summary>The title, or for a note without one its first line.</summary>
    [JsonIgnore] public string DisplayTitle =>
        Title.Length > 0 ? Title
        : IsNote ? FirstLine(Body)
        : "";

    /// <summary>First text line, with ==marks==, leading "#" and spaces removed.</summary>
    public static string FirstLine(string text) =>
        NoteMarks.Plain(text).Replace("\r", "").Split('\n')
            .Select(l => l.TrimStart('#', ' ', '\t').Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
    /// <summary>The picture file exists.</summary>
    [JsonIgnore] public bool HasPicture => !IsNote && FilePath.Length > 0 && File.Exists(FilePath);
    /// <summary>Notes that weren't deleted, oldest first.</summary>
    [JsonIgnore] public IEnumerable<Note> VisibleNotes => Notes.Where(n => n.DeletedAt == null).OrderBy(n => n.CreatedAt);
    /// <summary>
    /// Counts only notes that weren't deleted, matching VisibleNotes.
    /// </summary>
    [JsonIgnore] public int NoteCount => Notes.Count(n => n.DeletedAt == null);

    /// <returns>True when due at or before <paramref name="now"/>.</returns>
    public bool IsDue(long now) => DueAt <= now;
}
