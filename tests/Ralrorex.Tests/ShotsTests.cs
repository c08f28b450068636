/*
 * Tests the Shots library, its review scheduler, hotkey and subject settings, UI strings and the
 * sync client, each test on a fresh library. The clock handed to every library reads the field
 * `_now`, and tests move it forward by hand, so due dates and tombstone ages are exact. Saved
 * files and synced pictures go to a temporary folder that is deleted when the test instance is
 * disposed. The sync test starts an HTTP listener on loopback whose handler answers login, push,
 * pull and picture requests and records what the client sent, so the test can check both
 * directions.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.Core.Localization;
using Ralrorex.Shots.Core.Settings;
using Ralrorex.Shots.Core.Sync;

namespace Ralrorex.Tests;

public sealed class ShotsTests : IDisposable
{
    /// <summary>
    /// One day in the scheduler's time units; every change to `_now` below is a multiple of it, or
    /// a bare unit where only ordering matters.
    /// </summary>
    const long Day = Scheduler.Day;
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-shots-").FullName;
    /// <summary>
    /// A start well above zero leaves room for due dates set before the current time, such as `_now
    /// - 20` in the queue test.
    /// </summary>
    long _now = 1_000 * Day;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The library reads the time through this lambda on each call, so moving `_now` takes effect
    /// without rebuilding the library.
    /// </summary>
    ShotLibrary NewLibrary() => new(clock: () => _now);

    [Fact]
    public void ACaptureIsRatedAndComesBackOnTheDayTheRuleSets()
    {
        var library = NewLibrary();
        var shot = library.Add("a.png", 800, 600, "  Anatomy ");
        Assert.Equal("Anatomy", shot.Subject);
        Assert.True(shot.IsDue(_now));

        library.Rate(shot, Difficulty.Easy);            // from 0 days: the floor, 4
        Assert.Equal(4, shot.IntervalDays);
        Assert.Equal(4, Scheduler.DaysUntilDue(shot, _now));
        // Three days after the Easy rating the four-day interval has not run out, so nothing is
        // due; one more day makes it due exactly on the fourth day.
        _now += 3 * Day;
        Assert.Empty(library.Query(ShotFilter.Due));
        _now += Day;
        Assert.Single(library.Query(ShotFilter.Due));

        library.Rate(shot, Difficulty.Medium);          // 4 × 1.5 = 6
        Assert.Equal(6, shot.IntervalDays);
        library.Rate(shot, Difficulty.Easy);            // 6 × 2.5 = 15
        Assert.Equal(15, shot.IntervalDays);
        library.Rate(shot, Difficulty.Hard);            // tomorrow, whatever came before
        // Four ratings have been given, so Reviews is 4, and Hard sets the interval to one day
        // from now.
        Assert.Equal((1, 4, Difficulty.Hard), (shot.IntervalDays, shot.Reviews, shot.Difficulty));
        Assert.Equal(_now + Day, shot.DueAt);
        // 300 × 2.5 would give 750 days, but the returned interval stops at 365.
        Assert.Equal(365, Scheduler.NextInterval(300, Difficulty.Easy));
        // New is the state of a shot that was never rated, so it is refused as a rating.
        Assert.Throws<ArgumentOutOfRangeException>(() => library.Rate(shot, Difficulty.New));
    }

    [Fact]
    public void TheReviewQueueRunsByDueDate_ThenFiltersSubjectsAndSearchNarrowIt()
    {
        var library = NewLibrary();
        var late = library.Add("1.png", 1, 1, "Maths");
        _now += 1;
        var early = library.Add("2.png", 1, 1, "maths");
        _now += 1;
        var note = library.AddNoteShot("# Krebs cycle\nten ==steps==", "Biology");
        _now += 1;
        var later = library.Add("3.png", 1, 1, "Physics");
        library.Rate(later, Difficulty.Hard);
        // The two Maths shots are made overdue by different amounts so the due order can be
        // checked: early at now − 20, late at now − 10.
        late.DueAt = _now - 10;
        early.DueAt = _now - 20;
        library.AddNote(late, "derivative of sine");

        // Due shots are sorted by oldest due date first: early, then late, then the note shot,
        // which has been due since it was added at now − 1; `later` is left out because its Hard
        // rating moved it a day ahead.
        Assert.Equal([early, late, note], library.Query(ShotFilter.Due));
        // Without a filter, the newest added shot comes first.
        Assert.Equal([later, note, early, late], library.Query());
        // The subject filter ignores case, so "MATHS" finds both spellings; the test sorts the
        // result itself because this query's order is not part of the check.
        Assert.Equal([early, late], library.Query(subject: "MATHS").OrderBy(s => s.DueAt));
        // Search also looks in note bodies and ignores case: "SINE" matches only the note on
        // `late`.
        Assert.Equal([late], library.Query(search: "SINE"));
        Assert.Equal([note], library.Query(search: "krebs", kind: ShotKind.Note));
        Assert.Equal([later], library.Query(ShotFilter.Hard));
        // "Maths" and "maths" count as one subject, and the list comes back sorted.
        Assert.Equal(["Biology", "Maths", "Physics"], library.Subjects());
        // A note shot's title is its first line without the leading "# ".
        Assert.Equal("Krebs cycle", note.DisplayTitle);
        var stats = library.Stats(ShotKind.Image);
        // Image shots only: 3 in total; 2 due (early and late); 2 never rated; 1 rated Hard
        // (later). The note shot is not counted.
        Assert.Equal((3, 2, 2, 1), (stats.Total, stats.Due, stats.New, stats.Hard));

        library.Delete(early);
        Assert.Equal([late, note], library.Query(ShotFilter.Due));
    }

    [Fact]
    public void NotesAndListsAreKeptAsTombstones_SavedAndLoadedBack_ThenPurged()
    {
        var library = NewLibrary();
        var shot = library.Add("a.png", 10, 10, "Law");
        var other = library.Add("b.png", 10, 10, "Law");
        var keep = library.AddNote(shot, " keep me ");
        var gone = library.AddNote(shot, "drop me");
        var list = library.CreateList(" Exam ");
        var old = library.CreateList("Old");
        library.SetInList(list, shot, true);
        library.SetInList(list, other, true);
        // Taking `other` out of the list leaves a removed membership row behind, and that row
        // counts toward the purge below.
        library.SetInList(list, other, false);
        library.SetInList(old, shot, true);
        library.DeleteNote(gone);
        library.DeleteList(old);

        // Deleted notes stay in Notes but not in VisibleNotes; the body was trimmed when the note
        // was added.
        Assert.Equal([keep], shot.VisibleNotes);
        Assert.Equal("keep me", keep.Body);
        Assert.Equal([list], library.Lists);
        Assert.Equal(1, library.CountIn(list));
        Assert.Equal([shot], library.Query(list: list.Id));

        var file = Path.Combine(_dir, "library.json");
        library.Save(file);
        var back = ShotLibrary.Load(file, () => _now);
        var shotBack = back.Find(shot.Id)!;
        // The deleted note comes back from the file as well, while NoteCount counts only the live
        // one.
        Assert.Equal(2, shotBack.Notes.Count);
        Assert.Equal(1, shotBack.NoteCount);
        Assert.Equal(["Exam"], back.Lists.Select(l => l.Name));
        Assert.True(back.InList(back.Lists[0], shotBack));
        // The deleted list "Old" is still stored, though Lists shows only "Exam".
        Assert.Equal(2, back.Data.Lists.Count);

        // Tombstones stay while they wait for sync, and while they are young.
        Assert.Equal(0, back.PurgeOldTombstones(TimeSpan.FromDays(30)));
        // Clearing Dirty stands for a finished sync; tombstones are kept while they are still
        // marked Dirty.
        foreach (var s in back.Data.Shots) foreach (var n in s.Notes) n.Dirty = false;
        foreach (var l in back.Data.Lists) l.Dirty = false;
        foreach (var i in back.Data.ListItems) i.Dirty = false;
        // Now that they are synced, the tombstones are still younger than the 30-day limit, so
        // nothing is purged.
        Assert.Equal(0, back.PurgeOldTombstones(TimeSpan.FromDays(30)));
        _now += 31 * Day;
        // The deleted note, the deleted list with its row, and the removed membership.
        Assert.Equal(4, back.PurgeOldTombstones(TimeSpan.FromDays(30)));
        Assert.Equal(["keep me"], shotBack.Notes.Select(n => n.Body));
        // The only membership row left is `shot` in "Exam".
        Assert.Single(back.Data.ListItems);
        // A file that does not exist loads as an empty library instead of throwing.
        Assert.Empty(ShotLibrary.Load(Path.Combine(_dir, "missing.json")).Data.Shots);
    }

    [Fact]
    public void HotkeyTextIsParsedAndShown_AndSettingsRememberSubjectsAndRegions()
    {
        // Case and spaces around '+' are ignored, and "control" is read as Ctrl.
        Assert.True(HotkeyBinding.TryParse("control + alt+ s", out var binding));
        Assert.Equal(new HotkeyBinding(HotkeyModifiers.Control | HotkeyModifiers.Alt, 'S'), binding);
        Assert.Equal("Ctrl+Alt+S", binding.ToString());
        Assert.Equal(new ShotSettings().CaptureHotkey, binding.ToString());
        Assert.True(HotkeyBinding.TryParse("PrintScreen", out binding));
        // Key code 0x7B is written as "F12" and parsed back from that text.
        Assert.True(HotkeyBinding.TryParse(new HotkeyBinding(HotkeyModifiers.Win, 0x7B).ToString(), out binding));
        Assert.Equal("Win+F12", binding.ToString());
        // Refused: modifiers with no key, a plain letter with no modifier, and an unknown key
        // name; PrintScreen above is accepted on its own.
        Assert.False(HotkeyBinding.TryParse("Ctrl+Alt", out _));
        Assert.False(HotkeyBinding.TryParse("S", out _));
        Assert.False(HotkeyBinding.TryParse("Ctrl+Banana", out _));

        var settings = new ShotSettings();
        // Sixteen subjects go into a list that keeps 15, so "s0" is dropped; remembering "S3" then
        // matches "s3" without regard to case and moves it to the front with the new spelling.
        for (var i = 0; i < 16; i++) settings.RememberSubject("s" + i);
        settings.RememberSubject("S3");
        Assert.Equal(15, settings.RecentSubjects.Count);
        Assert.Equal(["S3", "s15"], settings.RecentSubjects.Take(2));
        Assert.Equal("S3", settings.LastSubject);
        // The region is 3000 wide, more than the 1920 screen, so it is cut to 1920 and moved to x
        // = 0; its 800 height fits below y = 100 and stays.
        Assert.Equal(new Region(0, 100, 1920, 800), new Region(500, 100, 3000, 800).FitInto(1920, 1080));
        // A region 3 pixels wide cannot be fitted, so null is returned.
        Assert.Null(new Region(0, 0, 3, 100).FitInto(1920, 1080));

        // Strings.Current is static, so the language is set here instead of relying on whatever an
        // earlier test left.
        Strings.Current = UiLanguage.En;
        Assert.Equal("Notes (3)", Strings.Format("notes.title", 3));
        Assert.Equal("Note shots", Strings.Get("noteShots.title"));
    }

    [Fact]
    public async Task SyncSendsTheChanges_TakesTheServersAndMovesTheCursor()
    {
        var library = NewLibrary();
        var picture = Path.Combine(_dir, "here.png");
        File.WriteAllBytes(picture, [1, 2, 3]);
        var shot = library.Add(picture, 4, 3, "Maths");
        var note = library.AddNote(shot, "ok");
        // The orphan is put straight into shot.Notes, bypassing the library; the server reports it
        // as missing, and the asserts below check that it stays unsynced.
        var orphan = new Ralrorex.Shots.Core.Library.Note { Body = "orphan", Dirty = true };
        shot.Notes.Add(orphan);
        library.SetInList(library.CreateList("Exam"), shot, true);
        var phoneId = Guid.NewGuid();

        var pushes = new List<SyncPush>();
        var sinces = new List<string?>();
        var uploads = new Dictionary<string, byte[]>();
        // The handler reads this variable on every pull, so changing it later changes the protocol
        // the server reports.
        var protocol = 1;
        using var server = new TestServer(async request =>
        {
            var path = request.Url!.AbsolutePath;
            if (path == "/api/login")
            {
                var body = JsonDocument.Parse(await new StreamReader(request.InputStream).ReadToEndAsync());
                if (body.RootElement.GetProperty("password").GetString() != "secret") return (401, null);
                return (200, new { token = "T1", version = "2.0" });
            }
            // Every request except login needs the token that login returned.
            if (request.Headers["Authorization"] != "Bearer T1") return (401, null);
            if (path == "/api/sync" && request.HttpMethod == "POST")
            {
                var push = JsonSerializer.Deserialize<SyncPush>(request.InputStream, SyncJson.Options)!;
                pushes.Add(push);
                // The push result names the orphan note as missing, which the client returns as
                // refused.
                return (200, new SyncPushResult { ShotsApplied = push.Shots.Count, Missing = [orphan.Id.ToString()] });
            }
            if (path == "/api/sync")
            {
                sinces.Add(request.QueryString["since"]);
                // Each pull returns the same phone shot and note, with Now = 5000 as the next
                // cursor.
                return (200, new SyncPull
                {
                    Protocol = protocol,
                    Now = 5000,
                    Shots = [new SyncShot { Id = phoneId.ToString(), Deck = "Bio", Difficulty = "hard", UpdatedAt = 10, Width = 2, Height = 2 }],
                    Notes = [new SyncNote { Id = Guid.NewGuid().ToString(), ShotId = phoneId.ToString(), Body = "from phone", UpdatedAt = 10 }],
                });
            }
            if (path == $"/api/shots/{phoneId}/picture") return (200, new byte[] { 9, 9 });
            // Any other PUT to a picture path is an upload; its bytes are kept under the request
            // path.
            if (path.EndsWith("/picture") && request.HttpMethod == "PUT")
            {
                using var bytes = new MemoryStream();
                await request.InputStream.CopyToAsync(bytes);
                uploads[path] = bytes.ToArray();
                return (200, null);
            }
            return (404, null);
        });
        using var http = new HttpClient();

        await Assert.ThrowsAsync<SyncLoginException>(() => SyncClient.LoginAsync(http, server.Url, "wrong"));
        var (token, version) = await SyncClient.LoginAsync(http, server.Url, "secret");
        Assert.Equal(("T1", "2.0"), (token, version));
        // A stale token gets 401 from the server, which the client turns into SyncLoginException.
        await Assert.ThrowsAsync<SyncLoginException>(() => new SyncClient(http, server.Url, "old").SyncAsync(library, _dir));

        var client = new SyncClient(http, server.Url, token);
        var refused = await client.SyncAsync(library, _dir);

        var sent = Assert.Single(pushes);
        var wire = Assert.Single(sent.Shots);
        Assert.Equal((shot.Id.ToString(), "Maths", "image", (int?)4), (wire.Id, wire.Deck, wire.Kind, wire.Width));
        // Both notes are pushed, including the orphan.
        Assert.Equal(2, sent.Notes.Count);
        Assert.Single(sent.Lists);
        Assert.Single(sent.ListItems);
        Assert.Equal([orphan.Id.ToString()], refused);
        Assert.Equal([1, 2, 3], uploads[$"/api/shots/{shot.Id}/picture"]);
        Assert.True(shot.Uploaded);
        // Items the server accepted lose their Dirty flag; the refused orphan keeps it, so one
        // item is still waiting.
        Assert.False(shot.Dirty || note.Dirty);
        Assert.True(orphan.Dirty);
        Assert.Equal(1, SyncClient.Waiting(library.Data));

        var fromPhone = library.Find(phoneId)!;
        Assert.Equal(("Bio", Difficulty.Hard, "from phone"), (fromPhone.Subject, fromPhone.Difficulty, fromPhone.Notes[0].Body));
        Assert.Equal([9, 9], File.ReadAllBytes(fromPhone.FilePath));
        // The downloaded picture is saved in a folder named after the shot's deck, inside the
        // folder passed to SyncAsync.
        Assert.Equal(Path.Combine(_dir, "Bio"), Path.GetDirectoryName(fromPhone.FilePath));
        // The cursor comes from the pull's Now, and the server it belongs to is recorded with it.
        Assert.Equal((5000L, server.Url), (library.Data.SyncCursor, library.Data.SyncServer));

        // The next round asks only for what came after the cursor; the saved library keeps it.
        await client.SyncAsync(library, _dir);
        Assert.Equal(["0", "5000"], sinces);
        library.Save(Path.Combine(_dir, "library.json"));
        Assert.Equal(5000, ShotLibrary.Load(Path.Combine(_dir, "library.json")).Data.SyncCursor);

        // Another server starts again from nothing and is sent everything.
        library.Data.SyncServer = "http://elsewhere";
        await client.SyncAsync(library, _dir);
        Assert.Equal("0", sinces[^1]);
        Assert.Equal(2, pushes[^1].Shots.Count);

        protocol = 2;
        var error = await Assert.ThrowsAsync<SyncProtocolException>(() => client.SyncAsync(library, _dir));
        // The client rejects protocol 2 and reports the server's protocol number in the exception.
        Assert.Equal(2, error.ServerProtocol);
    }

    /// <summary>A home server on 127.0.0.1; the handler returns the status and a body (bytes or
    /// a value sent as JSON).</summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener _listener = new();

        public TestServer(Func<HttpListenerRequest, Task<(int Status, object? Body)>> handle)
        {
            // Binding to port 0 gets a free port from the OS; it is released again so
            // HttpListener, which needs an explicit port in its prefix, can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The request loop runs in the background; GetContextAsync throws once Dispose closes
            // the listener, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    var (status, body) = await handle(context.Request);
                    context.Response.StatusCode = status;
                    if (body is not null)
                        await context.Response.OutputStream.WriteAsync(body as byte[]
                            ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, SyncJson.Options)));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
