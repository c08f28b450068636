namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// The library's persistent state: shots, lists and how far it has been synced with the server.
/// </summary>
public sealed class LibraryData
{
    /// <summary>
    /// Format version of the saved data.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<Shot> Shots { get; set; } = [];
    /// <summary>Playlists.</summary>
    public List<ShotList> Lists { get; set; } = [];
    /// <summary>Shot↔list memberships.</summary>
    public List<ListItem> ListItems { get; set; } = [];
    /// <summary>
    /// How far changes from the server have been applied.
    /// </summary>
    public long SyncCursor { get; set; }
    /// <summary>Server URL this library was synced against.</summary>
    public string SyncServer { get; set; } = "";
}
