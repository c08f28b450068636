/*
 * Tests the dictation core from end to end: dictionary corrections, the pipeline's cleanup and
 * translation paths, push-to-talk timing, prompt-file layering, the history store, the online
 * client in both of its API forms, engine choice, the helper protocol, a damaged speech model and
 * resumable downloads. Each test gets a fresh temp folder tree that is deleted afterwards. Fakes
 * stand in for the transcriber, text processor and speech backend, and TestServer records real
 * HTTP requests on loopback. Speech() yields one second of a 220 Hz sine at 16 kHz with amplitude
 * 0.3 as the audio input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Flow.Core.Dictionary;
using Ralrorex.Flow.Core.History;
using Ralrorex.Flow.Core.Hotkeys;
using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Flow.Core.Models;
using Ralrorex.Flow.Core.Pipeline;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Engines;
using Whisper.net;

namespace Ralrorex.Tests;

/// <summary>
/// xUnit creates one instance per test, so the constructor and Dispose act as per-test setup and
/// teardown.
/// </summary>
public sealed class FlowTests : IDisposable
{
    /// <summary>
    /// The "N" Guid format has no hyphens, which gives each test a unique folder name under the
    /// temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "flow-tests-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;

    public FlowTests()
    {
        _paths = new AppPaths(Path.Combine(_root, "flow"), Path.Combine(_root, "models"), Path.Combine(_root, "logs"));
        // Later tests write straight into PromptsDir, WhisperModelsDir and LlmModelsDir without
        // creating them, so they rely on this call.
        _paths.EnsureCreated();
    }

    /// <summary>
    /// The recursive delete removes everything a test wrote, including the saved dictionary,
    /// history and model files.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    // ---- Dictation pipeline (push-to-talk's processing, the dictionary page's entries, translation)

    [Fact]
    public void Dictionary_corrections_do_not_correct_their_own_result_again()
    {
        // Heard lists comma-separated variants, so both "node js" and "node" map to "Node.js".
        var corrector = new DictionaryCorrector([new DictionaryEntry { Written = "Node.js", Heard = "node js, node" }]);
        var once = corrector.Apply("I use node js and node.", new List<AppliedCorrection>());
        Assert.Equal("I use Node.js and Node.js.", once);
        // Running the corrector a second time must leave "Node.js" alone, even though "node" is
        // one of its heard forms.
        Assert.Equal(once, corrector.Apply(once, new List<AppliedCorrection>()));
    }

    [Fact]
    public async Task Dictation_is_cleaned_corrected_by_the_saved_dictionary_and_translated()
    {
        var saved = new DictionaryData();
        saved.Entries.Add(new DictionaryEntry { Written = "OpenAI", Heard = "open ai" });
        // Saving here and loading again at the ProcessAsync call makes the test cover the
        // dictionary's round trip through disk.
        saved.Save(_paths);

        // The fake answers the same German sentence whatever the prompt says.
        var ai = new FakeProcessor(_ => "Ich nutze OpenAI jeden Tag.");
        var pipeline = new DictationPipeline(new FakeTranscriber("Um, I use open ai every day."), () => ai);
        // AiCleanup off: the translation must still run.
        var profile = new DictationProfile { Spoken = SpokenLanguage.English, Output = OutputLanguage.German, AiCleanup = false };
        // Stages are collected through SyncProgress so they are already in the list when the
        // asserts run.
        var stages = new List<PipelineStage>();

        var result = await pipeline.ProcessAsync(Speech(), profile, new AppSettings(), DictionaryData.Load(_paths), new SyncProgress<PipelineStage>(stages.Add), default);

        Assert.Equal(DictationOutcome.Success, result.Outcome);
        Assert.Equal("Ich nutze OpenAI jeden Tag.", result.Text);
        Assert.True(result.UsedAi);
        Assert.Equal("de", result.OutputLanguage);
        // The filler "Um," has been removed and the correction is in place before the AI sees the
        // text, as the user message below shows.
        Assert.Contains(new AppliedCorrection("open ai", "OpenAI"), result.Corrections);
        Assert.Contains("German", ai.Prompts[0].Messages[0].Content);
        // The corrected transcript is wrapped in transcript tags as the second message, after a
        // system message that names the target language.
        Assert.Equal("<transcript>\nI use OpenAI every day.\n</transcript>", ai.Prompts[0].Messages[1].Content);
        Assert.Contains(PipelineStage.Translating, stages);
    }

    [Fact]
    public async Task Dictation_fails_when_the_translation_cannot_happen_and_keeps_text_when_cleanup_fails()
    {
        var transcriber = new FakeTranscriber("Good morning everyone.");
        var german = new DictationProfile { Spoken = SpokenLanguage.English, Output = OutputLanguage.German };

        // The factory returns null, meaning no text model. German output then fails before any
        // audio is transcribed, so Calls stays 0.
        var noModel = await new DictationPipeline(transcriber, () => null).ProcessAsync(Speech(), german, new AppSettings(), new DictionaryData(), null, default);
        Assert.Equal(DictationOutcome.Failed, noModel.Outcome);
        Assert.Contains("needs an AI model", noModel.Message);
        Assert.Equal(0, transcriber.Calls);

        // The processor throws, which simulates a server error. Its message must reach the failed
        // result.
        var broken = new FakeProcessor(_ => throw new HttpRequestException("server down"));
        var failed = await new DictationPipeline(transcriber, () => broken).ProcessAsync(Speech(), german, new AppSettings(), new DictionaryData(), null, default);
        Assert.Equal(DictationOutcome.Failed, failed.Outcome);
        Assert.Contains("server down", failed.Message);

        // With no translation needed, a failed cleanup is not fatal: the raw transcript is kept,
        // UsedAi is false and a message explains what happened.
        var english = new DictationProfile { Spoken = SpokenLanguage.English, Output = OutputLanguage.SameAsSpoken, AiCleanup = true };
        var kept = await new DictationPipeline(transcriber, () => broken).ProcessAsync(Speech(), english, new AppSettings(), new DictionaryData(), null, default);
        Assert.Equal(DictationOutcome.Success, kept.Outcome);
        Assert.Equal("Good morning everyone.", kept.Text);
        Assert.False(kept.UsedAi);
        Assert.NotNull(kept.Message);
    }

    [Fact]
    public async Task Without_a_text_model_Whisper_translates_into_English_and_an_untranslated_answer_fails()
    {
        var profile = new DictationProfile { Spoken = SpokenLanguage.Arabic, Output = OutputLanguage.English };
        var translated = new FakeTranscriber("I will be late today.");

        // Without a text model, English output is asked of the transcriber through
        // TranslateToEnglish.
        var ok = await new DictationPipeline(translated, () => null).ProcessAsync(Speech(), profile, new AppSettings(), new DictionaryData(), null, default);
        Assert.Equal(DictationOutcome.Success, ok.Outcome);
        Assert.Equal("I will be late today.", ok.Text);
        Assert.True(translated.Requests[0].TranslateToEnglish);

        // If the transcriber returns non-English text anyway, the result fails, but RawTranscript
        // still holds what was heard.
        var untranslated = await new DictationPipeline(new FakeTranscriber("رح اتأخر اليوم"), () => null).ProcessAsync(Speech(), profile, new AppSettings(), new DictionaryData(), null, default);
        Assert.Equal(DictationOutcome.Failed, untranslated.Outcome);
        Assert.Equal("رح اتأخر اليوم", untranslated.RawTranscript);
    }

    // ---- Push-to-talk

    [Fact]
    public void Push_to_talk_completes_on_release_and_cancels_short_presses_and_shortcuts()
    {
        var profiles = DictationProfile.CreateDefaults();
        // As the inline comments say, profiles[0] is held with Right Ctrl alone and profiles[1]
        // with Right Ctrl plus Shift. A press must last 250 ms to count.
        var tracker = new PushToTalkTracker { MinHoldMs = 250 };
        tracker.SetProfiles(profiles);
        var events = new List<string>();
        tracker.Armed += p => events.Add("armed " + p.Name);
        tracker.Activated += p => events.Add("active " + p.Name);
        tracker.ProfileChanged += p => events.Add("changed " + p.Name);
        tracker.Completed += p => events.Add("done " + p.Name);
        tracker.Cancelled += (p, r) => events.Add("cancel " + r);

        // Timeline: arm at 0, no activation at 100 (less than 250), Shift at 150 switches to
        // profiles[1], activation at 300. The hold is measured from the first key at 0, not from
        // the Shift press.
        tracker.KeyDown(0xA3, 0);      // Right Ctrl
        tracker.Tick(100);
        tracker.KeyDown(0xA0, 150);    // Shift joins: the Right Ctrl + Shift profile
        tracker.Tick(300);
        Assert.Equal(PushToTalkState.Active, tracker.State);
        // Letting go of Shift at 400 neither switches back nor cancels. Releasing Ctrl at 500
        // completes with profiles[1].
        tracker.KeyUp(0xA0, 400);
        tracker.KeyUp(0xA3, 500);
        Assert.Equal(PushToTalkState.Idle, tracker.State);

        tracker.KeyDown(0xA3, 1000);
        // A 100 ms hold is under MinHoldMs, so the tracker cancels with TooShort.
        tracker.KeyUp(0xA3, 1100);     // too short
        tracker.KeyDown(0xA3, 2000);
        // Any other key while the trigger is held cancels, so shortcuts such as Ctrl+C are not
        // taken for dictation.
        tracker.KeyDown(0x43, 2050);   // Ctrl+C

        Assert.Equal(new[]
        {
            "armed " + profiles[0].Name, "changed " + profiles[1].Name, "active " + profiles[1].Name, "done " + profiles[1].Name,
            "armed " + profiles[0].Name, "cancel TooShort",
            "armed " + profiles[0].Name, "cancel OtherKeyPressed",
        }, events);
    }

    // ---- Prompt files

    [Fact]
    public void Prompt_files_in_the_prompts_folder_are_layered_and_broken_ones_reported()
    {
        // a.json overrides only the cleanup prompt, so translate falls back to the built-in text.
        File.WriteAllText(Path.Combine(_paths.PromptsDir, "a.json"), """{ "version": "7", "cleanup": "Tidy this {language} text." }""");
        // The broken file lands in Errors, with a message starting with its file name, and does
        // not stop a.json from loading.
        File.WriteAllText(Path.Combine(_paths.PromptsDir, "b.json"), "{ not json");

        var library = PromptLibrary.Create(_paths.PromptsDir);

        Assert.Equal("Tidy this {language} text.", library.Cleanup);
        Assert.Equal(PromptLibrary.BuiltIn.Translate, library.Translate);
        Assert.Contains(new PromptSource("a.json", "7"), library.Sources);
        Assert.StartsWith("b.json", Assert.Single(library.Errors));
        // A file with a version but no prompt text is rejected when it is parsed directly.
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("""{ "version": "1" }""", "empty.json"));
        // The built-in JSON must itself parse without throwing.
        PromptLibrary.Parse(PromptLibrary.BuiltInJson, "prompts.json");
    }

    // ---- History

    [Fact]
    public void History_is_added_limited_listed_removed_and_kept_on_disk()
    {
        var store = new HistoryStore(_paths);
        var changes = 0;
        store.Changed += () => changes++;
        var entries = Enumerable.Range(1, 3).Select(i => new HistoryEntry { Text = "t" + i }).ToList();
        // With limit 2, the third add drops the oldest entry and the snapshot lists the newest
        // first.
        foreach (var entry in entries) store.Add(entry, limit: 2);

        Assert.Equal(new[] { "t3", "t2" }, store.Snapshot().Select(e => e.Text));
        store.Remove(entries[1].Id);
        // Fresh store instances read from disk, which proves that Remove and Clear are persisted.
        Assert.Equal(entries[2].Id, Assert.Single(new HistoryStore(_paths).Snapshot()).Id);
        store.Clear();
        Assert.Empty(new HistoryStore(_paths).Snapshot());
        // Three adds, one remove and one clear make 5 events, so trimming to the limit raises no
        // extra one.
        Assert.Equal(5, changes);
    }

    // ---- Online client

    [Fact]
    public async Task Online_client_streams_an_OpenAI_style_answer_with_a_picture_and_lists_models()
    {
        using var server = new TestServer(async (ctx, body) =>
        {
            // The model ids are sent unsorted. ListModelsAsync must return them sorted.
            if (ctx.Request.Url!.AbsolutePath == "/v1/models") await Reply(ctx, "application/json", """{"data":[{"id":"b-model"},{"id":"a-model"}]}""");
            else await Reply(ctx, "text/event-stream",
                "data: {\"choices\":[{\"delta\":{\"content\":\"Hel\"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}]}\n\ndata: [DONE]\n\n");
        });
        // The BaseUrl has no trailing slash here, while the second API form's test uses one. Both
        // must lead to paths under /v1/.
        var provider = new OnlineProvider { Name = "Test", Kind = OnlineApiKind.OpenAi, BaseUrl = server.Url + "v1" };
        using var client = new OnlineClient(provider, "gpt-test", "sk-1", TimeSpan.FromSeconds(10));
        var pieces = new List<string>();

        // Images go in as byte arrays, and the request must carry this one as an image/png data
        // URL. Each streamed delta is handed to pieces.Add as it arrives.
        var answer = await client.CompleteAsync(Prompt(), [[0x89, (byte)'P', (byte)'N', (byte)'G']], pieces.Add, default);

        Assert.Equal("Hello", answer);
        Assert.Equal(new[] { "Hel", "lo" }, pieces);
        // TestServer records each request before its handler runs, so Requests[0] is the
        // completion call.
        var (path, headers, sent) = server.Requests[0];
        Assert.Equal("/v1/chat/completions", path);
        Assert.Equal("Bearer sk-1", headers["Authorization"]);
        Assert.True(sent["stream"]!.GetValue<bool>());
        Assert.Equal("system", sent["messages"]![0]!["role"]!.ToString());
        Assert.StartsWith("data:image/png;base64,", sent["messages"]![1]!["content"]![0]!["image_url"]!["url"]!.ToString());
        // Listing models works with a null key.
        Assert.Equal(new[] { "a-model", "b-model" }, await OnlineClient.ListModelsAsync(provider, null, default));
    }

    [Fact]
    public async Task Online_client_speaks_the_Anthropic_messages_API_and_reports_refusals()
    {
        using var server = new TestServer(async (ctx, body) =>
        {
            // Asking for the model "missing" gets a 404 with an error body, to test how failures
            // are reported.
            if (body?["model"]?.ToString() == "missing")
                await Reply(ctx, "application/json", """{"type":"error","error":{"type":"not_found_error","message":"model: missing"}}""", 404);
            else if (ctx.Request.Url!.AbsolutePath == "/v1/models") await Reply(ctx, "application/json", """{"data":[{"id":"claude-x"}],"has_more":false}""");
            else await Reply(ctx, "text/event-stream",
                "event: message_start\ndata: {\"type\":\"message_start\"}\n\n" +
                "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Hi \"}}\n\n" +
                "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"there\"}}\n\n" +
                "event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n");
        });
        var provider = new OnlineProvider { Name = "Claude", Kind = OnlineApiKind.Anthropic, BaseUrl = server.Url + "v1/" };
        using var client = new OnlineClient(provider, "claude-test", "key-1", TimeSpan.FromSeconds(10));

        // This overload takes no images and no streaming callback, yet the streamed text deltas
        // are still joined together.
        Assert.Equal("Hi there", await client.CompleteAsync(Prompt(), default));

        var (path, headers, sent) = server.Requests[0];
        Assert.Equal("/v1/messages", path);
        Assert.Equal("key-1", headers["x-api-key"]);
        // Only the presence of the version header is checked, not its value.
        Assert.NotNull(headers["anthropic-version"]);
        // In this API form the system message moves to a top-level system field, leaving only the
        // user message. max_tokens comes from Prompt()'s 200.
        Assert.Equal("Be brief.", sent["system"]!.ToString());
        Assert.Equal("user", Assert.Single(sent["messages"]!.AsArray())!["role"]!.ToString());
        Assert.Equal(200, sent["max_tokens"]!.GetValue<int>());
        Assert.Equal(new[] { "claude-x" }, await OnlineClient.ListModelsAsync(provider, "key-1", default));

        using var missing = new OnlineClient(provider, "missing", "key-1", TimeSpan.FromSeconds(10));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => missing.CompleteAsync(Prompt(), default));
        // The message from the error body must appear in the exception.
        Assert.Contains("model: missing", error.Message);
    }

    [Fact]
    public async Task Online_client_returns_the_tool_calls_a_model_makes()
    {
        // A plain JSON reply with no stream; the tool-call arguments arrive as a JSON string
        // inside the message.
        using var server = new TestServer((ctx, body) => Reply(ctx, "application/json",
            """{"choices":[{"message":{"content":"Searching.","tool_calls":[{"type":"function","function":{"name":"search","arguments":"{\"queries\":[\"x\"]}"}}]}}]}"""));
        var provider = new OnlineProvider { Name = "Test", Kind = OnlineApiKind.OpenAi, BaseUrl = server.Url };
        using var client = new OnlineClient(provider, "m", null, TimeSpan.FromSeconds(10));
        var tool = new ToolSpec("search", "Search the web.", new JsonObject { ["type"] = "object" });

        var turn = await client.CompleteWithToolsAsync(Prompt(), [tool], null, default);

        Assert.Equal("Searching.", turn.Text);
        var call = Assert.Single(turn.Calls);
        Assert.Equal("search", call.Name);
        // The arguments string is parsed into a JSON object that can be indexed.
        Assert.Equal("x", call.Arguments["queries"]![0]!.ToString());
        Assert.Equal("search", server.Requests[0].Body["tools"]![0]!["function"]!["name"]!.ToString());
        // A null key means no Authorization header is sent at all.
        Assert.Null(server.Requests[0].Headers["Authorization"]);
    }

    // ---- Engines

    [Fact]
    public void Engine_manager_gives_the_processor_the_settings_choose()
    {
        var settings = new AppSettings();
        string? unprotected = null;
        // The unprotect delegate records its result, so the test can check that the stored key was
        // unprotected before use.
        using var engines = new EngineManager(settings, k => unprotected = "plain-" + k);
        var online = new OnlineClient(new OnlineProvider { Name = "P" }, "m", null, TimeSpan.FromSeconds(5));
        // The resolver maps only the reference "p::m" to the prepared client.
        engines.OnlineModels = reference => reference == "p::m" ? online : null;

        // Default settings give no text processor.
        Assert.Null(engines.GetTextProcessor());

        settings.Ai.Provider = AiProvider.OpenAiCompatible;
        settings.Ai.EndpointUrl = "http://127.0.0.1:9/v1";
        settings.Ai.EndpointModel = "llama";
        settings.Ai.ProtectedApiKey = "secret";
        var server = Assert.IsType<OnlineClient>(engines.GetTextProcessor());
        Assert.Equal("AI server · llama", server.Name);
        Assert.Equal("plain-secret", unprotected);
        // Unchanged settings return the same cached instance.
        Assert.Same(server, engines.GetTextProcessor());

        settings.Ai.Provider = AiProvider.Online;
        settings.Ai.OnlineModel = "p::m";
        Assert.Same(online, engines.GetTextProcessor());

        settings.Ai.Provider = AiProvider.LocalModel;
        settings.Ai.LocalModelPath = Path.Combine(_root, "missing.gguf");
        // A local model path that does not exist yields no processor.
        Assert.Null(engines.GetTextProcessor());
        settings.Ai.LocalModelPath = Path.Combine(_paths.LlmModelsDir, "model.gguf");
        File.WriteAllText(settings.Ai.LocalModelPath, "");
        var local = Assert.IsType<LlamaTextProcessor>(engines.GetTextProcessor());
        // An empty file is enough to get a LlamaTextProcessor, which has not loaded anything yet.
        Assert.False(local.IsLoaded);
    }

    [Fact]
    public async Task Asr_helper_answers_the_host_client_over_the_protocol()
    {
        if (OperatingSystem.IsWindows()) return; // the test's relay to the helper is bash's /dev/tcp
        // Port 0 lets the OS choose a free port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var helper = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var stream = socket.GetStream();
            // The helper side of the protocol is served over the accepted socket, with the fake
            // backend.
            AsrProtocol.Serve(stream, stream, () => new FakeBackend());
        });
        // bash opens a TCP connection on fd 3. Background cat copies the socket to stdout and
        // foreground cat copies stdin to the socket, so the client's process pipes reach the
        // helper.
        using var client = new AsrHostClient(_ => new ProcessStartInfo("bash")
        {
            ArgumentList = { "-c", $"exec 3<>/dev/tcp/127.0.0.1/{port}; cat <&3 2>/dev/null & cat >&3" },
        });

        // 1600 samples and one vocabulary word give the fake's "1600 samples, 1 words". The device
        // name comes from the backend's Load.
        var result = await client.TranscribeAsync("model.gguf", false, new float[1600], "de", ["Ralrorex"], null, default);
        Assert.Equal("1600 samples, 1 words", result.Text);
        Assert.Equal("de", result.DetectedLanguage);
        Assert.Equal("fake on cpu", client.Device);

        // The backend's exception reaches the client as InvalidOperationException with the same
        // message, and the client still answers the next call.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.TranscribeAsync("model.gguf", false, new float[10], "xx", [], null, default));
        Assert.Equal("Unsupported language xx", error.Message);
        // With a null language the fake reports "en".
        Assert.Equal("en", (await client.TranscribeAsync("model.gguf", false, new float[10], null, [], null, default)).DetectedLanguage);

        // A cancelled transcription ends the helper, so no later one reads the abandoned reply.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // "slow" makes the backend sleep 2 s, so the 300 ms token fires first.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.TranscribeAsync("model.gguf", false, new float[10], "slow", [], null, cancel.Token));
        Assert.False(client.IsLoaded);
        client.Stop();
        listener.Stop();
    }

    [Fact]
    public async Task A_damaged_Whisper_model_fails_at_load_and_its_status_says_so()
    {
        var model = Path.Combine(_paths.WhisperModelsDir, "ggml-base.bin");
        // Plain text in place of a model file, to force a load failure.
        File.WriteAllText(model, "not a model");
        using var whisper = new WhisperTranscriber(new SpeechSettings { ModelPath = model });

        await Assert.ThrowsAsync<WhisperModelLoadException>(() => whisper.WarmUpAsync());
        Assert.False(whisper.IsLoaded);
        // The status names only the file, not its full path.
        Assert.Equal("Failed to load: ggml-base.bin", whisper.Status);
    }

    // ---- Model downloads

    [Fact]
    public async Task Whisper_model_downloads_into_its_folder_resuming_the_part_file()
    {
        // The cast wraps, so the bytes run 0 to 255 and repeat, giving 1000 bytes with a known
        // pattern.
        var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        string? range = null;
        using var server = new TestServer(async (ctx, _) =>
        {
            range = ctx.Request.Headers["Range"];
            // Reads N from a "bytes=N-" header. With no header it sends from 0.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            // A range answer returns 206 with Content-Range and only the remaining bytes, as
            // resumable downloads expect.
            ctx.Response.StatusCode = from > 0 ? 206 : 200;
            if (from > 0) ctx.Response.Headers["Content-Range"] = $"bytes {from}-999/1000";
            ctx.Response.ContentLength64 = content.Length - from;
            await ctx.Response.OutputStream.WriteAsync(content.AsMemory(from));
            ctx.Response.Close();
        });
        // Speech and text models go into separate folders.
        Assert.StartsWith(_paths.WhisperModelsDir, ModelDownloader.TargetPath(ModelCatalog.Whisper[0], _paths));
        Assert.StartsWith(_paths.LlmModelsDir, ModelDownloader.TargetPath(ModelCatalog.Llm[0], _paths));

        var model = new CatalogModel("t", ModelKind.Speech, "Test", "ggml-test.bin", server.Url + "ggml-test.bin", 1000, "");
        var target = ModelDownloader.TargetPath(model, _paths);
        // A 400-byte part file already exists, so the download must resume from byte 400.
        File.WriteAllBytes(target + ".part", content[..400]);
        var reports = new List<DownloadProgress>();

        Assert.Equal(target, await ModelDownloader.DownloadAsync(model, _paths, new SyncProgress<DownloadProgress>(reports.Add), default));

        Assert.Equal("bytes=400-", range);
        // The finished target holds all 1000 bytes in order, so the part and the resumed tail were
        // joined correctly.
        Assert.Equal(content, File.ReadAllBytes(target));
        Assert.True(ModelDownloader.IsDownloaded(model, _paths));
        // The final progress report is 1.0.
        Assert.Equal(1.0, reports[^1].Fraction);
    }

    // ---- Helpers

    private static float[] Speech() =>
        Enumerable.Range(0, 16000).Select(i => 0.3f * MathF.Sin(i * 2 * MathF.PI * 220 / 16000)).ToArray();

    /// <summary>
    /// A system message and a user message, with 200 as the token limit that the second API form
    /// sends as max_tokens.
    /// </summary>
    private static LlmPrompt Prompt() => new([new LlmMessage("system", "Be brief."), new LlmMessage("user", "Hi")], 200);

    /// <summary>
    /// Closing the response ends the body, which is how the streaming client sees the end of the
    /// stream.
    /// </summary>
    private static async Task Reply(HttpListenerContext ctx, string type, string text, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(text);
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Calls the callback inline on the reporting thread, unlike Progress&lt;T&gt;, which posts its
    /// callbacks, so asserts see every report at once.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Returns the fixed text whatever the audio, echoes the requested language as detected, and
    /// records every request.
    /// </summary>
    private sealed class FakeTranscriber(string text) : ITranscriber
    {
        public List<TranscriptionRequest> Requests { get; } = [];
        public int Calls => Requests.Count;
        public string Status => "fake";
        public bool IsConfigured => true;
        public Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new TranscriptionResult(text, request.LanguageCode));
        }
    }

    /// <summary>
    /// Records each prompt and answers through the given function, which may also throw.
    /// </summary>
    private sealed class FakeProcessor(Func<LlmPrompt, string> answer) : ITextProcessor
    {
        public List<LlmPrompt> Prompts { get; } = [];
        public string Status => "fake";
        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct)
        {
            Prompts.Add(prompt);
            return Task.FromResult(answer(prompt));
        }
    }

    /// <summary>
    /// Two magic language values: "slow" delays the answer and "xx" throws, so cancellation and
    /// error relay can be tested.
    /// </summary>
    private sealed class FakeBackend : IAsrBackend
    {
        public string Load(string modelPath) => "fake on cpu";
        public (string Text, string? Language) Run(float[] samples, string? language, IReadOnlyList<string> vocabulary, string? prompt)
        {
            if (language == "slow") Thread.Sleep(2000);
            return language == "xx" ? throw new ArgumentException("Unsupported language xx") : ($"{samples.Length} samples, {vocabulary.Count} words", language ?? "en");
        }
        public void Dispose() { }
    }

    /// <summary>An HTTP server on 127.0.0.1 that records each request and answers through the handler.</summary>
    private sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public TestServer(Func<HttpListenerContext, JsonObject?, Task> handler)
        {
            // Binds port 0 to learn a free port, releases it, then lets the HttpListener take that
            // port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background loop serves requests one at a time until the listener closes.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    try { ctx = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var text = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    // An empty or non-object body is passed to the handler as null but recorded as
                    // an empty object, so tests can index Body without null checks.
                    var body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null;
                    // The lock guards the list because it is filled on the background task.
                    lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers, body ?? []));
                    await handler(ctx, body);
                }
            });
        }

        public string Url { get; }
        public List<(string Path, System.Collections.Specialized.NameValueCollection Headers, JsonObject Body)> Requests { get; } = [];

        /// <summary>
        /// Closing the listener stops the accept loop through the exception caught above.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
