using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.Core.Sync;

/// <summary>
/// Talks to the home server (protocol 1): log in with the password, push the dirty rows, send the
/// pictures, pull what changed since the library's cursor and fetch the pictures taken elsewhere.
/// <para/>
/// Endpoints: POST /api/login {password} → {token, version}; GET /api/sync?since=N → SyncPull;
/// POST /api/sync SyncPush → SyncPushResult; PUT and GET /api/shots/{id}/picture (PNG bytes).
/// The token travels as a Bearer header. Awaits keep the caller's context, so the library is only
/// touched on the thread that started the sync.
/// </summary>
public sealed class SyncClient(HttpClient http, string server, string token)
{
    /// <summary>The sync protocol this app speaks.</summary>
    public const int Protocol = 1;

    /// <summary>Logs in; returns the token and the server's version.</summary>
    /// <exception cref="SyncLoginException">The server refused the password.</exception>
    public static async Task<(string Token, string Version)> LoginAsync(HttpClient http, string server, string password)
    {
        using var response = await http.PostAsJsonAsync(server + "/api/login", new { password }, SyncJson.Options);
        Check(response);
        var login = await response.Content.ReadFromJsonAsync<LoginReply>(SyncJson.Options) ?? new LoginReply();
        return (login.Token, login.Version);
    }

    /// <summary>
    /// One full round. Returns the note ids the server refused (their shot is unknown there); they
    /// stay dirty and are sent again next time.
    /// </summary>
    /// <exception cref="SyncProtocolException">The server speaks another protocol.</exception>
    public async Task<IReadOnlyList<string>> SyncAsync(ShotLibrary library, string picturesFolder)
    {
        var data = library.Data;
        // Another server has none of this library: start from its beginning and send everything.
        if (data.SyncServer != server)
        {
            data.SyncServer = server;
            data.SyncCursor = 0;
            foreach (var shot in data.Shots)
            {
                shot.Dirty = true;
                shot.Uploaded = false;
                foreach (var note in shot.Notes) note.Dirty = true;
            }
            foreach (var list in data.Lists) list.Dirty = true;
            foreach (var item in data.ListItems) item.Dirty = true;
        }

        // ---- push ----
        var push = SyncMap.Dirty(data);
        var refused = new List<string>();
        if (push.Shots.Count + push.Notes.Count + push.Lists.Count + push.ListItems.Count > 0)
        {
            var result = await Send<SyncPushResult>(HttpMethod.Post, "/api/sync", JsonContent.Create(push, options: SyncJson.Options));
            refused.AddRange(result.Missing);
            SyncMap.MarkSent(data, push, result.Missing);
        }

        // Pictures of shots taken here that the server has not yet received.
        foreach (var shot in data.Shots.Where(s => !s.Uploaded && !s.IsDeleted && s.HasPicture).ToList())
        {
            var bytes = new ByteArrayContent(await File.ReadAllBytesAsync(shot.FilePath));
            bytes.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            using (await Request(HttpMethod.Put, PicturePath(shot), bytes)) { }
            shot.Uploaded = true;
        }

        // ---- pull ----
        var pull = await Send<SyncPull>(HttpMethod.Get, "/api/sync?since=" + data.SyncCursor, null);
        if (pull.Protocol != Protocol) throw new SyncProtocolException(pull.Protocol);
        SyncMap.Apply(data, pull);
        data.SyncCursor = pull.Now;

        // Pictures of shots taken on the phone or the web.
        foreach (var shot in data.Shots.Where(s => !s.IsDeleted && !s.IsNote && !s.HasPicture).ToList())
        {
            using var response = await Request(HttpMethod.Get, PicturePath(shot), null, allowMissing: true);
            if (response.StatusCode == HttpStatusCode.NotFound) continue;
            var folder = Path.Combine(picturesFolder, SafeName(shot.Subject));
            Directory.CreateDirectory(folder);
            shot.FilePath = Path.Combine(folder, shot.Id.ToString("N") + ".png");
            await File.WriteAllBytesAsync(shot.FilePath, await response.Content.ReadAsByteArrayAsync());
            shot.Uploaded = true;
        }

        library.NotifyChanged();
        return refused;
    }

    /// <summary>How many rows wait to be sent.</summary>
    public static int Waiting(LibraryData data) =>
        data.Shots.Count(s => s.Dirty) + data.Shots.Sum(s => s.Notes.Count(n => n.Dirty))
        + data.Lists.Count(l => l.Dirty) + data.ListItems.Count(i => i.Dirty);

    /// <summary>A subject as a folder name: characters Windows forbids in names are dropped.</summary>
    public static string SafeName(string subject) =>
        string.Concat((subject ?? "").Where(c => !"<>:\"/\\|?*".Contains(c) && !char.IsControl(c))).Trim().TrimEnd('.');

    private static string PicturePath(Shot shot) => $"/api/shots/{shot.Id:D}/picture";

    private async Task<T> Send<T>(HttpMethod method, string path, HttpContent? content) where T : new()
    {
        using var response = await Request(method, path, content);
        return await response.Content.ReadFromJsonAsync<T>(SyncJson.Options) ?? new T();
    }

    private async Task<HttpResponseMessage> Request(HttpMethod method, string path, HttpContent? content, bool allowMissing = false)
    {
        using var request = new HttpRequestMessage(method, server + path) { Content = content };
        if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await http.SendAsync(request);
        if (!(allowMissing && response.StatusCode == HttpStatusCode.NotFound)) Check(response);
        return response;
    }

    private static void Check(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            response.Dispose();
            throw new SyncLoginException();
        }
        response.EnsureSuccessStatusCode();
    }

    private sealed class LoginReply
    {
        public string Token { get; set; } = "";
        public string Version { get; set; } = "";
    }
}

/// <summary>The server refused the password or the token.</summary>
public sealed class SyncLoginException() : Exception("The server refused the sign-in.");

/// <summary>The server speaks another sync protocol.</summary>
public sealed class SyncProtocolException(int protocol) : Exception($"The server speaks sync protocol {protocol}.")
{
    public int ServerProtocol { get; } = protocol;
}
