using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.Core.Sync;

/// <summary>Wire-format DTOs. Deliberately NOT the DB entities:
/// wire ids are the client's UUIDs, DB ids are the server's own integers.</summary>
public sealed class SyncShot
{
    /// <summary>
    /// Client-generated UUID string; the server maps it to its own integer id and never exposes
    /// that.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Deck { get; set; } = "";
    /// <summary>new | easy | medium | hard</summary>
    public string Difficulty { get; set; } = "new";
    public string Kind { get; set; } = "image";
    public string? Body { get; set; }
    public int IntervalDays { get; set; }
    public int Reviews { get; set; }
    /// <summary>
    /// Timestamps are longs compared as numbers, so client and server must agree on one unit and
    /// epoch.
    /// </summary>
    public long DueAt { get; set; }
    public long? LastReviewedAt { get; set; }
    public long CapturedAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// A non-null DeletedAt marks a tombstone: the row still travels so the deletion reaches other
    /// devices.
    /// </summary>
    public long? DeletedAt { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}

public sealed class SyncNote
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Points at a SyncShot Id; a note whose shot the server does not know comes back in
    /// SyncPushResult.Missing.
    /// </summary>
    public string ShotId { get; set; } = "";
    public string Body { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? DeletedAt { get; set; }
}

/// <summary>A list, synced with tombstones. <c>color</c> is the wire name of the
/// list color key.</summary>
public sealed class SyncList
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? DeletedAt { get; set; }
}

/// <summary>A shot's membership in a list — composite wire identity
/// [list_id][shot_id] (a membership row's identity is the pair, no surrogate).
/// Removal is a tombstone ride, not a hard delete.</summary>
public sealed class SyncListItem
{
    /// <summary>
    /// ListId and ShotId together are the row identity, so a push must not repeat a pair.
    /// </summary>
    public string ListId { get; set; } = "";
    public string ShotId { get; set; } = "";
    public long AddedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? DeletedAt { get; set; }
}

public sealed class SyncPush
{
    public List<SyncShot> Shots { get; set; } = [];
    public List<SyncNote> Notes { get; set; } = [];
    public List<SyncList> Lists { get; set; } = [];
    public List<SyncListItem> ListItems { get; set; } = [];
}

public sealed class SyncPushResult
{
    public int ShotsApplied { get; set; }
    public int NotesApplied { get; set; }

    /// <summary>Null when the push carried no list objects.</summary>
    public int? ListsApplied { get; set; }

    /// <summary>Note ids whose parent shot is unknown to the server: the child
    /// is dropped, NOT quarantined. The client just keeps it unsynced.</summary>
    public List<string> Missing { get; set; } = [];
}

public sealed class SyncPull
{
    public int Protocol { get; set; }

    /// <summary>The watermark the NEXT pull sends as <c>since</c>: the server's
    /// clock as of this response, read before building it, compared with >=.</summary>
    public long Now { get; set; }

    public List<SyncShot> Shots { get; set; } = [];
    public List<SyncNote> Notes { get; set; } = [];
    public List<SyncList> Lists { get; set; } = [];
    public List<SyncListItem> ListItems { get; set; } = [];
}

/// <summary>
/// ToWire also maps any unnamed enum value to "new", so the two functions round-trip only the four
/// known levels.
/// </summary>
public static class SyncJson
{
    public static string ToWire(Difficulty d) => d switch
    {
        Difficulty.Easy => "easy",
        Difficulty.Medium => "medium",
        Difficulty.Hard => "hard",
        _ => "new",
    };

    /// <summary>
    /// Unknown, null or differently cased words fall back to New, so a newer level from the server
    /// reads as New here.
    /// </summary>
    public static Difficulty FromWire(string? s) => s switch
    {
        "easy" => Difficulty.Easy,
        "medium" => Difficulty.Medium,
        "hard" => Difficulty.Hard,
        _ => Difficulty.New,
    };

    /// <summary>The single serializer configuration: camelCase, and never omit
    /// nulls — an explicit JSON null ("this field is deliberately empty")
    /// must survive the round trip.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNameCaseInsensitive = true,
    };
}
