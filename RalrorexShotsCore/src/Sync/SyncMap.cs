/*
 * Turns the library's shots, their notes, lists and list items into wire records for a push,
 * clears their Dirty flags once the server has taken them, and merges pulled records back in,
 * where the newer UpdatedAt wins. Dirty collects every flagged row. MarkSent expects the push that
 * Dirty built and compares each local UpdatedAt with the one that was sent, so a row edited during
 * the upload is sent again. Apply matches rows by parsed Guid, and list items by their list and
 * shot pair. Ids always travel as hyphenated "D" strings.
 */
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.Core.Sync;

/// <summary>
/// Pairs the library's rows with their wire form (a shot's Subject is the wire's Deck) and merges
/// what the server sends: the row changed last wins.
/// </summary>
public static class SyncMap
{
    /// <summary>Every row that changed since it was last sent, tombstones included.</summary>
    public static SyncPush Dirty(LibraryData data) => new()
    {
        Shots = data.Shots.Where(s => s.Dirty).Select(ToWire).ToList(),
        Notes = data.Shots.SelectMany(s => s.Notes.Where(n => n.Dirty).Select(n => ToWire(s, n))).ToList(),
        Lists = data.Lists.Where(l => l.Dirty).Select(l => new SyncList
        {
            Id = l.Id.ToString("D"), Name = l.Name, Color = l.Color,
            CreatedAt = l.CreatedAt, UpdatedAt = l.UpdatedAt, DeletedAt = l.DeletedAt,
        }).ToList(),
        ListItems = data.ListItems.Where(i => i.Dirty).Select(i => new SyncListItem
        {
            ListId = i.ListId.ToString("D"), ShotId = i.ShotId.ToString("D"),
            AddedAt = i.AddedAt, UpdatedAt = i.UpdatedAt, DeletedAt = i.DeletedAt,
        }).ToList(),
    };

    /// <summary>
    /// Clears Dirty on the rows the server took. A row changed again while the push was under way
    /// (its UpdatedAt moved on) and a refused note stay dirty.
    /// </summary>
    public static void MarkSent(LibraryData data, SyncPush push, IEnumerable<string> refused)
    {
        // Each map goes from the "D" id string to the UpdatedAt that was sent. ToDictionary throws
        // on a duplicate key, so each id may appear only once in the push.
        var shots = push.Shots.ToDictionary(s => s.Id, s => s.UpdatedAt);
        // Refused notes are left out of the map, so no local note can match them and they keep
        // Dirty for the next push.
        var notes = push.Notes.Where(n => !refused.Contains(n.Id)).ToDictionary(n => n.Id, n => n.UpdatedAt);
        var lists = push.Lists.ToDictionary(l => l.Id, l => l.UpdatedAt);
        // List items have no id of their own, so the key is the (ListId, ShotId) pair. It is
        // rebuilt below in the same "D" format.
        var items = push.ListItems.ToDictionary(i => (i.ListId, i.ShotId), i => i.UpdatedAt);
        foreach (var shot in data.Shots)
        {
            // Example: a shot sent with UpdatedAt 10:00 and edited at 10:01 while the push ran no
            // longer equals the sent value, so it stays dirty. The `at` variable is reused by the
            // note loop below.
            if (shots.TryGetValue(shot.Id.ToString("D"), out var at) && at == shot.UpdatedAt) shot.Dirty = false;
            // Notes are cleared on their own match, whether or not their shot was part of the
            // push.
            foreach (var note in shot.Notes)
                if (notes.TryGetValue(note.Id.ToString("D"), out at) && at == note.UpdatedAt) note.Dirty = false;
        }
        foreach (var list in data.Lists)
            if (lists.TryGetValue(list.Id.ToString("D"), out var at) && at == list.UpdatedAt) list.Dirty = false;
        foreach (var item in data.ListItems)
            if (items.TryGetValue((item.ListId.ToString("D"), item.ShotId.ToString("D")), out var at) && at == item.UpdatedAt) item.Dirty = false;
    }

    /// <summary>
    /// Takes the server's rows that are newer than the local ones, or unknown here. Rows taken are
    /// clean; a shot new here has no picture yet.
    /// </summary>
    public static void Apply(LibraryData data, SyncPull pull)
    {
        // Shots are merged before notes so that a note in the same pull can find a shot this pull
        // has just added.
        foreach (var wire in pull.Shots)
        {
            // A row whose id does not parse is skipped without any report.
            if (!Guid.TryParse(wire.Id, out var id)) continue;
            var shot = data.Shots.FirstOrDefault(s => s.Id == id);
            // A tie keeps the local row: with local and wire both at 10:05 nothing changes, and
            // only a wire value of 10:06 or later overwrites it. Tombstones follow the same rule,
            // because DeletedAt is only copied.
            if (shot is not null && shot.UpdatedAt >= wire.UpdatedAt) continue;
            if (shot is null) data.Shots.Add(shot = new Shot { Id = id, Uploaded = true });
            // Any kind other than "note", including null or an unknown string, becomes Image.
            shot.Kind = wire.Kind == "note" ? ShotKind.Note : ShotKind.Image;
            shot.Title = wire.Title;
            shot.Subject = wire.Deck;
            // ToWire sends a null body for image shots, so those arrive here as an empty string.
            shot.Body = wire.Body ?? "";
            shot.Difficulty = SyncJson.FromWire(wire.Difficulty);
            shot.IntervalDays = wire.IntervalDays;
            shot.Reviews = wire.Reviews;
            shot.DueAt = wire.DueAt;
            shot.LastReviewedAt = wire.LastReviewedAt;
            shot.CapturedAt = wire.CapturedAt;
            shot.CreatedAt = wire.CreatedAt;
            shot.UpdatedAt = wire.UpdatedAt;
            shot.DeletedAt = wire.DeletedAt;
            // A null size, which ToWire sends for notes, keeps the local width and height instead
            // of clearing them.
            shot.Width = wire.Width ?? shot.Width;
            shot.Height = wire.Height ?? shot.Height;
            // Rows taken from the server are marked clean, so the next Dirty does not send them
            // back.
            shot.Dirty = false;
        }

        foreach (var wire in pull.Notes)
        {
            if (!Guid.TryParse(wire.Id, out var id) || !Guid.TryParse(wire.ShotId, out var shotId)) continue;
            var shot = data.Shots.FirstOrDefault(s => s.Id == shotId);
            // A note whose shot is neither local nor in this pull's shots is dropped and not kept
            // for later.
            if (shot is null) continue;
            var note = shot.Notes.FirstOrDefault(n => n.Id == id);
            if (note is not null && note.UpdatedAt >= wire.UpdatedAt) continue;
            if (note is null) shot.Notes.Add(note = new Note { Id = id });
            note.Body = wire.Body;
            note.CreatedAt = wire.CreatedAt;
            note.UpdatedAt = wire.UpdatedAt;
            note.DeletedAt = wire.DeletedAt;
            note.Dirty = false;
        }

        foreach (var wire in pull.Lists)
        {
            if (!Guid.TryParse(wire.Id, out var id)) continue;
            var list = data.Lists.FirstOrDefault(l => l.Id == id);
            if (list is not null && list.UpdatedAt >= wire.UpdatedAt) continue;
            if (list is null) data.Lists.Add(list = new ShotList { Id = id });
            list.Name = wire.Name;
            list.Color = wire.Color;
            list.CreatedAt = wire.CreatedAt;
            list.UpdatedAt = wire.UpdatedAt;
            list.DeletedAt = wire.DeletedAt;
            list.Dirty = false;
        }

        // Unlike notes, list items are stored without checking that their list or shot exists
        // here.
        foreach (var wire in pull.ListItems)
        {
            if (!Guid.TryParse(wire.ListId, out var listId) || !Guid.TryParse(wire.ShotId, out var shotId)) continue;
            var item = data.ListItems.FirstOrDefault(i => i.ListId == listId && i.ShotId == shotId);
            // Same tie rule as shots: an equal UpdatedAt keeps the local item.
            if (item is not null && item.UpdatedAt >= wire.UpdatedAt) continue;
            if (item is null) data.ListItems.Add(item = new ListItem { ListId = listId, ShotId = shotId });
            item.AddedAt = wire.AddedAt;
            item.UpdatedAt = wire.UpdatedAt;
            item.DeletedAt = wire.DeletedAt;
            item.Dirty = false;
        }
    }

    /// <summary>
    /// Subject is sent as Deck. Body is sent only for note shots, and Width and Height only for
    /// image shots.
    /// </summary>
    private static SyncShot ToWire(Shot s) => new()
    {
        Id = s.Id.ToString("D"),
        Title = s.Title,
        Deck = s.Subject,
        Difficulty = SyncJson.ToWire(s.Difficulty),
        Kind = s.IsNote ? "note" : "image",
        Body = s.IsNote ? s.Body : null,
        IntervalDays = s.IntervalDays,
        Reviews = s.Reviews,
        DueAt = s.DueAt,
        LastReviewedAt = s.LastReviewedAt,
        CapturedAt = s.CapturedAt,
        CreatedAt = s.CreatedAt,
        UpdatedAt = s.UpdatedAt,
        DeletedAt = s.DeletedAt,
        Width = s.IsNote ? null : s.Width,
        Height = s.IsNote ? null : s.Height,
    };

    /// <summary>
    /// Notes sit under their shot locally but are flat on the wire, so each one carries its parent
    /// shot's id.
    /// </summary>
    private static SyncNote ToWire(Shot s, Note n) => new()
    {
        Id = n.Id.ToString("D"), ShotId = s.Id.ToString("D"), Body = n.Body,
        CreatedAt = n.CreatedAt, UpdatedAt = n.UpdatedAt, DeletedAt = n.DeletedAt,
    };
}
