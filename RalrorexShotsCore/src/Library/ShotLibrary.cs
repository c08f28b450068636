using Ralrorex.Shots.Core.Settings;
using Ralrorex.Shared;

namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// Holds the whole library in memory; every mutation stamps UpdatedAt, sets Dirty for sync and
/// raises Changed, and deletions only set DeletedAt.
/// </summary>
public sealed class ShotLibrary
{
    private readonly Func<long> _clock;

    /// <summary>
    /// The clock returns Unix milliseconds; injecting one lets due dates and tombstone ages be
    /// tested without waiting.
    /// </summary>
    public ShotLibrary(LibraryData? data = null, Func<long>? clock = null)
    {
        Data = data ?? new LibraryData();
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public LibraryData Data { get; }

    public event Action? Changed;

    public long Now => _clock();

    /// <summary>
    /// A missing or unreadable file yields an empty library through the default factory.
    /// </summary>
    public static ShotLibrary Load(string path, Func<long>? clock = null) =>
        new(JsonFile.LoadOrDefault<LibraryData>(path, () => new LibraryData()), clock);

    public void Save(string path) => JsonFile.Save(path, Data);

    // ---- queries -----------------------------------------------------------

    /// <summary>Every live shot, any order.</summary>
    public IEnumerable<Shot> Visible => Data.Shots.Where(s => !s.IsDeleted);

    /// <summary>
    /// Finds deleted shots too, unlike Visible, so tombstones can still be looked up by id.
    /// </summary>
    public Shot? Find(Guid id) => Data.Shots.FirstOrDefault(s => s.Id == id);

    /// <summary>Lets an editing view report that it changed something in place.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    // ---- captures ----------------------------------------------------------

    public Shot Add(string filePath, int width, int height, string subject, long? capturedAt = null)
    {
        long now = Now;
        var shot = new Shot
        {
            FilePath = filePath,
            Width = width,
            Height = height,
            Subject = (subject ?? "").Trim(),
            CapturedAt = capturedAt ?? now,
            CreatedAt = now,
            UpdatedAt = now,
            // A fresh capture has never been checked against your memory, so it's due.
            DueAt = now,
            Dirty = true,
        };
        Data.Shots.Add(shot);
        NotifyChanged();
        return shot;
    }

    // ---- notes -------------------------------------------------------------

    /// <summary>A standalone note, not captured from the screen.</summary>
    public Shot AddNoteShot(string body, string subject, string title = "", string sourceFile = "")
    {
        long now = Now;
        var shot = new Shot
        {
            Kind = ShotKind.Note,
            Body = body ?? "",
            Title = (title ?? "").Trim(),
            Subject = (subject ?? "").Trim(),
            SourceFile = sourceFile ?? "",
            CapturedAt = now,
            CreatedAt = now,
            UpdatedAt = now,
            DueAt = now,
            Dirty = true,
        };
        Data.Shots.Add(shot);
        NotifyChanged();
        return shot;
    }

    /// <summary>
    /// Replaces a note's whole body, marking the shot for sync. Unlike <see cref="EditNote"/>
    /// the body is stored as given, without trimming.
    /// </summary>
    public bool SetNoteText(Shot shot, string body)
    {
        body ??= "";
        // A call that changes nothing returns false and neither dirties the shot nor raises
        // Changed.
        if (!shot.IsNote || body == shot.Body) return false;
        shot.Body = body;
        shot.UpdatedAt = Now;
        shot.Dirty = true;
        NotifyChanged();
        return true;
    }

    /// <summary>The live note (if any) that was written out to a given file.</summary>
    public Shot? FindBySource(string file) => string.IsNullOrEmpty(file)
        ? null
        : Visible.FirstOrDefault(s => s.IsNote && string.Equals(s.SourceFile, file, StringComparison.OrdinalIgnoreCase));

    // ---- shot lists --------------------------------------------------------

    /// <summary>Live lists, by name.</summary>
    public IReadOnlyList<ShotList> Lists =>
        Data.Lists.Where(l => !l.IsDeleted)
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Unlike Find, this hides soft-deleted lists.
    /// </summary>
    public ShotList? FindList(Guid id) =>
        Data.Lists.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

    /// <summary>
    /// The default colour cycles on the count of all lists, tombstones included, so eight existing
    /// lists give Colors[0] again.
    /// </summary>
    public ShotList CreateList(string name, string? color = null)
    {
        long now = Now;
        var list = new ShotList
        {
            Name = name.Trim(),
            Color = string.IsNullOrWhiteSpace(color)
                ? ShotList.Colors[Data.Lists.Count % ShotList.Colors.Count]
                : color,
            CreatedAt = now,
            UpdatedAt = now,
            Dirty = true,
        };
        Data.Lists.Add(list);
        NotifyChanged();
        return list;
    }

    public void UpdateList(ShotList list, string name, string color)
    {
        name = name.Trim();
        // A blank name is ignored, so a list can never be renamed to empty.
        if (name.Length == 0 || (name == list.Name && color == list.Color)) return;
        list.Name = name;
        list.Color = color;
        list.UpdatedAt = Now;
        list.Dirty = true;
        NotifyChanged();
    }

    /// <summary>
    /// Soft-deletes the list only — the shots it held stay in the library,
    /// so there is no shot to keep in step with it.
    /// </summary>
    public void DeleteList(ShotList list)
    {
        long now = Now;
        list.DeletedAt = now;
        list.UpdatedAt = now;
        list.Dirty = true;
        NotifyChanged();
    }

    /// <summary>Whether a shot is a live member of a list.</summary>
    public bool InList(ShotList list, Shot shot) =>
        Data.ListItems.Any(i => i.ListId == list.Id && i.ShotId == shot.Id && !i.IsDeleted);

    /// <summary>
    /// Adds or removes a shot from a list. Membership is remembered softly, so taking a
    /// shot out and putting it back restores the same membership row.
    /// </summary>
    public void SetInList(ShotList list, Shot shot, bool member)
    {
        long now = Now;
        // At most one row per list and shot pair is kept; removal tombstones it rather than
        // deleting it, so re-adding revives that row.
        var item = Data.ListItems.FirstOrDefault(i => i.ListId == list.Id && i.ShotId == shot.Id);
        if (item is null)
        {
            if (!member) return;
            Data.ListItems.Add(new ListItem
            {
                ListId = list.Id,
                ShotId = shot.Id,
                AddedAt = now,
                UpdatedAt = now,
                Dirty = true,
            });
        }
        else if (member == item.IsDeleted)
        {
            item.DeletedAt = member ? null : now;
            // Putting a shot back in counts as joining the list anew.
            if (member) item.AddedAt = now;
            item.UpdatedAt = now;
            item.Dirty = true;
        }
        else
        {
            // Already in the requested state: no stamp, no Changed event.
            return;
        }
        NotifyChanged();
    }

    /// <summary>Which lists a shot is in, by name.</summary>
    public IReadOnlyList<ShotList> ListsOf(Shot shot) =>
        Lists.Where(l => InList(l, shot)).ToList();

    /// <summary>How many live shots a list holds.</summary>
    public int CountIn(ShotList list)
    {
        // Membership rows can outlive their shot, so the count is taken over live shots rather
        // than over rows.
        var ids = Data.ListItems
            .Where(i => i.ListId == list.Id && !i.IsDeleted)
            .Select(i => i.ShotId)
            .ToHashSet();
        return Visible.Count(s => ids.Contains(s.Id));
    }

    public IReadOnlyList<Shot> Query(
        ShotFilter filter = ShotFilter.All,
        string? subject = null,
        string? search = null,
        ShotKind? kind = null,
        Guid? list = null)
    {
        long now = Now;
        IEnumerable<Shot> shots = Visible;
        // Filters compose lazily; nothing runs until the ordering and ToList at the end.
        if (kind is { } k) shots = shots.Where(s => s.Kind == k);
        if (list is { } listId)
        {
            var ids = Data.ListItems
                .Where(i => i.ListId == listId && !i.IsDeleted)
                .Select(i => i.ShotId)
                .ToHashSet();
            shots = shots.Where(s => ids.Contains(s.Id));
        }

        shots = filter switch
        {
            ShotFilter.Due => shots.Where(s => s.IsDue(now)),
            ShotFilter.New => shots.Where(s => s.Difficulty == Difficulty.New),
            ShotFilter.Easy => shots.Where(s => s.Difficulty == Difficulty.Easy),
            ShotFilter.Medium => shots.Where(s => s.Difficulty == Difficulty.Medium),
            ShotFilter.Hard => shots.Where(s => s.Difficulty == Difficulty.Hard),
            _ => shots,
        };

        if (!string.IsNullOrWhiteSpace(subject))
            shots = shots.Where(s => string.Equals(s.Subject, subject, StringComparison.OrdinalIgnoreCase));

        // Search matches title, body, subject and live note text using the current culture's case
        // rules, while subject filtering is ordinal.
        if (!string.IsNullOrWhiteSpace(search))
        {
            string q = search.Trim();
            shots = shots.Where(s =>
                s.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || s.Body.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || s.Subject.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || s.VisibleNotes.Any(n => n.Body.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
        }

        // Due order is by due date; anything else is newest capture first.
        return filter == ShotFilter.Due
            ? shots.OrderBy(s => s.DueAt).ThenBy(s => s.CapturedAt).ToList()
            : shots.OrderByDescending(s => s.CapturedAt).ThenByDescending(s => s.Id).ToList();
    }

    public LibraryStats Stats(ShotKind? kind = null, Guid? list = null)
    {
        long now = Now;
        // Without a list, Query is skipped to avoid its sort; with one, Query applies the
        // membership filter.
        var inScope = list is null
            ? Visible.Where(s => kind is null || s.Kind == kind).ToList()
            : Query(kind: kind, list: list).ToList();
        return new LibraryStats(
            inScope.Count,
            inScope.Count(s => s.IsDue(now)),
            inScope.Count(s => s.Difficulty == Difficulty.New),
            inScope.Count(s => s.Difficulty == Difficulty.Easy),
            inScope.Count(s => s.Difficulty == Difficulty.Medium),
            inScope.Count(s => s.Difficulty == Difficulty.Hard));
    }

    /// <summary>Distinct subject names, for the filter and the capture editor.</summary>
    public IReadOnlyList<string> Subjects(ShotKind? kind = null) =>
        Visible.Where(s => kind is null || s.Kind == kind)
            .Select(s => s.Subject)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // ---- mutations ---------------------------------------------------------

    public void Rate(Shot shot, Difficulty rating)
    {
        Scheduler.Rate(shot, rating, Now);
        NotifyChanged();
    }

    public void SetDetails(Shot shot, string title, string subject)
    {
        // An empty title is meaningful ("no title"), so it isn't replaced.
        title = (title ?? "").Trim();
        subject = (subject ?? "").Trim();
        // Both values are trimmed before comparing, so whitespace-only edits change nothing.
        if (title == shot.Title && subject == shot.Subject) return;
        shot.Title = title;
        shot.Subject = subject;
        shot.UpdatedAt = Now;
        shot.Dirty = true;
        NotifyChanged();
    }

    public void Delete(Shot shot)
    {
        long now = Now;
        shot.DeletedAt = now;
        shot.UpdatedAt = now;
        shot.Dirty = true;
        NotifyChanged();
    }

    public Note AddNote(Shot shot, string body)
    {
        long now = Now;
        var note = new Note { Body = body.Trim(), CreatedAt = now, UpdatedAt = now, Dirty = true };
        shot.Notes.Add(note);
        NotifyChanged();
        return note;
    }

    public void EditNote(Note note, string body)
    {
        // Trimming first means an edit that only adds surrounding spaces is a no-op.
        body = body.Trim();
        if (body == note.Body) return;
        note.Body = body;
        note.UpdatedAt = Now;
        note.Dirty = true;
        NotifyChanged();
    }

    public void DeleteNote(Note note)
    {
        long now = Now;
        note.DeletedAt = now;
        note.UpdatedAt = now;
        note.Dirty = true;
        NotifyChanged();
    }

    /// <summary>The viewer's left/right neighbours in the current browse order.</summary>
    public (Shot? Prev, Shot? Next) Neighbours(Shot shot, Guid? list = null)
    {
        // Uses the default All filter and no search, so neighbours follow the unfiltered browse
        // order, not a filtered view.
        var order = list is null
            ? Query(kind: shot.Kind)
            : Query(list: list);
        int i = order.ToList().FindIndex(s => s.Id == shot.Id);
        // A shot outside the current order, such as a deleted one, has no neighbours.
        if (i < 0) return (null, null);
        return (i > 0 ? order[i - 1] : null, i < order.Count - 1 ? order[i + 1] : null);
    }

    /// <summary>Drops tombstones whose change has already been seen by the server.</summary>
    public int PurgeOldTombstones(TimeSpan age)
    {
        // Dirty tombstones are kept until synced; e.g. age of 30 days drops only items deleted
        // more than 2,592,000,000 ms ago.
        long limit = Now - (long)age.TotalMilliseconds;
        int removed = Data.Shots.RemoveAll(
            s => s.IsDeleted && !s.Dirty && s.DeletedAt < limit);
        foreach (var shot in Data.Shots)
            removed += shot.Notes.RemoveAll(n => n.IsDeleted && !n.Dirty && n.DeletedAt < limit);

        // A deleted list takes its membership rows with it.
        var gone = Data.Lists
            .Where(l => l.IsDeleted && !l.Dirty && l.DeletedAt < limit)
            .Select(l => l.Id)
            .ToHashSet();
        // The list ids are gathered before removal so their membership rows can be dropped below.
        removed += Data.Lists.RemoveAll(l => gone.Contains(l.Id));

        // A membership row goes once its list or its shot is gone — from either end.
        var shots = Data.Shots.Select(s => s.Id).ToHashSet();
        // A row whose shot was purged goes once its own last change is old enough; dirty rows
        // always stay for sync.
        removed += Data.ListItems.RemoveAll(i => !i.Dirty
            && ((i.IsDeleted && i.DeletedAt < limit)
                || gone.Contains(i.ListId)
                || (!shots.Contains(i.ShotId) && i.UpdatedAt < limit)));
        return removed;
    }
}
