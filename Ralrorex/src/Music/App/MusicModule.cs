using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Music.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Shell.Online;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Music.App;

/// <summary>The Music function: lyrics and songs, made locally.</summary>
/// <remarks>
/// The sound comes from ACE-Step: a small engine, ace-server.exe from the acestep.cpp project, downloaded once
/// the first time, which loads the weights itself when a song is made.
///
/// Lyrics come from the user's online key if one is chosen, otherwise from the model Write uses.
/// </remarks>
internal static class MusicModule
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly SemaphoreSlim EngineGate = new(1, 1);
    private static DispatcherTimer? _saveTimer;
    private static string _folder = string.Empty;
    private static Process? _server;
    private static int _port;
    private static bool _serverGpu;
    private static DateTime _lastUsedUtc;
    private static WriteEngine? _ownWriteEngine;

    public static MusicSettings Settings { get; private set; } = null!;
    public static List<Track> Tracks { get; private set; } = [];
    public static bool IsRunning => Settings is not null;

    public static bool EngineRunning => _server is { HasExited: false };

    /// <summary>Where the engine and the weights go.</summary>
    public static string ModelsRoot => Path.Combine(Ralrorex.Shell.RalrorexApp.Paths.ModelsDir, "music");

    /// <summary>acestep.cpp reads every weight it needs out of this one folder. The name must stay models.</summary>
    public static string ModelFolder => Path.Combine(ModelsRoot, "models");

    public static string EnginePath => PackStore.PathOf(ModelsRoot, MusicModels.Engine, MusicModels.Engine.Files[0]);
    public static bool EngineInstalled => PackStore.IsInstalled(ModelsRoot, MusicModels.Engine);

    /// <summary>Where a new song is saved. If the user chose a folder in Settings, that one, otherwise a Ralrorex folder under Music.</summary>
    public static string SongsFolder => !string.IsNullOrWhiteSpace(Settings.OutputFolder)
        ? Settings.OutputFolder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Ralrorex");

    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.MusicDir;
        Directory.CreateDirectory(_folder);

        Settings = JsonFile.LoadOrDefault(SettingsFile, () => new MusicSettings());
        Tracks = JsonFile.LoadOrDefault(TracksFile, () => new List<Track>());

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        // Each change restarts the 600 ms timer, so a burst of edits is written once, 600 ms after
        // the last one.
        Settings.PropertyChanged += (_, _) => { _saveTimer.Stop(); _saveTimer.Start(); };

        Log.Info("Music starting");
        return null;
    }

    public static void SaveNow()
    {
        _saveTimer?.Stop();
        // After Stop, Settings is null, so a late tick writes nothing.
        if (!IsRunning) return;
        try { JsonFile.Save(SettingsFile, Settings); }
        catch (Exception ex) { Log.Warn("Saving Music settings failed", ex); }
    }

    public static void Stop()
    {
        SaveNow();
        StopEngine();
        _ownWriteEngine?.Dispose();
        _ownWriteEngine = null;
        // Settings is cleared last, since SaveNow above needs it; clearing it makes IsRunning
        // false.
        Settings = null!;
    }

    public static bool ModelInstalled(MusicModel model) => MusicModels.Missing(model, ModelFolder).Count == 0;

    /// <summary>What a model still has to download: the engine the first time, then the weights themselves.</summary>
    public static long MissingBytes(MusicModel model) =>
        (EngineInstalled ? 0 : MusicModels.Engine.ApproxBytes) + MusicModels.Missing(model, ModelFolder).Sum(f => f.ApproxBytes);

    public static async Task InstallAsync(MusicModel model, IProgress<(long done, long total)> progress, CancellationToken ct)
    {
        if (!EngineInstalled)
        {
            try
            {
                var folder = PackStore.FolderOf(ModelsRoot, MusicModels.Engine);
                MusicModels.Unpack(await ModelDownload.DownloadAsync(MusicModels.Engine.Files[0].Url, folder, progress, ct)
                    .ConfigureAwait(false), folder);
            }
            catch (HttpRequestException e)
            {
                throw new InvalidOperationException(
                    "The music engine could not be downloaded (" + e.Message + "). You can build acestep.cpp " +
                    "(github.com/ace-step/acestep.cpp) and copy ace-server.exe with its DLLs into " +
                    Path.GetDirectoryName(EnginePath) + ".", e);
            }
        }
        // Only the missing weight files go into the pack, so files already on disk are not
        // downloaded again.
        var pack = new Pack("models", model.Name, model.Description, "MIT (ACE-Step 1.5)",
            MusicModels.Missing(model, ModelFolder));
        await PackStore.InstallAsync(ModelsRoot, pack, progress, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- engine ---------------------------------------------------------------------------

    /// <summary>
    /// Makes the songs. Two steps: the engine turns the words and the style into a recipe — lyrics, language,
    /// tempo, key, seconds — and the sound is made from that, so what is sung matches what was written. The
    /// recipe is kept with the song.
    /// </summary>
    public static async Task<IReadOnlyList<Track>> MakeAsync(SongRequest song, Action<string> report, CancellationToken ct)
    {
        var model = MusicModels.Find(Settings.Model);
        var sw = Stopwatch.StartNew();
        await EnsureEngineAsync(report, ct).ConfigureAwait(false);

        try
        {
            report("Writing the song (lyrics, tempo, melody)…");
            var (lm, _) = await RunJobAsync("/lm", AceProtocol.Lm(song, model).ToJsonString(),
                sw, "Writing the song", report, ct).ConfigureAwait(false);
            var lmResults = JsonNode.Parse(Encoding.UTF8.GetString(lm)) as JsonArray
                ?? throw new InvalidOperationException("The music engine answered without a song.");

            report("Playing it (making the sound)…");
            var (synth, synthType) = await RunJobAsync("/synth", AceProtocol.Synth(lmResults, model).ToJsonString(),
                sw, "Making the sound", report, ct).ConfigureAwait(false);
            // Some answers carry no boundary in their content type, so this fixed one is tried
            // instead; if it does not match, Parse finds no parts and the "without sound" error
            // below is raised.
            var boundary = Multipart.Boundary(synthType) ?? "ace-batch-boundary";
            var audio = Multipart.Audio(Multipart.Parse(synth, boundary));
            if (audio.Count == 0) throw new InvalidOperationException("The music engine answered without sound.");

            var folder = SongsFolder;
            Directory.CreateDirectory(folder);
            var tracks = new List<Track>();
            for (var i = 0; i < audio.Count; i++)
            {
                // The recipe list and the audio list are matched by position; when the engine
                // returned fewer recipes than sounds, the song falls back to what the user asked
                // for, with no tempo and no key.
                var info = lmResults.Count > i && lmResults[i] is JsonObject j
                    ? AceProtocol.Info(j)
                    : new SongInfo(song.Lyrics, song.Style, 0, string.Empty, song.Seconds, song.Language);
                // An instrumental never stores lyrics, even if the engine wrote some; otherwise
                // the engine's lyrics win and the user's are kept only when the engine returned
                // none.
                var lyrics = song.Instrumental ? string.Empty : info.Lyrics.Length > 0 ? info.Lyrics : song.Lyrics;
                var title = MusicPrompts.Title(song.Style, lyrics);
                var ext = audio[i].ContentType.Contains("wav", StringComparison.OrdinalIgnoreCase) ? ".wav" : ".mp3";
                // The minute stamp alone can repeat, so two songs from one batch get " (1)" and "
                // (2)", and Unique adds a number when the file still exists, e.g. "Song 2025-01-01
                // 10-00 2.mp3".
                var path = Unique(Path.Combine(folder, $"{title} {DateTime.Now:yyyy-MM-dd HH-mm}{(audio.Count > 1 ? $" ({i + 1})" : string.Empty)}{ext}"));
                await File.WriteAllBytesAsync(path, audio[i].Body, ct).ConfigureAwait(false);

                tracks.Add(new Track
                {
                    Path = path, Title = title, Style = song.Style, Lyrics = lyrics,
                    Language = song.Instrumental ? string.Empty : info.Language,
                    Seconds = info.Seconds > 0 ? info.Seconds : song.Seconds,
                    Bpm = info.Bpm, Key = info.Key, Model = model.Name,
                });
            }

            // Tracks is locked because MakeAsync finishes off the calling thread; newest songs go
            // first, which is why SaveTracks keeps only the first 1000.
            lock (Tracks) { Tracks.InsertRange(0, tracks); SaveTracks(); }
            Log.Info($"Music: {tracks.Count} song(s) in {sw.Elapsed.TotalSeconds:0} s");
            return tracks;
        }
        finally { _lastUsedUtc = DateTime.UtcNow; }
    }

    /// <summary>Lyrics only, for someone who wants the words before the sound.</summary>
    public static async Task<string> WriteLyricsAsync(string idea, string style, CancellationToken ct)
    {
        var (processor, _, problem) = TextModel();
        if (processor is null) throw new InvalidOperationException(problem ?? "No AI model is available for lyrics.");
        var answer = await processor.CompleteAsync(MusicPrompts.Lyrics(idea, style, Settings.Language, Settings.Seconds), ct).ConfigureAwait(false);
        return MusicPrompts.CleanLyrics(answer);
    }

    /// <summary>Which writer does the lyrics: the user's own key if there is one, otherwise the local model.</summary>
    public static (ITextProcessor? Processor, string Name, string? Problem) TextModel()
    {
        var online = OnlineAi.Client(Settings.LyricsModel);
        if (online is not null) return (online, "☁ " + online.Name, null);

        // Write's own engine is borrowed when Write is running; otherwise one is made here once
        // and kept, and Stop disposes it.
        var write = WriteModule.IsRunning ? WriteModule.Engine : _ownWriteEngine ??= new WriteEngine(new WriteSettings());
        var model = write.Resolve();
        return (model.Processor, model.Name, model.Problem);
    }

    public static void Forget(Track track, bool deleteFile)
    {
        lock (Tracks) { Tracks.RemoveAll(t => string.Equals(t.Path, track.Path, StringComparison.OrdinalIgnoreCase)); SaveTracks(); }
        if (deleteFile) { try { File.Delete(track.Path); } catch (IOException ex) { Log.Warn("Deleting a song failed", ex); } }
    }

    public static void StopIfIdle(int writeMinutes)
    {
        // CurrentCount of 1 means no EnsureEngineAsync holds the gate, so the engine is never
        // stopped while it is being started or checked.
        if (IsRunning && EngineRunning && EngineGate.CurrentCount == 1 &&
            DateTime.UtcNow - _lastUsedUtc > TimeSpan.FromMinutes(Settings.StopAfterMinutes))
        { StopEngine(); Log.Info("Music: engine closed after idle time"); }

        _ownWriteEngine?.UnloadIfIdle(writeMinutes);
    }

    public static void StopEngine()
    {
        // The field is cleared before the kill so EngineRunning reads false at once, and a second
        // call finds null and returns.
        var process = _server;
        _server = null;
        if (process is null) return;
        // Kill with the whole tree, since the engine may have child processes that would keep the
        // graphics memory; a process that exits on its own meanwhile throws
        // InvalidOperationException, which is ignored.
        try { if (!process.HasExited) { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        finally { process.Dispose(); }
    }

    /// <summary>Drops the loaded weights, which are the part that holds the graphics card's memory.</summary>
    public static void UnloadAll()
    {
        StopEngine();
        _ownWriteEngine?.Unload();
    }

    // ---------------------------------------------------------------- internals ---------------------------------------------------------------------------

    private static async Task EnsureEngineAsync(Action<string> report, CancellationToken ct)
    {
        await EngineGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A running engine is reused only if it was started with the same graphics setting; a
            // change of that setting restarts it, because the backend is chosen by the environment
            // at start.
            if (EngineRunning && _serverGpu == Settings.UseGpu) return;
            StopEngine();
            report("Starting the music engine…");

            _port = FreePort();
            // Recorded before the start so the comparison above matches the settings this process
            // was launched with.
            _serverGpu = Settings.UseGpu;
            var start = new ProcessStartInfo(EnginePath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(EnginePath)!,
            };
            // The arguments are added one by one so paths with spaces reach the engine intact
            // without quoting.
            foreach (var a in new[] { "--models", ModelFolder, "--host", "127.0.0.1", "--port",
                _port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--max-batch", "3" })
                start.ArgumentList.Add(a);

            // Without the graphics card, the engine is told to do the work on the processor.
            if (!Settings.UseGpu) { start.Environment["GGML_BACKEND"] = "CPU"; }

            // The last lines the engine writes are what say why it stopped, so each start begins with an empty log.
            lock (ServerLog) ServerLog.Clear();

            // Output is read asynchronously; left unread, the redirected pipes could fill and
            // block the engine.
            var server = Process.Start(start) ?? throw new InvalidOperationException("The music engine did not start.");
            server.OutputDataReceived += (_, e) => Remember(e.Data);
            server.ErrorDataReceived += (_, e) => Remember(e.Data);
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Stored before the health check so that a timeout or cancellation below still leaves
            // the process where StopEngine can kill it.
            _server = server;
            Log.Info($"Music: engine started on port {_port} ({(Settings.UseGpu ? "graphics card if available" : "processor")})");

            var waited = Stopwatch.StartNew();
            // Loading can be slow, so the engine gets up to 60 seconds, polled every half second,
            // before it is treated as not answering.
            while (waited.Elapsed < TimeSpan.FromSeconds(60))
            {
                ct.ThrowIfCancellationRequested();
                // An exit before the first answer is reported with the engine's own last lines,
                // which usually name the missing file or DLL.
                if (server.HasExited)
                    throw new InvalidOperationException("The music engine closed right away: " + LastLog() +
                        " If it says a DLL is missing, install the Microsoft Visual C++ Redistributable (x64).");
                try
                {
                    using var health = await Http.GetAsync(Url("/health"), ct).ConfigureAwait(false);
                    if (health.IsSuccessStatusCode) return;
                }
                catch (HttpRequestException) { /* still starting */ }
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            throw new InvalidOperationException("The music engine did not answer. " + LastLog());
        }
        finally { EngineGate.Release(); }
    }

    /// <summary>Sends one job, follows it to the end, and returns what the engine answered with.</summary>
    private static async Task<(byte[] Body, string ContentType)> RunJobAsync(string path, string json, Stopwatch sw, string label, Action<string> report, CancellationToken ct)
    {
        using var response = await Http.PostAsync(Url(path), new StringContent(json, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("The music engine refused the request: " + (AceProtocol.Error(body) ?? body));

        var id = AceProtocol.JobId(body) ?? throw new InvalidOperationException("The music engine gave no job number.");
        // Cancelling the caller's token also asks the engine to drop the job; that request uses no
        // token, since the cancelled one would stop it from being sent.
        using var stopOnCancel = ct.Register(() => _ = Http.PostAsync(Url($"/job?id={id}&cancel=1"), null, CancellationToken.None));

        for (;;)
        {
            // The delay comes first, so even a job that is already done is polled after a second,
            // not at once.
            await Task.Delay(1000, ct).ConfigureAwait(false);
            // Touched on every poll so a long job never counts as idle and the engine is not
            // closed under it.
            _lastUsedUtc = DateTime.UtcNow;
            // If the engine dies mid-job, polling its port would only fail with a connection
            // error; this gives its log instead.
            if (!EngineRunning) throw new InvalidOperationException("The music engine stopped: " + LastLog());
            var answer = await Http.GetStringAsync(Url($"/job?id={id}"), ct).ConfigureAwait(false);
            switch (AceProtocol.Status(answer))
            {
                case "done":
                    using (var data = await Http.GetAsync(Url($"/job?id={id}&result=1"), ct).ConfigureAwait(false))
                    {
                        data.EnsureSuccessStatusCode();
                        return (await data.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
                                data.Content.Headers.ContentType?.ToString() ?? string.Empty);
                    }
                case "failed":
                    throw new InvalidOperationException("The music engine could not make it: " + LastLog() +
                        (Settings.UseGpu ? " With little graphics memory, choose the Light level or turn off the graphics card." : ""));
                // An engine-side cancel surfaces as an ordinary cancellation, the same as the
                // user's own.
                case "cancelled": throw new OperationCanceledException(ct);
                default: report($"{label}… {sw.Elapsed.TotalSeconds:0} s"); break;
            }
        }
    }

    private static string Url(string path) => $"http://127.0.0.1:{_port}{path}";

    private static int FreePort()
    {
        // Port zero asks the system for a free one; there is a tiny chance another program takes
        // it before the engine opens it, so a failed start is retried with a new port next time.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // The listener is stopped only after the system has assigned the port, which is then given
        // to the engine.
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static readonly Queue<string> ServerLog = new();

    /// <summary>Keeps the last lines the engine wrote, so that when it refuses to start the program can say why.</summary>
    private static void Remember(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (ServerLog)
        {
            // At most the 30 latest lines are kept, enough to hold the reason a start failed
            // without growing for a long-running engine.
            ServerLog.Enqueue(line.Trim());
            while (ServerLog.Count > 30) ServerLog.Dequeue();
        }
    }

    private static string LastLog()
    {
        lock (ServerLog)
        {
            // The server writes what it is doing and what has gone wrong through the same stream,
            // so the interesting lines are the failures rather than the most recent lines.
            var failures = ServerLog.Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                                                l.Contains("fatal", StringComparison.OrdinalIgnoreCase) ||
                                                l.Contains("fail", StringComparison.OrdinalIgnoreCase))
                                    .TakeLast(2).ToList();
            // With no line naming an error, the last two lines are shown; an empty log gives "no
            // details." instead of an empty message.
            var shown = string.Join(" ", failures.Count > 0 ? failures : ServerLog.TakeLast(2));
            // The whole kept log goes to the program's log, while the user sees only two lines.
            Log.Warn("Music engine: " + string.Join(" | ", ServerLog));
            return shown.Length == 0 ? "no details." : shown;
        }
    }

    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        // The counting starts at 2, the first file being the unnumbered one.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} {n}{Path.GetExtension(path)}";
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static void SaveTracks()
    {
        // Only the first 1000, the newest, are written; older ones stay in memory until the next
        // start.
        try { JsonFile.Save(TracksFile, Tracks.Take(1000).ToList()); }
        catch (Exception ex) { Log.Warn("Saving the song list failed", ex); }
    }

    private static string SettingsFile => Path.Combine(_folder, "settings.json");
    private static string TracksFile => Path.Combine(_folder, "tracks.json");
}
