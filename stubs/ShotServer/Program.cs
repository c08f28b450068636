// Stand-in for the "Ralrorex Shot server", the home server of the phone app and the site, which is
// not in this repository. It speaks just enough of sync protocol 1 (see SyncClient in
// RalrorexShotsCore) for Ralrorex Shot to connect, push, pull and move pictures; it has no site
// and no phone app. Usage: dotnet run --project stubs/ShotServer -- [port] [password] [data folder]
using System.Text.Json;
using Ralrorex.Shots.Core.Sync;

var port = args.Length > 0 ? args[0] : "3090";
var password = args.Length > 1 ? args[1] : "";
var folder = Path.GetFullPath(args.Length > 2 ? args[2] : "shot-server-data");
var pictures = Path.Combine(folder, "pictures");
Directory.CreateDirectory(pictures);
var storeFile = Path.Combine(folder, "store.json");
var store = File.Exists(storeFile)
    ? JsonSerializer.Deserialize<Store>(File.ReadAllText(storeFile), SyncJson.Options)!
    : new Store { Token = Guid.NewGuid().ToString("N") };

var app = WebApplication.Create();
bool Signed(HttpContext c) => c.Request.Headers.Authorization == "Bearer " + store.Token;
long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
string? Picture(string id) => Guid.TryParse(id, out var g) ? Path.Combine(pictures, g.ToString("D") + ".png") : null;

app.MapPost("/api/login", (Login login) => login.Password == password
    ? Results.Json(new { token = store.Token, version = "stand-in" })
    : Results.Unauthorized());

app.MapGet("/api/sync", (HttpContext c, long since) =>
{
    if (!Signed(c)) return Results.Unauthorized();
    lock (store)
    {
        var now = Now();
        return Results.Json(new SyncPull
        {
            Protocol = 1,
            Now = now,
            Shots = store.Shots.Values.Where(r => r.Seen >= since).Select(r => r.Value).ToList(),
            Notes = store.Notes.Values.Where(r => r.Seen >= since).Select(r => r.Value).ToList(),
            Lists = store.Lists.Values.Where(r => r.Seen >= since).Select(r => r.Value).ToList(),
            ListItems = store.ListItems.Values.Where(r => r.Seen >= since).Select(r => r.Value).ToList(),
        }, SyncJson.Options);
    }
});

app.MapPost("/api/sync", (HttpContext c, SyncPush push) =>
{
    if (!Signed(c)) return Results.Unauthorized();
    lock (store)
    {
        var now = Now();
        var result = new SyncPushResult { ListsApplied = push.Lists.Count > 0 ? 0 : null };
        // The row changed last wins; a note whose shot is unknown here is refused.
        foreach (var s in push.Shots) result.ShotsApplied += Take(store.Shots, s.Id, s, s.UpdatedAt, now);
        foreach (var n in push.Notes)
            if (store.Shots.ContainsKey(n.ShotId)) result.NotesApplied += Take(store.Notes, n.Id, n, n.UpdatedAt, now);
            else result.Missing.Add(n.Id);
        foreach (var l in push.Lists) result.ListsApplied += Take(store.Lists, l.Id, l, l.UpdatedAt, now);
        foreach (var i in push.ListItems) Take(store.ListItems, i.ListId + "/" + i.ShotId, i, i.UpdatedAt, now);
        File.WriteAllText(storeFile, JsonSerializer.Serialize(store, SyncJson.Options));
        return Results.Json(result, SyncJson.Options);
    }
});

app.MapPut("/api/shots/{id}/picture", async (HttpContext c, string id) =>
{
    if (!Signed(c)) return Results.Unauthorized();
    if (Picture(id) is not { } path) return Results.NotFound();
    await using (var file = File.Create(path)) await c.Request.Body.CopyToAsync(file);
    return Results.Ok();
});

app.MapGet("/api/shots/{id}/picture", (HttpContext c, string id) =>
    !Signed(c) ? Results.Unauthorized()
    : Picture(id) is { } path && File.Exists(path) ? Results.File(path, "image/png")
    : Results.NotFound());

app.Run($"http://0.0.0.0:{port}");

static int Take<T>(Dictionary<string, Row<T>> rows, string id, T value, long updatedAt, long now)
{
    if (rows.TryGetValue(id, out var row) && row.UpdatedAt > updatedAt) return 0;
    rows[id] = new Row<T>(value, updatedAt, now);
    return 1;
}

record Login(string Password);

/// <summary>A row as the server keeps it: when it was last changed, and when the server got it.</summary>
record Row<T>(T Value, long UpdatedAt, long Seen);

sealed class Store
{
    public string Token { get; set; } = "";
    public Dictionary<string, Row<SyncShot>> Shots { get; set; } = [];
    public Dictionary<string, Row<SyncNote>> Notes { get; set; } = [];
    public Dictionary<string, Row<SyncList>> Lists { get; set; } = [];
    public Dictionary<string, Row<SyncListItem>> ListItems { get; set; } = [];
}
