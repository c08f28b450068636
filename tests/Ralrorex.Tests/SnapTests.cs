/*
 * Tests the Snap parts: the one-at-a-time job queue and the history it feeds, prompt files laid
 * over the built-in prompts, vision requests for each action, language guessing, cloud voice
 * requests, overlay geometry, settings and hotkeys, the vision engine and the resumable model
 * download. Each test instance builds AppPaths inside its own temporary folder and creates the
 * folders before a test runs; Dispose deletes the whole tree. Two helpers support the download
 * test. Inline passes progress reports straight to a lambda. FileServer is a small HTTP server
 * built on raw TCP that serves fixed bytes, honours a "bytes=N-" Range header and records the
 * range of each request, so the test can check that the download resumed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralrorex.Snap.Core.History;
using Ralrorex.Snap.Core.Imaging;
using Ralrorex.Snap.Core.Infrastructure;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Models;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Core.Text;
using Ralrorex.Snap.Engines;

namespace Ralrorex.Tests;

public sealed class SnapTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-snap-").FullName;
    /// <summary>
    /// Built in the constructor from three subfolders of the temporary folder; EnsureCreated runs
    /// before any store writes, so HistoryStore, settings and prompt files can assume the folders
    /// exist.
    /// </summary>
    readonly AppPaths _paths;

    public SnapTests()
    {
        _paths = new AppPaths(Path.Combine(_dir, "snap"), Path.Combine(_dir, "models"), Path.Combine(_dir, "logs"));
        _paths.EnsureCreated();
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task QueuedJobsRunOneAtATime_AndGoToTheHistoryWithOrWithoutTheirImage()
    {
        var history = new HistoryStore(_paths);
        var finished = new List<SnapJob>();
        var pending = new List<int>();
        var running = 0;
        var overlapped = false;
        var done = new TaskCompletionSource();
        await using (var queue = new JobQueue(async (job, ct) =>
        {
            // `overlapped` becomes true if a second job starts before the first has left the
            // handler, which would mean two jobs ran at once.
            overlapped |= Interlocked.Increment(ref running) > 1;
            await Task.Delay(30, ct);
            Interlocked.Decrement(ref running);
            // Describe jobs fail on purpose, so the failure path reaches JobFinished and the
            // history too.
            if (job.Action == SnapAction.Describe) throw new InvalidOperationException("Describing needs a vision model.");
            job.Result = "text " + job.Width;
            job.Engine = "Test engine";
        }))
        {
            // The pending count rises as each job is queued and falls back to zero as the jobs are
            // taken and finished; the assert below expects exactly 1, 2, 3, 2, 1, 0.
            queue.PendingChanged += pending.Add;
            queue.JobFinished += job =>
            {
                // As SnapModule.OnJobFinished does: every job goes to the history, the image only when kept.
                history.Add(job, keepImage: job.Width == 1, limit: 10);
                // JobFinished may be raised off the test thread, so the list is locked; the third
                // finished job releases the wait below.
                lock (finished) { finished.Add(job); if (finished.Count == 3) done.SetResult(); }
            };
            queue.Enqueue(new SnapJob { Action = SnapAction.ExtractText, ImagePng = [1, 2, 3], Width = 1, Height = 1 });
            queue.Enqueue(new SnapJob { Action = SnapAction.ExtractText, ImagePng = [4, 5, 6], Width = 2, Height = 2 });
            queue.Enqueue(new SnapJob { Action = SnapAction.Describe, ImagePng = [7], Width = 3, Height = 3 });
            // The timeout makes a stuck queue fail the test instead of hanging it; leaving the
            // using block then disposes the queue.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        Assert.False(overlapped);
        Assert.Equal([1, 2, 3, 2, 1, 0], pending);
        Assert.Equal([JobStatus.Succeeded, JobStatus.Done, JobStatus.Failed], finished.Select(j => j.Status));
        Assert.Equal("Describing needs a vision model.", finished[2].Error);
        // The handler waits 30 ms; checking for at least 20 leaves slack for timer resolution.
        Assert.True(finished[0].DurationMs >= 20);

        // A new store reads back what was saved, newest entry first, with the failed Describe
        // job's error as its text.
        var entries = new HistoryStore(_paths).Snapshot();
        Assert.Equal(["Describing needs a vision model.", "text 2", "text 1"], entries.Select(e => e.Text));
        Assert.Equal([true, false, false], entries.Select(e => e.Failed));
        // The kept image holds the first job's PNG bytes; the second job's image was never
        // written.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(history.ImagePath(entries[2])));
        Assert.False(File.Exists(history.ImagePath(entries[1])));

        // Removing an entry also deletes its image, and Clear leaves nothing for a new store to
        // load.
        history.Remove(entries[2].Id);
        Assert.False(File.Exists(history.ImagePath(entries[2])));
        history.Clear();
        Assert.Empty(new HistoryStore(_paths).Snapshot());
    }

    [Fact]
    public async Task StoppingAnIdleQueueEndsAtOnce_ARunningJobIsCancelledAndWaitedFor()
    {
        var ran = new TaskCompletionSource();
        var idle = new JobQueue((_, _) => Task.CompletedTask);
        idle.JobFinished += _ => ran.SetResult();
        idle.Enqueue(new SnapJob { Action = SnapAction.ExtractText });
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Snap's stop blocks the UI thread on this, so it must not need another thread's turn.
        Assert.True(idle.DisposeAsync().IsCompleted);

        var started = new TaskCompletionSource();
        SnapJob? cancelled = null;
        // The job waits with no end until the queue's token is cancelled, so disposing is what
        // ends it.
        var busy = new JobQueue(async (_, ct) => { started.SetResult(); await Task.Delay(Timeout.Infinite, ct); });
        busy.JobFinished += job => cancelled = job;
        busy.Enqueue(new SnapJob { Action = SnapAction.ExtractText });
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Disposing a busy queue cancels the running job and waits for it; the job still finishes,
        // with the error "Cancelled.".
        await busy.DisposeAsync();
        Assert.Equal("Cancelled.", cancelled?.Error);
    }

    [Fact]
    public void HistoryDropsTheOldestBeyondTheLimit_WithTheirImages()
    {
        var history = new HistoryStore(_paths);
        var jobs = Enumerable.Range(0, 3).Select(i => new SnapJob { Action = SnapAction.Ocr, ImagePng = [(byte)i] }).ToList();
        foreach (var job in jobs)
        {
            job.Status = JobStatus.Done;
            // With a limit of 2, adding the third job drops the oldest entry and its image file.
            history.Add(job, keepImage: true, limit: 2);
        }

        Assert.Equal([jobs[2].Id, jobs[1].Id], history.Snapshot().Select(e => e.Id));
        Assert.False(File.Exists(Path.Combine(_paths.HistoryImagesDir, jobs[0].Id + ".png")));
        // An Ocr entry is shown with the label "Read aloud".
        Assert.Equal("Read aloud", history.Snapshot()[0].ActionLabel);
    }

    [Fact]
    public void PromptFilesAreLaidOverTheBuiltIns_AndABrokenOneIsReported()
    {
        Assert.Equal(["midjourney", "stable-diffusion", "flux"], PromptLibrary.BuiltIn.Styles.Select(s => s.Id));
        Assert.Equal("Midjourney", PromptLibrary.BuiltIn.Style("midjourney")!.ToString());
        Assert.Null(PromptLibrary.BuiltIn.Style("gone"));

        const string mine = """
            { "version": "7", "describe": "Describe it briefly.",
              "styles": [ { "id": "flux", "name": "Flux (mine)", "instructions": "One sentence." },
                          { "id": "dalle", "instructions": "For DALL-E." } ] }
            """;
        // The files are named so "a-mine.json" sorts before "b-broken.json"; the second one has a
        // number where text is expected.
        File.WriteAllText(Path.Combine(_paths.PromptsDir, "a-mine.json"), mine);
        File.WriteAllText(Path.Combine(_paths.PromptsDir, "b-broken.json"), "{ \"describe\": 3 }");

        var library = PromptLibrary.Create(_paths.PromptsDir);
        // Only files that loaded are listed as sources, after "built-in"; the broken file is
        // reported in Errors by name instead.
        Assert.Equal(["built-in", "a-mine.json"], library.Sources.Select(s => s.File));
        Assert.Equal("7", library.Sources[1].Version);
        Assert.Contains("b-broken.json", Assert.Single(library.Errors));
        Assert.Equal("Describe it briefly.", library["describe"]);
        // Keys the file does not set keep the built-in text.
        Assert.Equal(PromptLibrary.BuiltIn["extractText"], library["extractText"]);
        // The file's "flux" replaces the built-in style in place, and the new "dalle" style is
        // added at the end.
        Assert.Equal(["midjourney", "stable-diffusion", "flux", "dalle"], library.Styles.Select(s => s.Id));
        Assert.Equal("One sentence.", library.Style("flux")!.Instructions);

        Assert.Equal("a-mine.json", PromptLibrary.Parse(mine, "a-mine.json").Sources[^1].File);
        // Each of these is refused: text that is not JSON, a file with only an unknown key, and a
        // style that has an id but no instructions.
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("not json", "x.json"));
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("{ \"other\": \"x\" }", "x.json"));
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("{ \"styles\": [ { \"id\": \"x\" } ] }", "x.json"));
    }

    [Fact]
    public void EachActionGetsItsOwnVisionRequest()
    {
        var prompts = PromptLibrary.BuiltIn;
        var page = VisionPrompts.Build(SnapAction.ExtractText, prompts, "flux", 1000, 1400, true);
        var line = VisionPrompts.Build(SnapAction.Ocr, prompts, "flux", 300, 40, false);
        Assert.Equal(prompts["extractText"], page.Instruction);
        // With these inputs, the full-page request asks for 4000 tokens and the single 300×40 line
        // asks for 256.
        Assert.Equal(4000, page.MaxTokens);
        Assert.Equal(256, line.MaxTokens);

        // For Describe, the boolean argument chooses between the "describeArabic" and "describe"
        // prompts.
        Assert.Equal(prompts["describeArabic"], VisionPrompts.Build(SnapAction.Describe, prompts, "", 10, 10, true).Instruction);
        Assert.Equal(prompts["describe"], VisionPrompts.Build(SnapAction.Describe, prompts, "", 10, 10, false).Instruction);

        var flux = VisionPrompts.Build(SnapAction.WriteMePrompt, prompts, "flux", 10, 10, false);
        Assert.Contains(prompts.Style("flux")!.Instructions, flux.Instruction);
        // The chosen style's instructions replace the "{style}" placeholder.
        Assert.DoesNotContain("{style}", flux.Instruction);
        // An unknown style falls back to the first one.
        var arabic = VisionPrompts.Build(SnapAction.WriteMePromptArabic, prompts, "gone", 10, 10, false);
        Assert.Contains(prompts.Style("midjourney")!.Instructions, arabic.Instruction);
        // The Arabic write-prompt instruction starts with the Arabic word checked here.
        Assert.StartsWith("اكتب", arabic.Instruction);
    }

    [Fact]
    public void LanguagesAreGuessed_AndMixedTextIsSplitIntoRuns()
    {
        // Digits in the text do not stop the Arabic guess; text made only of digits gives "en".
        Assert.Equal("ar", TextTools.GuessLanguage("مرحبا بك في البرنامج 2024"));
        Assert.Equal("de", TextTools.GuessLanguage("Die Straße ist nicht weit."));
        Assert.Equal("en", TextTools.GuessLanguage("This is the end."));
        Assert.Equal("en", TextTools.GuessLanguage("1234"));

        // The text is split by sentence, and neighbouring sentences in the same language join one
        // run: the two German sentences become a single run.
        var runs = LanguageRuns.Split("Hallo, wie geht es dir? Das ist ein Test. مرحبا بك في البرنامج. This is the end of the text.");
        Assert.Equal(
            [("de", "Hallo, wie geht es dir? Das ist ein Test."), ("ar", "مرحبا بك في البرنامج."), ("en", "This is the end of the text.")],
            runs);
        Assert.Empty(LanguageRuns.Split("   "));
    }

    [Fact]
    public void CloudVoiceRequestsAskForPcm_AndLongTextIsSentInParts()
    {
        // With an empty key and voice, the George voice, PCM at 24 kHz and the first model are
        // used, and a requested speed of 3 is sent as 1.2.
        var (eleven, body) = CloudVoices.ElevenLabsRequest("", "", "Hallo", 3);
        Assert.Equal($"https://api.elevenlabs.io/v1/text-to-speech/{CloudVoices.GeorgeVoiceId}/stream?output_format=pcm_24000", eleven);
        Assert.Equal("Hallo", (string)body["text"]!);
        Assert.Equal(CloudVoices.ElevenLabsModels[0].Id, (string)body["model_id"]!);
        Assert.Equal(1.2, (double)body["voice_settings"]!["speed"]!);

        // The trailing slash on the base URL does not double up, and the instructions are trimmed.
        var (openAi, request) = CloudVoices.OpenAiRequest("http://127.0.0.1:8000/v1/", "nova", "tts-1", " calm ", "Hi", 1.5);
        Assert.Equal("http://127.0.0.1:8000/v1/audio/speech", openAi);
        Assert.Equal("""{"model":"tts-1","input":"Hi","voice":"nova","response_format":"pcm","speed":1.5,"instructions":"calm"}""", request.ToJsonString());
        // Empty instructions leave the key out, and an empty base URL gives the OpenAI endpoint.
        Assert.False(CloudVoices.OpenAiRequest("", "", "", "", "Hi", 1).Body.ContainsKey("instructions"));
        Assert.Equal("https://api.openai.com/v1/audio/speech", CloudVoices.OpenAiRequest("", "", "", "", "Hi", 1).Endpoint);

        // With a 12-character limit: "One two." (8) fits whole; "Three four five." (16) is split
        // at a space into "Three four" and "five."; the unbroken run of 25 x is cut into 12 + 12 +
        // 1.
        var parts = CloudVoices.Parts("One two. Three four five. " + new string('x', 25), 12).ToList();
        Assert.Equal(["One two.", "Three four", "five.", "xxxxxxxxxxxx", "xxxxxxxxxxxx", "x"], parts);
        Assert.All(parts, p => Assert.True(p.Length <= 12));

        var voices = CloudVoices.ParseElevenLabsVoices("""
            { "voices": [ { "voice_id": "a1", "name": "Ana", "description": "warm" },
                          { "voice_id": "b2", "name": "Ben", "labels": { "accent": "british", "age": "old" } },
                          { "name": "no id" } ] }
            """);
        // An entry without a voice id is skipped; with no description, the label values are joined
        // with ", ".
        Assert.Equal([new CloudVoice("a1", "Ana", "warm"), new CloudVoice("b2", "Ben", "british, old")], voices);
    }

    [Fact]
    public void OverlayHitTestFindsTheHandles_AndDragsStayOnTheScreen()
    {
        // The box spans x 100–300 and y 100–200.
        var box = new Box(100, 100, 200, 100);
        // Points a few pixels outside an edge or corner still hit it: (103, 97) is just above the
        // top-left corner and x = 305 is just past the right edge.
        Assert.Equal(Handle.TopLeft, Geometry.HitTest(box, 103, 97));
        Assert.Equal(Handle.Right, Geometry.HitTest(box, 305, 150));
        Assert.Equal(Handle.Bottom, Geometry.HitTest(box, 200, 200));
        Assert.Equal(Handle.Move, Geometry.HitTest(box, 200, 150));
        Assert.Equal(Handle.None, Geometry.HitTest(box, 50, 150));

        // Moving by (900, −500) on an 800×600 screen stops where the box touches the right edge (x
        // = 800 − 200 = 600) and the top (y = 0).
        Assert.Equal(new Box(600, 0, 200, 100), Geometry.Drag(box, Handle.Move, 900, -500, 800, 600));
        // The right edge is pulled 900 pixels to the right but stops at the screen edge, x = 800,
        // which gives a width of 700.
        Assert.Equal(new Box(100, 100, 700, 100), Geometry.Drag(box, Handle.Right, 900, 0, 800, 600));
        // Dragging the left edge past the right one turns the box over.
        Assert.Equal(new Box(300, 100, 50, 100), Geometry.Drag(box, Handle.Left, 250, 40, 800, 600));

        // The shaft runs from (0, 0) to (10, 0); with length 5 and angle 90, both barb ends lie at
        // x = 10, one 5 above the line and one 5 below, 10 apart.
        var (left, right) = Geometry.ArrowHead(0, 0, 10, 0, 5, 90);
        Assert.Equal(10, left.X, 6);
        Assert.Equal(10, right.X, 6);
        Assert.Equal(10, Math.Abs(left.Y - right.Y), 6);
        // An image 2 pixels high counts as too small.
        Assert.True(ImageSizing.IsTooSmall(300, 2));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBack_AndABrokenFileFallsBack()
    {
        var settings = AppSettings.Load(_paths);
        Assert.Equal(HotkeyBinding.Default, settings.General.Hotkey);
        var changed = new List<string?>();
        // Only the Vision section is watched, so the hotkey and speech changes do not show up in
        // `changed`.
        settings.Vision.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // In Snap the key code comes first and the modifiers second.
        settings.General.Hotkey = new HotkeyBinding(0x53, HotkeyModifiers.Control | HotkeyModifiers.Shift);
        settings.Vision.TextEngine = TextEngine.Platform;
        settings.Vision.PromptStyle = "flux";
        // An empty NaturalGerman makes NaturalVoiceFor("de") return null after reloading.
        settings.Speech.NaturalGerman = "";
        settings.Save(_paths);

        var back = AppSettings.Load(_paths);
        Assert.Equal(["TextEngine", "PromptStyle"], changed);
        Assert.Equal(new HotkeyBinding(0x53, HotkeyModifiers.Control | HotkeyModifiers.Shift), back.General.Hotkey);
        Assert.Equal("Ctrl + Shift + S", back.General.Hotkey.ToString());
        // TextEngine.Platform is read back as TextEngine.WindowsOcr.
        Assert.Equal(TextEngine.WindowsOcr, back.Vision.TextEngine);
        Assert.Equal("flux", back.Vision.PromptStyle);
        Assert.Null(back.Speech.NaturalVoiceFor("de"));
        // Arabic, which was left unchanged, still resolves to a voice NaturalVoice.Find can look
        // up.
        Assert.NotNull(NaturalVoice.Find(back.Speech.NaturalVoiceFor("ar")));

        // A file that is not valid JSON loads as defaults instead of throwing.
        File.WriteAllText(_paths.SettingsFile, "{ broken");
        Assert.Equal(HotkeyBinding.Default, AppSettings.Load(_paths).General.Hotkey);
    }

    [Fact]
    public void HotkeysNeedAModifierUnlessTheKeyWorksAlone()
    {
        Assert.True(HotkeyBinding.Default.IsValid);
        // Some keys are valid with no modifier, such as 0x7C; a letter key (0x41) is not.
        Assert.True(new HotkeyBinding(0x7C, HotkeyModifiers.None).IsValid);
        Assert.False(new HotkeyBinding(0x41, HotkeyModifiers.None).IsValid);
        // Win+Shift with key 0x53 is reported as clashing with the Windows Snipping Tool; Ctrl+Alt
        // with the same key clashes with nothing known.
        Assert.Equal("Windows Snipping Tool", new HotkeyBinding(0x53, HotkeyModifiers.Win | HotkeyModifiers.Shift).KnownConflict());
        Assert.Null(new HotkeyBinding(0x53, HotkeyModifiers.Control | HotkeyModifiers.Alt).KnownConflict());
    }

    [Fact]
    public async Task TheVisionEngineAsksTheChosenOnlineModel_AndRefusesWithoutAnyModel()
    {
        var settings = new VisionSettings();
        VisionRequest? asked = null;
        using var engine = new VisionEngine(settings)
        {
            // The shell's OnlineAi.Vision: an engine for a reference that sees pictures, else null.
            OnlineModels = reference => reference == "cloud · vl"
                ? new RemoteVision("☁ vl", (png, request, onPiece, ct) => { asked = request; onPiece?.Invoke("a"); return Task.FromResult(" answer \n"); })
                : null,
        };
        // With no model chosen, the engine cannot answer and DescribeAsync throws.
        Assert.False(engine.CanAnswer);
        Assert.Equal("No vision model yet.", engine.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.DescribeAsync([1], new VisionRequest("x", 10, 0), CancellationToken.None));

        settings.OnlineModel = "cloud · vl";
        var request = VisionPrompts.Build(SnapAction.Describe, PromptLibrary.BuiltIn, "", 10, 10, false);
        var pieces = new List<string>();
        Assert.True(engine.CanAnswer);
        Assert.Equal("☁ vl", engine.ModelName);
        // The answer comes back trimmed, the streamed piece reaches the callback, and the request
        // object is passed through unchanged.
        Assert.Equal("answer", await engine.DescribeAsync([1], request, pieces.Add, CancellationToken.None));
        Assert.Same(request, asked);
        Assert.Equal(["a"], pieces);

        // The resolver returns null for a reference that cannot see pictures, so the engine cannot
        // answer.
        settings.OnlineModel = "cloud · text only";
        Assert.False(engine.CanAnswer);
    }

    [Fact]
    public async Task AVisionModelDownloadResumesItsPartFile()
    {
        // The weights are 8 × 400 = 3200 bytes, so the 1000-byte part file is an incomplete start.
        var weights = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("weights-", 400)));
        var projector = Encoding.ASCII.GetBytes("projector");
        using var server = new FileServer(new() { ["/m/model.gguf"] = weights, ["/m/mmproj.gguf"] = projector });
        var model = new VisionModel("Test", "test", server.Url + "m/model.gguf", server.Url + "m/mmproj.gguf", "1 KB", "", "");

        var main = ModelDownloader.MainPath(model, _paths);
        Directory.CreateDirectory(Path.GetDirectoryName(main)!);
        File.WriteAllBytes(main + ".part", weights[..1000]);
        Assert.True(ModelDownloader.HasPartialDownload(model, _paths));

        var reports = new List<(long, long)>();
        await ModelDownloader.DownloadAsync(model, _paths, new Inline(p => reports.Add((p.Received, p.Total))), CancellationToken.None);

        Assert.True(ModelDownloader.IsDownloaded(model, _paths));
        Assert.Equal(weights, File.ReadAllBytes(main));
        Assert.Equal(projector, File.ReadAllBytes(ModelDownloader.ProjectorPath(model, _paths)));
        // The main file resumes with "bytes=1000-"; the projector has no part file and is fetched
        // whole.
        Assert.Equal(["bytes=1000-", null], server.Ranges);
        // The last report counts both files: 3200 + 9 = 3209 received out of 3209, with the 1000
        // resumed bytes included.
        Assert.Equal((weights.Length + projector.Length, weights.Length + projector.Length), reports[^1]);

        ModelDownloader.Delete(model, _paths);
        // Delete removes both the finished files and any part file.
        Assert.False(ModelDownloader.IsDownloaded(model, _paths) || ModelDownloader.HasPartialDownload(model, _paths));
    }

    /// <summary>
    /// Calls the lambda at once on the reporting thread; Progress&lt;T&gt; would post to a
    /// synchronization context instead, and reports could arrive late or out of order.
    /// </summary>
    sealed class Inline(Action<Ralrorex.Flow.Core.Models.DownloadProgress> report) : IProgress<Ralrorex.Flow.Core.Models.DownloadProgress>
    {
        public void Report(Ralrorex.Flow.Core.Models.DownloadProgress value) => report(value);
    }

    /// <summary>Serves fixed files on 127.0.0.1, honouring a Range header, and notes each request's range.</summary>
    sealed class FileServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Url reads the port back from the bound endpoint.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly Dictionary<string, byte[]> _files;
        public List<string?> Ranges { get; } = [];
        public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

        public FileServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        async Task ServeAsync()
        {
            while (true)
            {
                // Each connection carries one request, and every response says "Connection:
                // close", so the client opens a new connection for each file.
                using var client = await _listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // The request line looks like "GET /m/model.gguf HTTP/1.1"; the second token is
                // the path.
                var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                string? range = null;
                // Headers are read until the blank line that ends them; only Range is kept.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
                // Ranges is read on the test thread while this loop runs in the background, so
                // adding to it is locked.
                lock (Ranges) Ranges.Add(range);
                var body = _files[path];
                // Only the open-ended "bytes=N-" form is parsed; N becomes the start offset.
                var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                var head = range is null
                    ? $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\nContent-Length: {body.Length - from}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                // The body is sent from the requested offset, which matches the Content-Range
                // header above.
                await stream.WriteAsync(body.AsMemory(from));
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
