/*
 * Tests services shared by the hub. They cover settings that persist and raise change events,
 * shortcut clash detection, the local model library, resumable downloads, installing and deleting
 * packs, a one-time import of standalone app data, and UI translation. RangeServer is a minimal
 * HTTP server over a raw TcpListener: it serves one byte array and records every Range header, so
 * the download tests can check resuming. Progress collects the reported values in a list. Each
 * test uses its own temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;

namespace Ralrorex.Tests;

public sealed class SharedTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-shared-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void HubSettingsAreSavedAndReadBack_AndABrokenFileFallsBackToDefaults()
    {
        var paths = new RalrorexPaths(_dir);
        var settings = RalrorexSettings.Load(paths);
        var changed = new List<string?>();
        // The handler is attached after Load, so only the two property sets below are recorded;
        // adding to PendingDeletes raises no event.
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        settings.Theme = ThemeChoice.Light;
        settings.MusicEnabled = false;
        settings.PendingDeletes.Add("old-folder");
        settings.Save(paths);

        var back = RalrorexSettings.Load(paths);
        Assert.Equal(["Theme", "MusicEnabled"], changed);
        Assert.Equal(ThemeChoice.Light, back.Theme);
        Assert.False(back.MusicEnabled);
        Assert.Equal(["old-folder"], back.PendingDeletes);

        // A corrupt settings file loads as defaults: the theme of a new instance, and MusicEnabled
        // true.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        Assert.Equal(new RalrorexSettings().Theme, RalrorexSettings.Load(paths).Theme);
        Assert.True(RalrorexSettings.Load(paths).MusicEnabled);
    }

    [Fact]
    public void ShortcutClashCheck_PairsLeftAndRightKeysAndIgnoresUnbound()
    {
        // Find treats Ctrl and Control as equal, since this pair and sameKey are reported as a
        // clash.
        var ctrlShiftA = new ShortcutInfo("Snap", "Capture", 0x41, KeyModifiers.Ctrl | KeyModifiers.Shift, "Ctrl + Shift + A", "snap");
        var sameKey = new ShortcutInfo("Write", "Open", 0x41, KeyModifiers.Control | KeyModifiers.Shift, "Ctrl + Shift + A", "write");
        var otherMods = new ShortcutInfo("Note", "New", 0x41, KeyModifiers.Ctrl, "Ctrl + A", "note");
        // 0xA2 and 0xA3 are the left and right Ctrl keys; Find pairs them as a clash even though
        // the codes differ.
        var leftCtrl = new ShortcutInfo("Flow", "Talk", 0xA2, KeyModifiers.None, "Left Ctrl", "flow");
        var rightCtrl = new ShortcutInfo("Calls", "Talk", 0xA3, KeyModifiers.None, "Right Ctrl", "calls");
        // Key 0 means unbound, and two unbound shortcuts do not clash with each other.
        var unbound1 = new ShortcutInfo("Chat", "Open", 0, KeyModifiers.None, "", "chat");
        var unbound2 = new ShortcutInfo("Media", "Record", 0, KeyModifiers.None, "", "media");

        // Pairs come back in input order with the earlier shortcut first; otherMods differs only
        // in its modifiers and clashes with nothing.
        var clashes = ShortcutConflicts.Find([ctrlShiftA, otherMods, sameKey, leftCtrl, rightCtrl, unbound1, unbound2]);

        Assert.Equal([(ctrlShiftA, sameKey), (leftCtrl, rightCtrl)], clashes);
    }

    [Fact]
    public void ALocalModelFileIsAddedToTheLibraryWithItsKind_AndKeptOnDisk()
    {
        var models = Path.Combine(_dir, "models");
        var file = Path.Combine(_dir, "ggml-small.bin");
        File.WriteAllBytes(file, new byte[64]);
        var notAModel = Path.Combine(_dir, "notes.gguf");
        File.WriteAllText(notAModel, "hello");

        // Detect accepts this file as Speech with no error and gives an error for the text file
        // named .gguf.
        var (kind, _, error) = ModelLibrary.Detect(file);
        Assert.Equal(LibraryModelKind.Speech, kind);
        Assert.Null(error);
        Assert.NotNull(ModelLibrary.Detect(notAModel).Error);

        // A new ModelLibrary on the same folder must see the added file flagged UserAdded, so Add
        // stores the entry on disk.
        var added = new ModelLibrary(models).Add(file, kind);
        var reopened = new ModelLibrary(models);
        Assert.Contains(reopened.For(LibraryModelKind.Speech), m => m.Path == added.Path && m.UserAdded);
        Assert.DoesNotContain(reopened.For(LibraryModelKind.Text), m => m.Path == added.Path);

        // Remove is stored as well: a fresh library sees no speech models.
        reopened.Remove(added);
        Assert.Empty(new ModelLibrary(models).For(LibraryModelKind.Speech));
    }

    [Fact]
    public async Task AModelDownloadResumesItsPartFile()
    {
        // 5000 bytes cycling through 0 to 255; the first 1200 are written beforehand as a .part
        // file.
        var body = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        using var server = new RangeServer(body);
        var folder = Path.Combine(_dir, "dl");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "model.bin.part"), body[..1200]);

        // DownloadAsync must ask for the bytes after the part file's length, append them and leave
        // only the final file.
        var path = await ModelDownload.DownloadAsync(server.Url + "model.bin", folder, null, CancellationToken.None);

        Assert.Equal(body, File.ReadAllBytes(path));
        // Exactly one request was made, with the Range bytes=1200-.
        Assert.Equal("bytes=1200-", server.Ranges.Single());
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public async Task APackIsInstalledMeasuredAndDeleted()
    {
        var body = new byte[3000];
        using var server = new RangeServer(body);
        // RangeServer serves the same 3000 bytes for both URLs; the second PackFile argument names
        // the file on disk.
        var pack = new Pack("engine", "Engine", "test pack", "MIT",
            [new PackFile(server.Url + "download/a.bin", "engine.bin", 3000), new PackFile(server.Url + "weights.bin", "weights.bin", 3000)]);
        var root = Path.Combine(_dir, "packs");
        var reports = new List<(long Done, long Total)>();

        Assert.False(PackStore.IsInstalled(root, pack));
        // Progress counts bytes across the whole pack, so the last report is 6000 of 6000.
        await PackStore.InstallAsync(root, pack, new Progress(reports), CancellationToken.None);

        Assert.True(PackStore.IsInstalled(root, pack));
        Assert.True(File.Exists(PackStore.PathOf(root, pack, pack.Files[0])));
        // SizeOnDisk adds up the installed files: 2 × 3000.
        Assert.Equal(6000, PackStore.SizeOnDisk(PackStore.FolderOf(root, pack)));
        Assert.Equal((6000, 6000), reports[^1]);
        // TryDelete returns true once the folder is removed, after which the pack is not
        // installed.
        Assert.True(PackStore.TryDelete(PackStore.FolderOf(root, pack)));
        Assert.False(PackStore.IsInstalled(root, pack));
    }

    [Fact]
    public void TheStandaloneAppsAreImportedOnce_WithoutTheirModels()
    {
        var paths = new RalrorexPaths(Path.Combine(_dir, "Ralrorex"));
        // The standalone Flow data sits in RalrorexTalkFlow, next to the hub folder.
        var flow = Path.Combine(_dir, "RalrorexTalkFlow");
        Directory.CreateDirectory(Path.Combine(flow, "models"));
        Directory.CreateDirectory(Path.Combine(flow, "prompts"));
        File.WriteAllText(Path.Combine(flow, "settings.json"), "{\"old\":1}");
        File.WriteAllText(Path.Combine(flow, "dictionary.json"), "[]");
        File.WriteAllText(Path.Combine(flow, "prompts", "mine.json"), "{}");
        File.WriteAllText(Path.Combine(flow, "models", "ggml-base.bin"), "weights");

        // The first run copies the Flow data without its models folder; no Snap data exists, so
        // ImportedSnap is false.
        var first = LegacyImport.Run(paths);

        Assert.Equal(new LegacyImport.Result(ImportedFlow: true, ImportedSnap: false), first);
        Assert.True(File.Exists(Path.Combine(paths.FlowDir, "dictionary.json")));
        Assert.True(File.Exists(Path.Combine(paths.FlowDir, "prompts", "mine.json")));
        Assert.False(Directory.Exists(Path.Combine(paths.FlowDir, "models")));

        File.WriteAllText(Path.Combine(paths.FlowDir, "settings.json"), "{\"new\":1}");
        // A second run returns null and leaves the settings changed since the first import
        // untouched.
        Assert.Null(LegacyImport.Run(paths));
        Assert.Equal("{\"new\":1}", File.ReadAllText(Path.Combine(paths.FlowDir, "settings.json")));
    }

    [Fact]
    public void TheTranslationTableGivesArabicAndGerman_AndUnknownTextStaysEnglish()
    {
        try
        {
            // Use sets the language for the whole process, so the finally block restores English
            // for later tests.
            UiText.Use(LanguageChoice.Arabic);
            Assert.Equal("الإعدادات", UiText.T("Settings"));
            Assert.Equal("Not a known phrase", UiText.T("Not a known phrase"));
            UiText.Use(LanguageChoice.German);
            Assert.Equal("Alle Tastenkürzel", UiText.T("All shortcuts"));
        }
        finally { UiText.Use(LanguageChoice.English); }
    }

    /// <summary>
    /// Adds each report to the list as it arrives, so the test can read the final one.
    /// </summary>
    sealed class Progress(List<(long, long)> list) : IProgress<(long Done, long Total)>
    {
        public void Report((long Done, long Total) value) => list.Add(value);
    }

    /// <summary>A small HTTP server on 127.0.0.1 that serves one body for any path and honours Range.</summary>
    sealed class RangeServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Url reads after Start.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly byte[] _body;
        public List<string> Ranges { get; } = new();
        public string Url { get; }

        public RangeServer(byte[] body)
        {
            _body = body;
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// Handles one connection at a time: it reads header lines up to the blank line, keeps any
        /// Range start, writes the body from that offset and closes.
        /// </summary>
        async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener in Dispose makes the accept throw, which ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string? line; long from = 0;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                        if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        {
                            var range = line[6..].Trim();
                            lock (Ranges) Ranges.Add(range);
                            // Reads N from bytes=N- and uses it as the offset into the body.
                            from = long.Parse(range["bytes=".Length..].TrimEnd('-'));
                        }
                    var part = _body[(int)from..];
                    // A nonzero offset answers 206, otherwise 200; Content-Length is the rest of
                    // the body, for example 3800 for a resume at 1200 of 5000.
                    var head = (from > 0 ? "HTTP/1.1 206 Partial Content" : "HTTP/1.1 200 OK")
                        + $"\r\nContent-Length: {part.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(part);
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
