namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// A named, manual collection of shots.
///
/// Deleting a list removes only the list — its shots stay in the library.
/// </summary>
public sealed class ShotList
{
    /// <summary>The default colours a new list is given, in turn.</summary>
    public static IReadOnlyList<string> Colors { get; } =
        ["#7B93FF", "#5FD3A4", "#F5C76B", "#FF8A7A", "#B48CFF", "#5EB8FF", "#F48CC8", "#4FD1C5"];

    /// <summary>
    /// A new id per list by default; loaded data overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Color { get; set; } = Colors[0];
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    /// <summary>Soft-delete tombstone.</summary>
    public long? DeletedAt { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public bool IsDeleted => DeletedAt != null;
    /// <summary>
    /// Set on every change and left for sync to clear; purging skips dirty tombstones.
    /// </summary>
    public bool Dirty { get; set; }
}
