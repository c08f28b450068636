/*
 * Serves one connected panel over a named pipe. A read loop takes JSON messages one at a time and
 * dispatches them by "type", starting each "run" as a background task keyed by its id, with a
 * cancellation source linked to the session's. Runs talk back through SendAsync, which lets only
 * one writer use the pipe at a time. When an agent needs the browser (search, read, open, act,
 * remember, ask), RequestAsync sends a message tagged with a fresh "rid" and parks a completion
 * source in _requests until the read loop sees the matching "...Results" reply or the timeout
 * passes. When the loop ends, Cancel trips the session token and every run's source.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Shared;
using Ralrorex.Shell;
using Ralrorex.Snap.App;
using Ralrorex.Snap.App.Services;
using Ralrorex.X.Core;

namespace Ralrorex.X.App;

/// <summary>One panel session over a pipe: answers the panel's requests, and stops what is running when it closes.</summary>
internal sealed class XSession : IDisposable
{
    /// <summary>
    /// Owned by the session and disposed in Dispose; only the read loop reads from it, and writes
    /// go through SendAsync under _write.
    /// </summary>
    private readonly NamedPipeServerStream _pipe;
    /// <summary>
    /// One permit, so concurrent senders (runs, progress reporters, speech events) never interleave
    /// the bytes of two messages on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Live runs by the panel's id, guarded by locking the dictionary itself, since Handle, a run's
    /// finally block and Cancel reach it from different threads; a run whose id is already present
    /// replaces that entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _runs = [];
    /// <summary>
    /// Outstanding browser requests by rid; an entry leaves either when Handle takes the reply or
    /// in RequestAsync's finally block, whichever comes first.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<JsonObject>> _requests = [];
    /// <summary>
    /// Session-wide token, cancelled when the read loop ends or a write fails; every run's token is
    /// linked to it, so tripping it stops them all.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();

    public XSession(NamedPipeServerStream pipe) => _pipe = pipe;

    public async Task RunAsync()
    {
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                // Handle does not await the work it starts, so a long run never holds up reading
                // the "cancel" or "...Results" messages it may depend on.
                var message = await NativeMessaging.ReadAsync(_pipe, _closed.Token).ConfigureAwait(false);
                // A null message ends the loop normally, and the finally block still cancels
                // everything still running.
                if (message is null) break;
                Handle(message);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException
                                       or InvalidDataException or System.Text.Json.JsonException)
        {
            // The panel closed, or the pipe broke: what we were doing has no reader left.
            Log.Info("Ralrorex X panel closed (" + ex.GetType().Name + ")");
        }
        finally { Cancel(); }
    }

    // ------------------------------------------------------------------------ messages in

    private void Handle(JsonObject message)
    {
        // A missing or non-string id becomes the empty string, so a "cancel" or reply without one
        // simply finds no entry.
        var id = Str(message, "id");

        // Message types not listed here are ignored without an answer.
        switch (Str(message, "type"))
        {
            case "hello":
                // Not awaited; SendAsync handles its own pipe failures. Hello runs synchronously
                // here, so the read loop waits while it calls onto the UI thread.
                _ = SendAsync(Hello());
                break;

            // The id must be 1 to 64 characters; a "run" outside that range matches no case and is
            // dropped without an error message.
            case "run" when id.Length is > 0 and <= 64:
                {
                    // Linked so that closing the session cancels this run, while a "cancel" for
                    // this id stops only this one.
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
                    // Registered before the task starts, so a "cancel" that arrives at once still
                    // finds it.
                    lock (_runs) _runs[id] = cts;
                    // Started on the thread pool so the agent's work never runs on the read loop.
                    _ = Task.Run(() => RunTaskAsync(id, message, cts.Token));
                    break;
                }

            case "cancel":
                // Removing the entry here means the run's own finally block finds nothing left to
                // remove; an unknown id does nothing.
                lock (_runs)
                    if (_runs.Remove(id, out var cts)) cts.Cancel();
                break;

            case "searchResults" or "readResults" or "openResults" or "actResults" or "askResults" or "rememberResults":
                {
                    TaskCompletionSource<JsonObject>? waiting;
                    lock (_requests)
                        _requests.Remove(Str(message, "rid"), out waiting);
                    // The source was made with RunContinuationsAsynchronously, so completing it
                    // here does not run the waiting agent's code on the read loop.
                    waiting?.TrySetResult(message);
                    break;
                }

            case "speak":
                Speak(Str(message, "text"), Str(message, "lang"));
                break;

            case "stopSpeaking":
                // Without Snap running there is nothing to stop, so the message is ignored.
                if (SnapModule.IsRunning) SnapModule.Host.Speech.Stop();
                break;
        }
    }

    /// <summary>
    /// Builds the greeting sent back to the panel: the app version and the model choices, with no
    /// model preselected.
    /// </summary>
    private static JsonObject Hello()
    {
        var models = new JsonArray();
        // XModule.Choices is read on the UI thread through the dispatcher, and the call blocks
        // until that thread has run it.
        foreach (var (id, name, online) in System.Windows.Application.Current.Dispatcher.Invoke(XModule.Choices))
            models.Add(new JsonObject { ["id"] = id, ["name"] = name, ["online"] = online });

        return new JsonObject
        {
            ["type"] = "hello",
            ["version"] = AppInfo.Version,
            ["models"] = models,
            ["selected"] = string.Empty
        };
    }

    // ----------------------------------------------------------------------- one request

    private async Task RunTaskAsync(string id, JsonObject message, CancellationToken ct)
    {
        // Watch and report tasks leave at once for RunWatchAsync; everything else picks a task,
        // resolves the model, builds a PageAgent and sends exactly one "result" or "error" unless
        // it is cancelled.
        try
        {
            // Watches and scheduled reports have a path of their own.
            if (Str(message, "task") is "watch" or "report")
            {
                await RunWatchAsync(id, message, ct).ConfigureAwait(false);
                return;
            }

            // Any other task name, including a missing one, is treated as research.
            var task = Str(message, "task") switch
            {
                "summary" => XTask.Summary,
                "ask" => XTask.Ask,
                "translate" => XTask.Translate,
                _ => XTask.Research
            };
            var instruction = Str(message, "query");
            // Only "ar" and "de" pass through; anything else, for example "fr" or nothing, answers
            // in "en".
            var responseLanguage = Str(message, "lang") is "ar" or "de" ? Str(message, "lang") : "en";
            // When "page" is missing or not an object, FromJson is given null.
            var page = PageSnapshot.FromJson(message["page"] as JsonObject);

            var choice = Str(message, "model");
            // The model is resolved on the UI thread; the call returns the model, its name, an
            // error text and whether it is online.
            var (model, modelName, modelError, online) = System.Windows.Application.Current.Dispatcher
                .Invoke(() => XModule.TextModel(choice));
            // Without a model the panel gets an error, using the resolver's text or "No model.",
            // and the finally block still removes the run.
            if (model is null)
            {
                await SendAsync(new JsonObject
                {
                    ["type"] = "error",
                    ["id"] = id,
                    ["message"] = modelError ?? "No model."
                }).ConfigureAwait(false);
                return;
            }
            Log.Info($"Ralrorex X: {task} on a {page.Kind} ({page.Items.Count} entries, {page.Text.Length} chars) with {modelName}");

            var agent = new PageAgent(model, XModule.BudgetFor(model, online), responseLanguage);
            // Progress and Pieces are bound to this run's id, so everything they send is tagged
            // for the panel to route.
            var progress = new Progress(this, id);
            var pieces = new Pieces(this, id);

            switch (task)
            {
                case XTask.Research:
                    {
                        // A bool in the request overrides the stored setting; a missing or
                        // non-bool value falls back to the setting. The same holds for "read"
                        // below.
                        var web = (message["research"] as JsonValue)?.TryGetValue(out bool research) == true ? research : XModule.Settings.WebResearch;
                        var reRead = (message["read"] as JsonValue)?.TryGetValue(out bool recheck) == true ? recheck : XModule.Settings.Recheck;
                        // A null delegate means the agent is not offered that tool at all.
                        var tools = new WebTools(
                            web ? ((q, token) => SearchAsync(id, q, token)) : null,
                            reRead ? ((u, token) => ReadAsync(id, u, token)) : null,
                            XModule.Settings.MaxResearch);
                        var matches = await agent.FindAsync(instruction, page, progress, tools, ct).ConfigureAwait(false);

                        var found = new JsonArray();
                        // Verdict.Matching is sent as "yes" and every other verdict as "maybe";
                        // the item text is cut to its first 300 characters.
                        foreach (var match in matches)
                            found.Add(new JsonObject
                            {
                                ["id"] = match.Item.Id,
                                ["verdict"] = match.Verdict == Verdict.Matching ? "yes" : "maybe",
                                ["reason"] = match.Reason,
                                ["checked"] = match.Checked,
                                ["title"] = match.Item.Title,
                                ["text"] = match.Item.Text.Length > 300 ? match.Item.Text[..300] : match.Item.Text,
                                ["link"] = match.Item.Link,
                                ["source"] = match.Source is null ? null : new JsonObject
                                {
                                    ["title"] = match.Source.Title,
                                    ["url"] = match.Source.Url
                                }
                            });

                        // With listed items the total is their count; otherwise it is the number
                        // of batches Batches.FromText makes from the page text with 500.
                        var total = page.Items.Count > 0 ? page.Items.Count : Batches.FromText(page.Text, 500).Count;
                        await SendAsync(new JsonObject
                        {
                            ["type"] = "result",
                            ["id"] = id,
                            ["matches"] = found,
                            ["total"] = total
                        }).ConfigureAwait(false);
                        break;
                    }

                case XTask.Ask:
                    {
                        // A research chat runs the research agent: the web tools and the optional browser tools,
                        // with every step reported back.
                        var answer = (message["web"] as JsonValue)?.TryGetValue(out bool web) == true && web
                            ? await new ResearchAgent(model, XModule.BudgetFor(model, online), responseLanguage, online)
                                {
                                    Memory = Strings(message, "memory", 30, 200),
                                    SeesPictures = (message["vision"] as JsonValue)?.TryGetValue(out bool vision) == true
                                        && vision && XModule.SeesPictures(choice),
                                    // Off when the person has turned it off; otherwise the model decides.
                                    Verify = online && Bool(message, "verify") != false
                                }
                                .RunAsync(instruction, History(message), page,
                                    new AgentTools((q, token) => SearchAsync(id, q, token), (u, token) => OpenAsync(id, u, token),
                                        (message["browse"] as JsonValue)?.TryGetValue(out bool browse) == true && browse
                                            ? ((actions, token) => ActAsync(id, actions, token)) : null,
                                        (message["remember"] as JsonValue)?.TryGetValue(out bool remember) == true && remember
                                            ? ((fact, token) => RememberAsync(id, fact, token)) : null)
                                    {
                                        // Only a research chat is waiting for the person: a watch has noone to ask.
                                        AskPerson = (question, token) => AskPersonAsync(id, question, token)
                                    },
                                    new Steps(this, id), pieces.Add, ct).ConfigureAwait(false)
                            : await agent.AskAsync(instruction, History(message), page, WebTools.None,
                                    progress, pieces.Add, ct).ConfigureAwait(false);
                        // Awaited so any text still queued is written before the final result
                        // message is sent.
                        await pieces.FlushAsync().ConfigureAwait(false);

                        var cited = new JsonArray();
                        foreach (var source in answer.Sources)
                            cited.Add(new JsonObject { ["n"] = source.Number, ["title"] = source.Title, ["url"] = source.Url });

                        // Fit keeps the answer within 300000 characters, adding an ellipsis when
                        // it cuts.
                        await SendAsync(new JsonObject
                        {
                            ["type"] = "result",
                            ["id"] = id,
                            ["text"] = Fit(answer.Text),
                            ["sources"] = cited
                        }).ConfigureAwait(false);
                        break;
                    }

                default:
                    {
                        // A translation works on the page text alone; the query is used only by a
                        // summary.
                        var text = task == XTask.Summary
                            ? await agent.SummaryAsync(page, instruction, progress, pieces.Add, ct).ConfigureAwait(false)
                            : await agent.TranslateAsync(page.Text, progress, pieces.Add, ct).ConfigureAwait(false);
                        await pieces.FlushAsync().ConfigureAwait(false);
                        await SendAsync(new JsonObject
                        {
                            ["type"] = "result",
                            ["id"] = id,
                            ["text"] = Fit(text)
                        }).ConfigureAwait(false);
                        break;
                    }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warn("Ralrorex X request failed", ex);
            // Any other failure reaches the panel as an error carrying the exception's message.
            await SendAsync(new JsonObject { ["type"] = "error", ["id"] = id, ["message"] = ex.Message }).ConfigureAwait(false);
        }
        finally
        {
            // This run is done, whether it answered or not.
            lock (_runs)
                if (_runs.Remove(id, out var ran)) ran.Dispose();
        }
    }

    /// <summary>
    /// Has the browser panel search for the queries, and returns up to eight web results per query.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>> SearchAsync(
        string id, IReadOnlyList<string> queries, CancellationToken ct)
    {
        // The timeout grows with the number of queries: three queries wait 30 + 12 × 3 = 66
        // seconds. A timeout gives a null reply, and so an empty result.
        var array = new JsonArray();
        foreach (var query in queries) array.Add(query);

        var reply = await RequestAsync(new JsonObject
        {
            ["type"] = "search",
            ["id"] = id,
            ["queries"] = array
        }, TimeSpan.FromSeconds(30 + 12 * queries.Count), ct).ConfigureAwait(false);

        var results = new Dictionary<string, IReadOnlyList<SearchResult>>();
        var groups = reply?["results"] as JsonObject ?? [];
        foreach (var (query, node) in groups)
        {
            var found = new List<SearchResult>();
            foreach (var candidate in node as JsonArray ?? [])
            {
                // Entries that are not objects or whose URL fails IsWebLink are skipped; titles
                // are cut to 300 characters and snippets to 600, and at most eight entries are
                // kept per query.
                if (candidate is not JsonObject o) continue;
                var link = Str(o, "url");
                // Only web pages count as results.
                if (!PageSnapshot.IsWebLink(link)) continue;
                found.Add(new SearchResult(Cut(Str(o, "title"), 300), link, Cut(Str(o, "snippet"), 600)));
                if (found.Count >= 8) break;
            }
            // Keyed by the query text the panel sent back, so a query the panel leaves out is
            // absent rather than empty.
            results[query] = found;
        }
        return results;
    }

    /// <summary>Has the browser read the pages' text, each cut to 8000 characters.</summary>
    private async Task<IReadOnlyDictionary<string, string>> ReadAsync(string id, IReadOnlyList<string> urls, CancellationToken ct)
    {
        var links = new JsonArray();
        // Links that fail IsWebLink are never sent to the browser.
        foreach (var url in urls.Where(PageSnapshot.IsWebLink)) links.Add(url);

        var reply = await RequestAsync(new JsonObject
        {
            ["type"] = "read",
            ["id"] = id,
            ["urls"] = links
        }, TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);

        var texts = new Dictionary<string, string>();
        // The reply maps each URL to its text; non-string values are skipped, and a missing reply
        // or field gives an empty map.
        var read = reply?["texts"] as JsonObject ?? [];
        foreach (var (url, node) in read)
            if (node is JsonValue value && value.TryGetValue(out string? text))
                texts[url] = Cut(text, 8000);
        return texts;
    }

    /// <summary>Opens the pages through the browser and turns them into the same text a visible page gives us.</summary>
    private async Task<IReadOnlyDictionary<string, OpenedPage>> OpenAsync(string id, IReadOnlyList<string> urls, CancellationToken ct)
    {
        var links = new JsonArray();
        foreach (var url in urls.Where(PageSnapshot.IsWebLink)) links.Add(url);

        // The timeout counts every URL asked for, before filtering: four URLs wait 30 + 20 × 4 =
        // 110 seconds.
        const int perPage = 20;
        var reply = await RequestAsync(new JsonObject
        {
            ["type"] = "open",
            ["id"] = id,
            ["urls"] = links
        }, TimeSpan.FromSeconds(30 + perPage * urls.Count), ct).ConfigureAwait(false);

        var opened = new Dictionary<string, OpenedPage>();
        var pages = reply?["pages"] as JsonObject ?? [];
        foreach (var (url, node) in pages)
        {
            // A PDF comes back as the file itself.
            if (node is JsonObject file && Str(file, "pdf") is { Length: > 100 } data)
            {
                opened[url] = new OpenedPage(url, Str(file, "title") is { Length: > 0 } titled ? titled : url,
                    Cut(PdfText(data), 60000), []);
                continue;
            }
            // Other entries that are not objects are skipped; a page keeps at most 60000
            // characters of text and its first 60 items.
            if (node is not JsonObject page) continue;
            var snapshot = PageSnapshot.FromJson(page);
            opened[url] = new OpenedPage(url, snapshot.Title, Cut(snapshot.Text, 60000),
                [.. snapshot.Items.Take(60)]);
        }
        return opened;
    }

    /// <summary>Has the browser carry out the actions, and returns what each did and how the page looks after.</summary>
    private async Task<BrowserState> ActAsync(string id, IReadOnlyList<BrowserAction> actions, CancellationToken ct)
    {
        var plan = new JsonArray();
        foreach (var action in actions)
            plan.Add(new JsonObject
            {
                ["kind"] = action.Kind,
                ["ref"] = action.Ref,
                ["value"] = action.Value,
                ["enter"] = action.Enter
            });

        // Five minutes, since the browser may be carrying out a series of steps on a live page.
        var reply = await RequestAsync(new JsonObject { ["type"] = "act", ["id"] = id, ["actions"] = plan },
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);

        // With no reply, every action is reported as failed and the page fields are empty.
        if (reply is null)
            return new BrowserState([.. actions.Select(_ => new BrowserResult(false, "no answer from the browser"))], string.Empty, string.Empty, string.Empty, string.Empty);

        var results = new List<BrowserResult>();
        var log = reply["results"] as JsonArray ?? [];
        // Entries that are not objects are skipped, and missing results are then padded with "not
        // done" so there are at least as many results as actions.
        foreach (var value in log)
            if (value is JsonObject o)
                results.Add(new BrowserResult(Bool(o, "ok") == true, Cut(Str(o, "note"), 200)));
        while (results.Count < actions.Count) results.Add(new BrowserResult(false, "not done"));

        // A screenshot is decoded only when its base64 text is over 100 and under 12000000
        // characters; invalid base64 leaves it null.
        byte[]? image = null;
        // A screenshot the agent can judge the results by; anything malformed simply has none.
        if (Str(reply, "screenshot") is { Length: > 100 } data && data.Length < 12_000_000)
            try { image = Convert.FromBase64String(data); } catch (FormatException) { }

        return new BrowserState(results, Cut(Str(reply, "url"), 2000),
            Cut(Str(reply, "title"), 300),
            Cut(Str(reply, "snapshot"), 20000),
            Cut(Str(reply, "fullText"), 60000))
        {
            Screenshot = image
        };
    }

    // ---------------- memory ----------------

    /// <summary>Keeps a fact in the user's memory: Ralrorex asks the panel to store it, and waits.</summary>
    private async Task<bool> RememberAsync(string id, string fact, CancellationToken ct)
    {
        // True only when a reply came and it carries "ok" as true; a timeout or a missing or false
        // flag gives false.
        var reply = await RequestAsync(new JsonObject { ["type"] = "remember", ["id"] = id, ["text"] = fact },
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        return reply is not null && Bool(reply, "ok") == true;
    }

    // Up to max non-empty strings from an array, trimmed and cut to length.
    private static IReadOnlyList<string> Strings(JsonObject o, string name, int max, int length) =>
        [.. (o[name] as JsonArray ?? []).Select(node => node is JsonValue value && value.TryGetValue(out string? text) ? text : null)
            .Where(text => text is not null && text.Trim().Length > 0).Select(text => Cut(text!.Trim(), length)).Take(max)];

    // The text of a PDF sent as base64; nothing when it is malformed.
    private static string PdfText(string base64)
    {
        try { return PdfReader.Text(Convert.FromBase64String(base64), 80, 80000); }
        catch (FormatException) { return string.Empty; }
    }

    // ---------------- talking to the person ----------------

    /// <summary>
    /// Asks the person a question through the panel, and waits up to fifteen minutes for the answer;
    /// without an answer it returns null.
    /// </summary>
    private async Task<string?> AskPersonAsync(string id, string question, CancellationToken ct)
    {
        // A panel reply without an answer, or with an empty one, counts as no answer; an answer is
        // cut to 2000 characters.
        var reply = await RequestAsync(new JsonObject { ["type"] = "ask", ["id"] = id, ["question"] = question },
            TimeSpan.FromMinutes(15), ct).ConfigureAwait(false);
        var answer = reply is null ? null : Str(reply, "answer");
        return answer is { Length: > 0 } ? Cut(answer, 2000) : null;
    }

    /// <summary>Sends a request to the panel and waits for its answer; null when none comes in time.</summary>
    private async Task<JsonObject?> RequestAsync(JsonObject request, TimeSpan timeout, CancellationToken ct)
    {
        // A fresh 32-hex-digit id per request, so replies to concurrent requests from several runs
        // cannot be confused.
        var rid = Guid.NewGuid().ToString("N");
        // The caller's object itself is tagged before it is sent.
        request["rid"] = rid;
        var waiting = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives faster than the await is still
        // matched.
        lock (_requests) _requests[rid] = waiting;
        try
        {
            await SendAsync(request).ConfigureAwait(false);
            // A timeout becomes a null result; cancellation through ct propagates to the caller.
            // Either way the finally block removes the waiter.
            return await waiting.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
        finally { lock (_requests) _requests.Remove(rid); }
    }

    /// <summary>The conversation so far, oldest first, last turns only: enough to follow up without paying for all of it.</summary>
    private static List<ChatTurn> History(JsonObject message)
    {
        // Skips entries that are not objects or have empty text; any role other than "assistant"
        // becomes "user", and each text is cut to 4000 characters.
        var turns = new List<ChatTurn>();
        foreach (var value in message["history"] as JsonArray ?? [])
        {
            if (value is not JsonObject o) continue;
            var text = Str(o, "text");
            if (text.Length == 0) continue;
            turns.Add(new ChatTurn(Str(o, "role") == "assistant" ? "assistant" : "user",
                Cut(text, 4000)));
        }
        // Keeps the last twelve in their original order: twenty valid turns leave turns 9 to 20.
        return [.. turns.TakeLast(12)];
    }

    /// <summary>A declared bool: true, false, or unset.</summary>
    private static bool? Bool(JsonObject o, string name) =>
        (o[name] as JsonValue)?.TryGetValue(out bool value) == true ? value : null;

    /// <summary>
    /// Keeps the first max UTF-16 characters; a shorter string is returned unchanged.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    // ------------------------------------------------------------ reading aloud

    /// <summary>
    /// Speaks the text through Snap, and tells the panel when the voice starts and stops.
    /// </summary>
    private void Speak(string text, string language)
    {
        // Blank text gets the same error as a missing Snap, and this error carries no id because
        // it belongs to no run.
        if (!SnapModule.IsRunning || text.Trim().Length == 0)
        {
            _ = SendAsync(new JsonObject { ["type"] = "error", ["message"] = "Reading aloud needs Snap (Ralrorex → General)." });
            return;
        }

        // On the UI thread: the host's speech object belongs to it.
        System.Windows.Application.Current.Dispatcher.BeginInvoke((Func<Task>)(async () =>
        {
            var speech = SnapModule.Host.Speech;

            // Forwards every change in the speech state to the panel while this text is being
            // read.
            void Speaking(bool on) => _ = SendAsync(new JsonObject { ["type"] = "speaking", ["on"] = on });

            // Subscribed before speaking starts, so no change in between is missed.
            speech.SpeakingChanged += Speaking;
            try
            {
                Speaking(true);
                // ConfigureAwait(true) resumes on the UI thread, so the unsubscribe and the read
                // of IsSpeaking below stay on the thread that owns the speech object.
                var error = await speech.SpeakAsync(text, language).ConfigureAwait(true);
                if (error is not null) await SendAsync(new JsonObject { ["type"] = "error", ["message"] = error });
            }
            finally
            {
                speech.SpeakingChanged -= Speaking;
                // After unsubscribing, the panel is told the actual state once more, so it does
                // not keep showing speech that has ended.
                Speaking(speech.IsSpeaking);
            }
        }));
    }

    /// <summary>Sends one message to the panel, one writer at a time.</summary>
    public async Task SendAsync(JsonObject message)
    {
        try
        {
            // Waits on the session token, so once the session is closed new writers fail at once
            // instead of queueing.
            await _write.WaitAsync(_closed.Token).ConfigureAwait(false);
            try { await NativeMessaging.WriteAsync(_pipe, message, _closed.Token).ConfigureAwait(false); }
            finally { _write.Release(); }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // A failed write closes the whole session: the read loop and every linked run are
            // cancelled, and later sends return without writing.
            _closed.Cancel();
        }
    }

    /// <summary>An answer must fit in a native message.</summary>
    private static string Fit(string text) => text.Length <= 300000 ? text : text[..300000] + "…";

    /// <summary>
    /// A missing field or a non-string value, such as the number 5, gives the empty string.
    /// </summary>
    private static string Str(JsonObject o, string name) =>
        (o[name] as JsonValue)?.TryGetValue(out string? value) == true ? value : string.Empty;

    /// <summary>
    /// Watches and scheduled reports: the research agent answers the task with its search and open tools; a watch
    /// then has the model judge the answer against its condition and tells the panel whether to notify. A report
    /// always notifies, with its headline.
    /// </summary>
    private async Task RunWatchAsync(string id, JsonObject message, CancellationToken ct)
    {
        // The same language rule as other runs: only "ar" and "de" pass, anything else becomes
        // "en".
        var language = Str(message, "lang") is "ar" or "de" ? Str(message, "lang") : "en";
        var (model, modelName, modelError, online) =
            System.Windows.Application.Current.Dispatcher.Invoke(() => XModule.TextModel(Str(message, "model")));
        if (model is null)
        {
            await SendAsync(new JsonObject { ["type"] = "error", ["id"] = id, ["message"] = modelError ?? "No model." })
                .ConfigureAwait(false);
            return;
        }

        var task = Str(message, "query");
        var condition = Str(message, "condition");
        var previous = Cut(Str(message, "previous"), 1000);
        var report = Str(message, "task") == "report";
        Log.Info($"Ralrorex X {(report ? "scheduled report" : "watch check")} with {modelName}: {Cut(task, 80)}");

        var agent = new ResearchAgent(model, XModule.BudgetFor(model, online), language, online)
        {
            Memory = Strings(message, "memory", 30, 200)
        };
        // A report builds its task with the current local time; a watch builds it from the task,
        // its condition and the previous answer cut to 1000 characters. There is no history and no
        // page, and only search and open are offered: no browser actions, no memory writes and no
        // questions to the person.
        var answer = await agent.RunAsync(report ? Watch.ReportTask(task, DateTime.Now) : Watch.TaskFor(task, condition, previous),
            [], PageSnapshot.FromJson(null),
            new AgentTools((q, token) => SearchAsync(id, q, token), (u, token) => OpenAsync(id, u, token), null, null),
            new Steps(this, id), null, ct).ConfigureAwait(false);

        // A report notifies with its headline; a watch asks the model a second time to judge the
        // answer against the condition and parses that reply.
        var verdict = report
            ? new WatchVerdict(true, Watch.Headline(answer.Text))
            : Watch.ParseVerdict(
                await model.CompleteAsync(Watch.Verdict(task, condition, previous, answer.Text, language), ct)
                    .ConfigureAwait(false), answer.Text);

        var sources = new JsonArray();
        foreach (var source in answer.Sources)
            sources.Add(new JsonObject { ["n"] = source.Number, ["title"] = source.Title, ["url"] = source.Url });

        // The notice is raised here as well as reported in the result; a report's title, cut to 60
        // characters, is added to the heading when present.
        if (verdict.Notify)
        {
            var reportTitle = report ? Str(message, "title") : null;
            XModule.RaiseNotice(reportTitle is { Length: > 0 } ? "Ralrorex X — " + Cut(reportTitle, 60) : "Ralrorex X", verdict.Summary);
        }

        await SendAsync(new JsonObject
        {
            ["type"] = "result",
            ["id"] = id,
            ["text"] = Fit(answer.Text),
            ["sources"] = sources,
            ["notify"] = verdict.Notify,
            ["summary"] = verdict.Summary
        }).ConfigureAwait(false);
    }

    /// <summary>The page is shut: everything still running stops.</summary>
    private void Cancel()
    {
        // The token source is never disposed in this class; the catch lets Cancel run more than
        // once without failing.
        try { _closed.Cancel(); } catch (ObjectDisposedException) { }
        // Run sources are cancelled but left in the map, so each run's own finally block removes
        // and disposes its source.
        lock (_runs)
            foreach (var cts in _runs.Values) cts.Cancel();
    }

    public void Dispose()
    {
        // Cancelled before the pipe is disposed, so running work sees cancellation rather than
        // only a broken pipe.
        Cancel();
        _pipe.Dispose();
    }

    /// <summary>Each step of a run, as it goes: where we are and how far along.</summary>
    private sealed class Progress(XSession session, string id) : IProgress<XProgress>
    {
        /// <summary>
        /// Fire and forget: a report never waits on the pipe, and a failed send is handled inside
        /// SendAsync.
        /// </summary>
        public void Report(XProgress value) => _ = session.SendAsync(new JsonObject
        {
            ["type"] = "progress",
            ["id"] = id,
            ["stage"] = value.Stage,
            ["done"] = value.Done,
            ["total"] = value.Total,
            ["detail"] = value.Detail
        });
    }

    /// <summary>What the research agent did, for the panel to show while it works: a search, a page read, an action.</summary>
    private sealed class Steps(XSession session, string id) : IProgress<AgentStep>
    {
        /// <summary>
        /// Not awaited, like Progress; each step is tagged with the run's id.
        /// </summary>
        public void Report(AgentStep value) => _ = session.SendAsync(new JsonObject
        {
            ["type"] = "step",
            ["id"] = id,
            ["kind"] = value.Kind,
            ["text"] = value.Text,
            ["url"] = value.Url
        });
    }

    /// <summary>
    /// One answer, as it is written: the pieces queue up until there is a moment to send them, so a long
    /// answer does not become a message for every word.
    /// </summary>
    private sealed class Pieces(XSession session, string id)
    {
        /// <summary>
        /// Guarded by locking the builder itself, since the agent may add pieces while a flush
        /// takes the text.
        /// </summary>
        private readonly StringBuilder _pending = new();
        /// <summary>
        /// Starts at construction, so pieces arriving in the first 150 ms are queued rather than
        /// sent one by one.
        /// </summary>
        private DateTime _last = DateTime.UtcNow;

        public void Add(string piece)
        {
            lock (_pending)
            {
                _pending.Append(piece);
                // Sends when 150 ms have passed since the last flush or 2000 characters are
                // waiting: pieces every 50 ms queue at 50 and 100 ms and go out together at 150
                // ms.
                if (DateTime.UtcNow - _last < TimeSpan.FromMilliseconds(150) &&
                    _pending.Length < 2000) return;
            }
            // Called outside the lock and not awaited, so Add never blocks on the pipe.
            FlushAsync();
        }

        public Task FlushAsync()
        {
            string text;
            lock (_pending)
            {
                // Text is taken and cleared under the lock, so a piece added during the send waits
                // for the next flush instead of being lost.
                text = _pending.ToString();
                _pending.Clear();
                _last = DateTime.UtcNow;
            }
            // Nothing is sent when nothing is waiting, so the closing flush after an answer may
            // send no message.
            return text.Length == 0
                ? Task.CompletedTask
                : session.SendAsync(new JsonObject { ["type"] = "partial", ["id"] = id, ["text"] = text });
        }
    }
}
