namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// A Markdown note attached to a shot.
/// </summary>
public sealed class Note
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Markdown with "==..==" highlights.</summary>
    public string Body { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// Set when deleted; the note is kept so the deletion can sync.
    /// </summary>
    public long? DeletedAt { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public bool IsDeleted => DeletedAt != null;
    public bool Dirty { get; set; }
}
