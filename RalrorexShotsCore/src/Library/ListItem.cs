namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// A shot's membership of one list — a row of its own.
///
/// Soft-deleted like everything else, so a removal is remembered and synced.
/// </summary>
public sealed class ListItem
{
    /// <summary>
    /// Refers to a list by id; the row may outlive a deleted list until purge.
    /// </summary>
    public Guid ListId { get; set; }
    public Guid ShotId { get; set; }

    /// <summary>When the shot joined the list.</summary>
    public long AddedAt { get; set; }
    public long UpdatedAt { get; set; }

    /// <summary>Soft-delete tombstone.</summary>
    public long? DeletedAt { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public bool IsDeleted => DeletedAt != null;
    /// <summary>
    /// True until the membership change has been synced.
    /// </summary>
    public bool Dirty { get; set; }
}
