/*
 * Exercises the browser-side pieces: the length-prefixed native messaging frames and their limits,
 * the relay that joins a browser's standard streams to a running app's named pipe, page snapshot
 * parsing and batching under a budget, the page and research agents, watch verdicts and the host
 * manifest. The agents run against Scripted, a text processor whose canned reply depends on how
 * the prompt begins, plus tool delegates that record what they were asked. No test needs a real
 * model or network.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.X.Core;

namespace Ralrorex.Tests;

public class XTests
{
    [Fact]
    public async Task Frames_are_written_and_read_back()
    {
        // Both frames go back to back into one stream, so the read-back below also shows each read
        // stops exactly at its frame's end.
        using var stream = new MemoryStream();
        await NativeMessaging.WriteAsync(stream, new JsonObject { ["type"] = "hello", ["text"] = "مرحبا" }, default);
        await NativeMessaging.WriteAsync(stream, new JsonObject { ["type"] = "cancel" }, default);

        // Each frame is a 4-byte length in machine byte order, then the body. The second length
        // sits at offset 4 + first, and the total must be 8 plus both lengths. The Arabic text is
        // 5 characters but 10 UTF-8 bytes, so this sum only holds if lengths count bytes.
        var bytes = stream.ToArray();
        var first = BitConverter.ToInt32(bytes, 0);
        Assert.Equal(bytes.Length, 8 + first + BitConverter.ToInt32(bytes, 4 + first));
        stream.Position = 0;
        Assert.Equal("مرحبا", (string?)(await NativeMessaging.ReadAsync(stream, default))!["text"]);
        Assert.Equal("cancel", (string?)(await NativeMessaging.ReadAsync(stream, default))!["type"]);
        // A stream that ends cleanly between frames yields null rather than an exception.
        Assert.Null(await NativeMessaging.ReadAsync(stream, default));
    }

    [Fact]
    public async Task Bad_frames_are_refused()
    {
        // The prefix is written as given, so it can disagree with the body that follows.
        static MemoryStream Frame(int length, string body) => new([.. BitConverter.GetBytes(length), .. Encoding.UTF8.GetBytes(body)]);

        // The prefix promises 100 bytes but only 2 follow.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessaging.ReadAsync(Frame(100, "{}"), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessaging.ReadAsync(Frame(-5, "{}"), default));
        // Two bytes cannot hold the 4-byte length prefix.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessaging.ReadAsync(new MemoryStream([1, 0]), default));
        // Valid JSON that is not an object is refused as well as malformed JSON. ThrowsAny also
        // accepts JsonException subclasses.
        await Assert.ThrowsAnyAsync<JsonException>(() => NativeMessaging.ReadAsync(Frame(3, "[1]"), default));
        await Assert.ThrowsAnyAsync<JsonException>(() => NativeMessaging.ReadAsync(Frame(4, "{abc"), default));
        // The size check also applies when writing, so an oversized message is refused before it
        // reaches the browser.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            NativeMessaging.WriteAsync(new MemoryStream(), new JsonObject { ["text"] = new string('x', 1_100_000) }, default));
    }

    [Fact]
    public async Task Relay_bridges_the_browser_and_the_running_app_or_says_unavailable()
    {
        // No app: the relay tries to start one, then answers "unavailable".
        var started = false;
        using (var output = new MemoryStream())
        {
            // With nothing to read and a launcher that reports failure, the relay returns 2 and
            // writes one "unavailable" frame. The flag proves it tried to start the app first.
            Assert.Equal(2, await Relay.RunAsync(new MemoryStream(), output, () => { started = true; return false; }));
            output.Position = 0;
            Assert.Equal("unavailable", (string?)(await NativeMessaging.ReadAsync(output, default))!["type"]);
            Assert.True(started);
        }

        // The app's pipe: frames go both ways until the browser closes its end.
        await using var app = new NamedPipeServerStream(Relay.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Anonymous pipes stand in for the browser's stdin and stdout: the test holds the server
        // ends and the relay gets the client ends.
        using var fromBrowser = new AnonymousPipeServerStream(PipeDirection.Out);
        using var toBrowser = new AnonymousPipeServerStream(PipeDirection.In);
        using var relayIn = new AnonymousPipeClientStream(PipeDirection.In, fromBrowser.ClientSafePipeHandle);
        using var relayOut = new AnonymousPipeClientStream(PipeDirection.Out, toBrowser.ClientSafePipeHandle);

        // The launcher throws, so the test fails if the relay tries to start an app while the pipe
        // server is listening.
        var relay = Relay.RunAsync(relayIn, relayOut, () => throw new InvalidOperationException("an app is running"));
        // The time limits here and below keep a broken relay from hanging the test run.
        await app.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));

        await NativeMessaging.WriteAsync(fromBrowser, new JsonObject { ["type"] = "hello" }, default);
        Assert.Equal("hello", (string?)(await NativeMessaging.ReadAsync(app, default))!["type"]);
        await NativeMessaging.WriteAsync(app, new JsonObject { ["type"] = "hello", ["version"] = "1.22.2" }, default);
        Assert.Equal("1.22.2", (string?)(await NativeMessaging.ReadAsync(toBrowser, default).WaitAsync(TimeSpan.FromSeconds(10)))!["version"]);

        // Closing the browser's end gives the relay end of input, and it returns 0 after
        // forwarding both ways.
        fromBrowser.Dispose();
        Assert.Equal(0, await relay.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Page_snapshot_is_parsed_and_cut_into_batches_within_the_budget()
    {
        // The items cover a duplicate id, a javascript: link, empty text and a missing id.
        var json = JsonNode.Parse("""
            {"url":"https://shop.example/beds","title":"Betten","kind":"","lang":"de","meta":"",
             "items":[{"id":"a","title":"Bettenhaus","text":"Betten und Matratzen","link":"https://bett.example","section":"Shops"},
                      {"id":"a","title":"","text":"Schuhe","link":"javascript:void(0)"},
                      {"id":"c","text":""},
                      {"title":"Möbel","text":"Möbel aller Art"}]}
            """) as JsonObject;

        var page = PageSnapshot.FromJson(json);

        // The empty kind comes back as "page".
        Assert.Equal(("https://shop.example/beds", "page", "de"), (page.Url, page.Kind, page.Lang));
        // The second "a" becomes "a_", the empty-text item is dropped and the id-less item gets a
        // generated id.
        Assert.Equal(["a", "a_", "i3"], page.Items.Select(i => i.Id));
        // The javascript: link is dropped to null, like a missing link.
        Assert.Equal(["https://bett.example", null, null], page.Items.Select(i => i.Link));
        Assert.Empty(PageSnapshot.FromJson(null).Items);

        // Ten items of 50 characters, except the fifth with 900, so one item exceeds the per-item
        // cap.
        var items = Enumerable.Range(1, 10).Select(i => new PageItem("i" + i, "", new string('x', i == 5 ? 900 : 50))).ToList();
        var batches = Batches.Items(items, new Budget(300, 100, 4));
        Assert.Equal(10, batches.Sum(b => b.Count));
        Assert.All(batches, b => Assert.InRange(b.Count, 1, 4));
        // The check counts each item as its text capped at 100 plus 8. Four 50-character items
        // cost 4 × 58 = 232, within 300, and the 900-character item counts as 108.
        Assert.All(batches, b => Assert.True(b.Sum(i => Math.Min(i.Text.Length, 100) + 8) <= 300));

        // Thirty paragraphs of about 90 characters each, joined by blank lines, so a 500-character
        // block holds only a few.
        var prose = string.Join("\n\n", Enumerable.Range(1, 30).Select(i => $"Absatz {i} " + new string('a', 80)));
        var blocks = Batches.Text(prose, 500);
        Assert.All(blocks, b => Assert.True(b.Length <= 500));
        Assert.StartsWith("Absatz 1 ", blocks[0]);
        // Dropping the paragraph breaks on both sides shows the blocks keep all text in order.
        // Only the separators may move.
        Assert.Equal(prose.Replace("\n\n", ""), string.Concat(blocks.Select(b => b.Replace("\n\n", ""))));
        Assert.Equal(blocks.Count, Batches.FromText(prose, 500).Count);
        Assert.Empty(Batches.Text("  ", 500));
        // Whitespace runs and newlines collapse to single spaces, and text past the limit of 5 is
        // cut and ends with an ellipsis.
        Assert.Equal("a b…", PageSnapshot.Clean("a  b\n c   d e", 5));
        // With keepStart the line breaks survive, each line is trimmed and collapsed, and blank
        // lines go.
        Assert.Equal("[e1] Suche\n[e2] Los", PageSnapshot.Clean("  [e1]  Suche \n\n [e2] Los", 100, keepStart: true));
    }

    /// <summary>Answers each prompt by what it asks for, as the test sets it up.</summary>
    private sealed class Scripted(Func<LlmPrompt, string> answer) : ITextProcessor
    {
        /// <summary>
        /// Holds the first message of every prompt, so tests can count model calls.
        /// </summary>
        public List<string> Asked { get; } = [];
        public string Status => "ready";

        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct)
        {
            Asked.Add(prompt.Messages[0].Content);
            return Task.FromResult(answer(prompt));
        }
    }

    [Fact]
    public async Task Page_agent_finds_the_matching_entries()
    {
        var page = new PageSnapshot("https://example.de/shops", "Läden", [
            new PageItem("s1", "Bettenhaus Nord", "Betten, Matratzen"),
            new PageItem("s2", "Schuh-Outlet", "Schuhe"),
            new PageItem("s3", "Kaufhaus Mitte", "alles für das Haus", "https://kaufhaus.example"),
            new PageItem("s4", "Elektro Meyer", "Fernseher"),
        ], "", "page", "de", "");
        // The classification reply mixes a bold line, UNSURE, a noise line and an entry number
        // past the list. It checks the parser skips what it cannot map.
        var model = new Scripted(prompt => prompt.Messages[0].Content switch
        {
            var s when s.StartsWith("Turn what") => "Suchwörter: Doppelbett\n",
            var s when s.StartsWith("You help a person find") => "1 | YES | sells beds\n**2 | NO**\n3 | UNSURE\nnoise\n9 | YES | out of range",
            _ => "1 | YES | has a bed department | 2",
        });
        var searched = new List<string>();
        // The search delegate records each query and returns one hit per query. The reader returns
        // the same page text for any link.
        var tools = new WebTools(
            (queries, _) =>
            {
                searched.AddRange(queries);
                return Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>>(queries.ToDictionary(q => q,
                    q => (IReadOnlyList<SearchResult>)[new SearchResult("Kaufhaus Mitte Betten", "https://kaufhaus.example/betten", "Betten")]));
            },
            (links, _) => Task.FromResult<IReadOnlyDictionary<string, string>>(links.ToDictionary(l => l, l => "Willkommen im Kaufhaus Mitte, wir führen Möbel und Betten.")));

        var matches = await new PageAgent(model, Budget.Online, "ar").FindAsync("سرير دبل", page, null, tools, default);

        // s1 is a direct YES and s3 gets in after its UNSURE is checked. s2 said NO, and s4 was
        // never mentioned.
        Assert.Equal(["s1", "s3"], matches.Select(m => m.Item.Id));
        Assert.Equal(("sells beds", false), (matches[0].Reason, matches[0].Checked));
        // The confirming source is the entry's own link, not the search hit's.
        Assert.Equal((Verdict.Yes, true, "https://kaufhaus.example"), (matches[1].Verdict, matches[1].Checked, matches[1].Source!.Url));
        // The entry the answer skipped is looked up too, and stays out without a verdict.
        Assert.Equal(["Kaufhaus Mitte Doppelbett", "Elektro Meyer Doppelbett"], searched);
        // One call each to rewrite the query, classify the entries and check the doubtful ones.
        Assert.Equal(3, model.Asked.Count);
    }

    [Fact]
    public async Task Research_agent_reads_its_text_protocol_as_actions()
    {
        // The finding carries number 3, so "OPEN: [3]" can resolve to its URL.
        var findings = new List<ResearchAgent.Finding> { new(3, "Flüge", "https://flights.example/dus", "Flights", true) };

        var actions = ResearchAgent.Parse("""
            THOUGHT: compare flights
            - **SEARCH:** "Flug DUS EBL Dezember"
            search flights cheap
            SEARCH: a
            OPEN: [3]
            OPEN: https://other.example/page).
            OPEN: [9]
            READ: the tab
            TYPE: e5 | Köln | enter
            CLICK: [12]
            SELECT: e7 | Economy
            SCROLL: up
            REMEMBER: home airport is DUS
            ASK: which dates?
            PLAN: 1) search; 2) compare | 3) answer
            DONE: 1, 2
            ANSWER
            """, findings);

        Assert.Equal("compare flights", actions.Thought);
        // Markup and quotes are stripped, a lower-case line without a colon still counts, and the
        // one-letter query is dropped.
        Assert.Equal(["Flug DUS EBL Dezember", "flights cheap"], actions.Searches);
        // [3] becomes the finding's URL and the trailing ")." is cut off, while the unknown [9] is
        // dropped.
        Assert.Equal(["https://flights.example/dus", "https://other.example/page"], actions.Opens);
        Assert.Equal(["read", "type", "click", "select", "scroll"], actions.Browser.Select(a => a.Kind));
        // The trailing "enter" sets the last flag.
        Assert.Equal(new BrowserAction("type", "e5", "Köln", true), actions.Browser[1]);
        Assert.Equal("e12", actions.Browser[2].Ref);
        Assert.Equal(["home airport is DUS"], actions.Remember);
        Assert.Equal("which dates?", actions.Ask);
        // The plan splits on the numbered markers, ";" and "|".
        Assert.Equal(["search", "compare", "answer"], actions.Plan);
        Assert.Equal([1, 2], actions.Done);
        Assert.True(actions.Answer);

        // A step that asks the person and names a fact to keep still keeps the fact.
        var replies = new Queue<string>(["ASK: which dates?\nREMEMBER: home airport is DUS", "ANSWER", "Fly on the 5th."]);
        var remembered = new List<string>();
        // The search and page tools throw, so the run fails if the agent tries either one.
        var tools = new AgentTools((_, _) => throw new InvalidOperationException("no search"), (_, _) => throw new InvalidOperationException("no page"),
            Remember: (fact, _) => { remembered.Add(fact); return Task.FromResult(true); }) { AskPerson = (_, _) => Task.FromResult("the 5th") };
        // Replies are taken in order: the ask-and-remember step, then ANSWER, then the final text.
        // NativeTools is off so the agent reads the text protocol.
        var agent = new ResearchAgent(new Scripted(_ => replies.Dequeue()), Budget.Online, "en", online: true) { NativeTools = false };
        var answer = await agent.RunAsync("book a flight", [], new PageSnapshot("", "", [], "", "page", "en", ""), tools, null, null, default);
        Assert.Equal("Fly on the 5th.", answer.Text);
        Assert.Equal(["home airport is DUS"], remembered);
    }

    [Fact]
    public void Watch_verdict_is_parsed()
    {
        // The bold marker before "yes" is ignored and the summary comes from the SUMMARY line.
        var yes = Watch.ParseVerdict("NOTIFY: **yes\nSUMMARY: Der Flug kostet jetzt 89 €.", "fallback");
        // A full-width colon and German "nein" still read as no. With no SUMMARY line the fallback
        // is used, with its bold marks removed.
        var no = Watch.ParseVerdict("NOTIFY： nein", "**Preis** unverändert bei 120 €.");
        // Without a NOTIFY line nothing is sent.
        var none = Watch.ParseVerdict("I think so.", "x");

        Assert.Equal(new WatchVerdict(true, "Der Flug kostet jetzt 89 €."), yes);
        Assert.Equal(new WatchVerdict(false, "Preis unverändert bei 120 €."), no);
        Assert.False(none.Notify);
        // The heading line is skipped, and the bold marks and "[1]" are removed from the first
        // content line.
        Assert.Equal("Flug nach Erbil ab 89 € am 7. Dezember", Watch.Headline("## Ergebnis\n**Flug nach Erbil ab 89 € am 7. Dezember** [1]\nmehr"));
    }

    [Fact]
    public void Host_manifest_points_the_browsers_at_the_executable()
    {
        var manifest = JsonNode.Parse(HostManifest.Build(@"C:\Program Files\Ralrorex\Ralrorex.exe"))!;

        Assert.Equal(Relay.HostName, (string?)manifest["name"]);
        Assert.Equal(@"C:\Program Files\Ralrorex\Ralrorex.exe", (string?)manifest["path"]);
        Assert.Equal("stdio", (string?)manifest["type"]);
        // The only origin checked is the extension's, with its trailing slash.
        Assert.Equal("chrome-extension://" + HostManifest.ExtensionId + "/", (string?)manifest["allowed_origins"]![0]);
        Assert.All(HostManifest.RegistryKeys, key => Assert.EndsWith(@"NativeMessagingHosts\" + Relay.HostName, key));
        Assert.Equal(3, HostManifest.RegistryKeys.Count());
        // Being called with the extension's origin as the first argument marks a launch by the
        // browser.
        Assert.True(Relay.IsBrowserLaunch(["chrome-extension://" + HostManifest.ExtensionId + "/", "--parent-window=0"]));
    }
}
