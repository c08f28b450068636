using System.Text.Json;
using System.Windows.Threading;
using Ralrorex.Flow.App.Services;
using Ralrorex.Shared;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.Core.Settings;
using Ralrorex.Shots.Core.Sync;

namespace Ralrorex.Shots.App.Services;

/// <summary>
/// Keeps the library in step with the home server: connect with the password (the token is kept
/// only in protected form), sync on demand, and with auto-sync every few minutes and soon after a
/// change. Runs on the UI thread, so <see cref="StateChanged"/> is raised there.
/// </summary>
internal sealed class ServerSync
{
    public static ServerSync? Current { get; set; }

    private readonly ShotHost _host;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _every = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly DispatcherTimer _soon = new() { Interval = TimeSpan.FromSeconds(10) };
    private bool _busy;

    public ServerSync(ShotHost host)
    {
        _host = host;
        _every.Tick += (_, _) => Auto();
        _soon.Tick += (_, _) => { _soon.Stop(); Auto(); };
    }

    private ShotSettings Settings => _host.Settings;

    public event Action? StateChanged;

    public SyncState State { get; private set; }
    public DateTime? LastSync { get; private set; }
    public string LastError { get; private set; } = "";
    public string ServerVersion { get; private set; } = "";
    /// <summary>Notes the server refused (their shot is unknown there), by their first line.</summary>
    public IReadOnlyList<string> Refused { get; private set; } = [];
    /// <summary>Rows that wait to be sent.</summary>
    public int Waiting => SyncClient.Waiting(_host.Library.Data);
    public bool IsConfigured => Settings.ServerUrl.Length > 0;

    public void Start()
    {
        _host.Library.Changed += OnChanged;
        _every.Start();
        Auto();
    }

    public void Stop()
    {
        _host.Library.Changed -= OnChanged;
        _every.Stop();
        _soon.Stop();
        _http.CancelPendingRequests();
    }

    private void OnChanged()
    {
        if (_busy || !Settings.AutoSync || !IsConfigured) return;
        _soon.Stop();
        _soon.Start();
    }

    private void Auto()
    {
        if (Settings.AutoSync && State != SyncState.LoginNeeded) _ = SyncAsync();
    }

    /// <summary>Logs in and syncs once; null when that worked, else what went wrong.</summary>
    public async Task<string?> ConnectAsync(string url, string password)
    {
        url = (url ?? "").Trim().TrimEnd('/');
        // "nas:3090" reads as an address whose scheme is "nas", which HttpClient refuses.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return url;
        try
        {
            var (token, version) = await SyncClient.LoginAsync(_http, url, password);
            Settings.ServerUrl = url;
            Settings.ServerTokenProtected = WindowsIntegration.Protect(token);
            ServerVersion = version;
        }
        catch (Exception ex) when (ex is SyncLoginException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return ex.Message;
        }
        State = SyncState.Off;
        await SyncAsync();
        if (State == SyncState.Ok) return null;
        var error = State == SyncState.LoginNeeded ? Loc.T("sync.login") : LastError;
        Disconnect();
        return error;
    }

    public async Task SyncAsync()
    {
        if (_busy || !IsConfigured) return;
        _busy = true;
        State = SyncState.Working;
        StateChanged?.Invoke();
        try
        {
            var client = new SyncClient(_http, Settings.ServerUrl, WindowsIntegration.Unprotect(Settings.ServerTokenProtected));
            var refused = await client.SyncAsync(_host.Library, Settings.ResolvedShotsFolder);
            var notes = _host.Library.Data.Shots.SelectMany(s => s.Notes).ToDictionary(n => n.Id.ToString("D"), n => n.Body);
            Refused = refused.Select(id => notes.TryGetValue(id, out var body) ? Shot.FirstLine(body) : id).ToList();
            LastSync = DateTime.Now;
            LastError = "";
            State = SyncState.Ok;
        }
        catch (SyncLoginException)
        {
            State = SyncState.LoginNeeded;
        }
        catch (SyncProtocolException ex)
        {
            LastError = Loc.F("settings.protocol", ex.ServerProtocol);
            State = SyncState.Offline;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("Shot: sync failed", ex);
            LastError = ex.Message;
            State = SyncState.Offline;
        }
        finally
        {
            _busy = false;
            StateChanged?.Invoke();
        }
    }

    /// <summary>Forgets the server; the shots stay on this computer.</summary>
    public void Disconnect()
    {
        Settings.ServerUrl = "";
        Settings.ServerTokenProtected = "";
        ServerVersion = "";
        LastError = "";
        State = SyncState.Off;
        StateChanged?.Invoke();
    }
}
