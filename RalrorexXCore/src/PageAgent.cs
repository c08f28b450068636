/*
 * Runs language-model tasks over a captured page: finding items that match a query, summarizing,
 * answering chat questions and translating. FindAsync classifies items in budget-sized batches and
 * sends the still-uncertain ones through ResearchAsync, which gathers search results and each
 * item's own page before asking for a final verdict. SummaryAsync and PageContextAsync both turn
 * over-long text into per-batch notes, and AskAsync uses the latter, optionally adding web
 * results. The only shared state is the injected model, budget and target language, and final
 * replies pass through CompleteAsync, which streams when it can.
 */
namespace Ralrorex.X.Core;

using System.Text;
using Ralrorex.Flow.Core.Ai;

// Finding matches and answering questions about a page: check batches of items against the query
// (Prompts.Classify + Verdicts), pulling web evidence for the ones it cannot decide.
public sealed class PageAgent(ITextProcessor model, Budget budget, string language)
{
    // How many uncertain items one research pass pulls evidence for.
    public const int ResearchChunk = 5;

    /// <summary>
    /// Returns the Yes matches and the reasoned Maybe matches, after classification and an optional
    /// web check, ordered by verdict and then by page position.
    /// </summary>
    public async Task<IReadOnlyList<XMatch>> FindAsync(string query, PageSnapshot page, IProgress<XProgress>? progress,
        WebTools tools, CancellationToken ct)
    {
        // A list or feed classifies its native items; prose is cut into numbered blocks.
        IReadOnlyList<PageItem> items = page.Items.Count > 0 ? page.Items : Batches.FromText(page.Text, 500);
        // The page's declared language wins; otherwise it is guessed from the text, or from the
        // first 30 items when there is no text, with "en" passed as the fallback.
        string lang = page.Lang.Length > 0 ? page.Lang : LanguageGuess.Of(page.Text.Length > 0 ? page.Text : string.Join(' ', items.Take(30).Select(i => i.Text)), "en");

        // A page in another language, or a web search, needs keywords of its own; otherwise the user's words are used.
        string keywords = query.Trim();
        // The string comparison is ordinal and case-sensitive, so a tag differing only in case
        // still triggers a keyword pass.
        if (lang != language || tools.Search is not null)
        {
            progress?.Report(new XProgress("plan", 0, 1));
            // If the reply yields nothing usable, the trimmed query is passed as the fallback.
            keywords = Verdicts.FirstLine(await model.CompleteAsync(Prompts.Keywords(query, lang), ct).ConfigureAwait(false), query.Trim());
        }

        // Keyed by item Id, and item Ids must be unique, because the ToDictionary call below
        // throws on a repeated key.
        Dictionary<string, XMatch> verdicts = [];
        List<List<PageItem>> batches = Batches.Items(items, budget);
        for (int b = 0; b < batches.Count; b++)
        {
            progress?.Report(new XProgress("find", b, batches.Count));
            // Numbers restart at 1 in every batch, so the reply's numbers map back only within the
            // current batch.
            var entries = batches[b]
                .Select((item, i) => (Number: i + 1, Item: item))
                .ToList();
            Dictionary<int, ItemVerdict> judged = Verdicts.Parse(
                await model.CompleteAsync(Prompts.Classify(query, keywords, entries, language, budget.ItemChars), ct).ConfigureAwait(false),
                entries.Count).ToDictionary(v => v.Number);

            // An item the reply skipped becomes Maybe with no reason.
            foreach ((int number, PageItem item) in entries)
            {
                verdicts[item.Id] = judged.TryGetValue(number, out ItemVerdict v)
                    ? new XMatch(item, v.Verdict, v.Reason)
                    : new XMatch(item, Verdict.Maybe);
            }
        }
        progress?.Report(new XProgress("find", batches.Count, batches.Count));

        // Uncertain items, up to the tools' limit, are checked against the web.
        List<XMatch> unsure = [.. items.Select(i => verdicts[i.Id]).Where(m => m.Verdict is Verdict.Maybe).Take(tools.MaxResearch)];
        if (unsure.Count > 0 && (tools.Search is not null || tools.Read is not null))
        {
            // For example, 12 uncertain items run as chunks starting at 0, 5 and 10, of sizes 5, 5
            // and 2.
            for (int b = 0; b < unsure.Count; b += ResearchChunk)
            {
                XMatch[] chunk = [.. unsure.Skip(b).Take(ResearchChunk)];
                progress?.Report(new XProgress("search", b, unsure.Count, string.Join(", ", chunk.Select(m => Name(m.Item)))));
                foreach (XMatch outcome in await ResearchAsync(query, keywords, chunk, tools, ct).ConfigureAwait(false))
                    verdicts[outcome.Item.Id] = outcome;
            }
            progress?.Report(new XProgress("search", unsure.Count, unsure.Count));
        }

        var order = items.Select((item, i) => (item.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Maybe matches with an empty reason, including items the model never answered, are
        // dropped. Sorting uses the Verdict enum's underlying value, descending, with page index
        // breaking ties.
        return [.. verdicts.Values
            .Where(m => m.Verdict is not Verdict.No)
            .Where(m => m.Verdict is Verdict.Yes || m.Reason.Length > 0)
            .OrderByDescending(m => m.Verdict)
            .ThenBy(m => order.GetValueOrDefault(m.Item.Id))];
    }

    // An item's name for the progress line.
    private static string Name(PageItem item) => Prompts.SearchQueryFor(item, string.Empty);

    /// <summary>
    /// Gathers evidence for one chunk and returns a re-judged XMatch for each item, in chunk order.
    /// </summary>
    private async Task<IReadOnlyList<XMatch>> ResearchAsync(string query, string keywords, IReadOnlyList<XMatch> chunk,
        WebTools tools, CancellationToken ct)
    {
        // One search phrase per item; searching and reading the items' own links run side by side.
        Dictionary<string, string> phrases = chunk.ToDictionary(m => m.Item.Id, m => Prompts.SearchQueryFor(m.Item, keywords));
        // Distinct phrases mean that items sharing a phrase cause one search, and each item later
        // looks up its own phrase in the shared result.
        Task<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>> searched = tools.Search is null
            ? Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>>(new Dictionary<string, IReadOnlyList<SearchResult>>())
            : tools.Search(phrases.Values.Distinct().ToList(), ct);
        // OfType drops items without a link.
        List<string> links = chunk.Select(m => m.Item.Link).OfType<string>().Distinct().ToList();
        Task<IReadOnlyDictionary<string, string>> reading = tools.Read is null || links.Count is 0
            ? Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>())
            : tools.Read(links, ct);

        // Both tasks are already running, so awaiting them one after the other still lets the
        // search and the reads overlap.
        IReadOnlyDictionary<string, IReadOnlyList<SearchResult>> bySearch = await searched.ConfigureAwait(false);
        IReadOnlyDictionary<string, string> pagesByLink = await reading.ConfigureAwait(false);

        // Each item's evidence: search results first, then its own page, each numbered.
        var blocks = new List<(int Number, PageItem Item, string Text)>();
        Dictionary<int, List<Source>> sourcesOf = [];
        // For example, a BatchChars of 8000 gives 1600, and 20000 gives 4000, which is clamped to
        // 2400.
        int evidenceRoom = Math.Clamp(budget.BatchChars / 5, 500, 2400);
        for (int index = 0; index < chunk.Count; index++)
        {
            PageItem item = chunk[index].Item;
            List<Source> sources = [];
            StringBuilder evidence = new();
            if (bySearch.TryGetValue(phrases[item.Id], out IReadOnlyList<SearchResult>? found))
                foreach (SearchResult result in found.Take(5))
                {
                    sources.Add(new Source(sources.Count + 1, result.Title, result.Url));
                    // Up to five results per item, numbered from 1 in the order returned, so each
                    // item has its own citation numbers.
                    evidence.Append("   (").Append(sources.Count).Append(") ").Append(PageSnapshot.Clean(result.Title, 120, false))
                        .Append(" — ").Append(PageSnapshot.Clean(result.Snippet, 260, false))
                        .Append(" — ").Append(result.Domain).Append('\n');
                }
            // The page counts only if it was read and has more than 40 non-blank characters. It
            // gets whatever room is left, but never less than 300: with a room of 1600 and 900
            // characters already used, it gets 700.
            if (item.Link is { } link && pagesByLink.TryGetValue(link, out string? page) && page.Trim().Length > 40)
            {
                sources.Add(new Source(sources.Count + 1, item.Title.Length > 0 ? item.Title : link, link));
                evidence.Append("   (").Append(sources.Count).Append(") its own page: ")
                    .Append(PageSnapshot.Clean(page, Math.Max(300, evidenceRoom - evidence.Length), false)).Append('\n');
            }
            if (evidence.Length is 0) evidence.Append("   (no evidence found)\n");
            // Keys start at 1 to match the numbers the prompt and the parsed verdicts use for each
            // item.
            sourcesOf[index + 1] = sources;
            // The whole block is then cut to evidenceRoom, which can shorten the item's own page
            // further.
            blocks.Add((index + 1, item, evidence.Length > evidenceRoom ? evidence.ToString(0, evidenceRoom) : evidence.ToString()));
        }

        // The final verdicts, each against its own evidence.
        string reply = await model.CompleteAsync(Prompts.Research(query, keywords, blocks, language), ct).ConfigureAwait(false);
        Dictionary<int, ItemVerdict> judged = Verdicts.Parse(reply, chunk.Count).ToDictionary(v => v.Number);
        List<XMatch> outcomes = [];
        for (int i = 0; i < chunk.Count; i++)
        {
            XMatch match = chunk[i];
            // An item missing from the reply keeps its earlier verdict and reason but is marked as
            // checked.
            if (!judged.TryGetValue(i + 1, out ItemVerdict v)) { outcomes.Add(match with { Checked = true }); continue; }
            // The cited source; a yes without a valid citation takes the first one.
            List<Source> cited = sourcesOf[i + 1];
            // A citation of 2 with three sources picks cited[1]. An out-of-range or missing
            // citation gives a Yes the first source, or null if there are none, and gives other
            // verdicts no source.
            Source? source = v.Source is { } b && b >= 1 && b <= cited.Count
                ? cited[b - 1]
                : v.Verdict is Verdict.Yes ? cited.FirstOrDefault() : null;
            outcomes.Add(new XMatch(match.Item, v.Verdict, v.Reason.Length > 0 ? v.Reason : match.Reason, true,
                source is null ? null : source with { Number = 1 }));
        }
        return outcomes;
    }

    // One pass when the text fits a batch; otherwise notes per batch, then a summary of the notes.
    public async Task<string> SummaryAsync(PageSnapshot page, string instruction, IProgress<XProgress>? progress,
        Action<string>? onPiece, CancellationToken ct)
    {
        List<string> batches = Batches.Text(TextOf(page), budget.BatchChars);
        if (batches.Count <= 1)
        {
            progress?.Report(new XProgress("write", 0, 1));
            // An empty page produces no batches, so the prompt receives an empty string.
            return await CompleteAsync(Prompts.Summary(page, batches.FirstOrDefault() ?? string.Empty, language, instruction, false), onPiece, ct).ConfigureAwait(false);
        }

        List<string> notes = [];
        for (int i = 0; i < batches.Count; i++)
        {
            progress?.Report(new XProgress("read", i, batches.Count));
            // Note passes call the model directly, so only the final summary is streamed to
            // onPiece.
            notes.Add(await model.CompleteAsync(Prompts.Summary(page, batches[i], language, instruction, true), ct).ConfigureAwait(false));
        }
        progress?.Report(new XProgress("write", 0, 1));
        return await CompleteAsync(Prompts.CombineSummaries(page, Fit(notes), language, instruction), onPiece, ct).ConfigureAwait(false);
    }

    // Chat: the page context is the page text or notes on it; a web search adds sources.
    public async Task<XAnswer> AskAsync(string question, IReadOnlyList<ChatTurn> history, PageSnapshot page, WebTools tools,
        IProgress<XProgress>? progress, Action<string>? onPiece, CancellationToken ct)
    {
        // With search enabled, the page gets three fifths of a batch: 10000 leaves 6000 for the
        // page and 4000 for web evidence.
        int pageRoom = tools.Search is null ? budget.BatchChars : budget.BatchChars * 3 / 5;
        string context = await PageContextAsync(question, page, pageRoom, progress, ct).ConfigureAwait(false);

        var web = new List<(Source Source, string Snippet)>();
        if (tools.Search is not null)
        {
            progress?.Report(new XProgress("plan", 0, 1));
            string search = Verdicts.FirstLine(await model.CompleteAsync(Prompts.WebQuery(question, history, page), ct).ConfigureAwait(false), question.Trim());
            progress?.Report(new XProgress("web", 0, 1, search));
            IReadOnlyDictionary<string, IReadOnlyList<SearchResult>> bySearch = await tools.Search([search], ct).ConfigureAwait(false);
            // At most six results are kept, and only the first three are fetched in full.
            List<SearchResult> found = bySearch.TryGetValue(search, out IReadOnlyList<SearchResult>? r) ? [.. r.Take(6)] : [];
            List<string> links = found.Take(3).Select(x => x.Url).ToList();
            IReadOnlyDictionary<string, string> pages = tools.Read is null || links.Count is 0
                ? new Dictionary<string, string>()
                : await ReadAsync(tools, links, progress, ct).ConfigureAwait(false);

            // For example, (10000 − 6000) / 6 results gives 666 characters each. Max(1, …) avoids
            // dividing by zero when nothing was found, and no result gets fewer than 400
            // characters.
            int each = Math.Max(400, (budget.BatchChars - pageRoom) / Math.Max(1, found.Count));
            foreach (SearchResult result in found)
            {
                // A fetched page replaces the snippet only when it is longer.
                string body = pages.TryGetValue(result.Url, out string? fetched) && fetched.Length > result.Snippet.Length ? fetched : result.Snippet;
                web.Add((new Source(web.Count + 1, PageSnapshot.Clean(result.Title, 140, false), result.Url), PageSnapshot.Clean(body, each, false)));
            }
        }

        progress?.Report(new XProgress("write", 0, 1));
        string answer = await CompleteAsync(Prompts.Answer(question, history, page, context, web, language), onPiece, ct).ConfigureAwait(false);
        // Sources are numbered from 1 in result order, matching what the answer prompt was given.
        return new XAnswer(answer, [.. web.Select(w => w.Source)]);
    }

    // Fetching is its own progress step.
    private static async Task<IReadOnlyDictionary<string, string>> ReadAsync(WebTools tools,
        IReadOnlyList<string> urls, IProgress<XProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new XProgress("fetch", 0, urls.Count));
        // The null-forgiving operator is justified because the only caller checks Read first.
        return await tools.Read!(urls, ct).ConfigureAwait(false);
    }

    private async Task<string> PageContextAsync(string question, PageSnapshot page, int room, IProgress<XProgress>? progress, CancellationToken ct)
    {
        string text = TextOf(page);
        // Text that fits is used verbatim, with no model call.
        if (text.Length <= room) return text;

        // Notes are taken over full-size batches, not over the smaller room.
        List<string> batches = Batches.Text(text, budget.BatchChars);
        List<string> notes = [];
        for (int i = 0; i < batches.Count; i++)
        {
            progress?.Report(new XProgress("read", i, batches.Count));
            string note = (await model.CompleteAsync(Prompts.Notes(question, page, batches[i]), ct).ConfigureAwait(false)).Trim();
            // Empty notes and notes starting with "NONE" in any case are dropped.
            if (note.Length > 0 && !note.StartsWith("NONE", StringComparison.OrdinalIgnoreCase)) notes.Add(note);
        }
        string joined = string.Join("\n", notes);
        // The joined notes are cut to room, which can split a note midway.
        return joined.Length > room ? joined[..room] : joined;
    }

    public async Task<string> TranslateAsync(string text, IProgress<XProgress>? progress, Action<string>? onPiece, CancellationToken ct)
    {
        // Chunks of half a batch, at most 6000 characters.
        List<string> batches = Batches.Text(text, Math.Min(budget.BatchChars / 2, 6000));
        StringBuilder result = new();
        for (int i = 0; i < batches.Count; i++)
        {
            progress?.Report(new XProgress("translate", i, batches.Count));
            // The separator is also streamed, so a listener sees the chunks apart just as the
            // returned text has them.
            if (i > 0) { result.Append("\n\n"); onPiece?.Invoke("\n\n"); }
            result.Append((await CompleteAsync(Prompts.Translate(batches[i], language), onPiece, ct).ConfigureAwait(false)).Trim());
        }
        return result.ToString();
    }

    // The host's own streaming (completion tokens arrive as they come) or the whole reply, then handed over once.
    private async Task<string> CompleteAsync(LlmPrompt prompt, Action<string>? onPiece, CancellationToken ct)
    {
        // Streaming happens only when a listener is given and the model supports it. Otherwise the
        // reply is awaited whole.
        if (onPiece is not null && model is IStreamingTextProcessor streaming)
            return await streaming.CompleteAsync(prompt, onPiece, ct).ConfigureAwait(false);
        string full = await model.CompleteAsync(prompt, ct).ConfigureAwait(false);
        // A non-streaming model still notifies the listener once, with the full text.
        onPiece?.Invoke(full);
        return full;
    }

    /// <summary>
    /// Without prose, the items are joined one per line as "Title: Text", or as the text alone when
    /// the title is empty.
    /// </summary>
    private static string TextOf(PageSnapshot page) => page.Text.Length > 0
        ? page.Text
        : string.Join("\n", page.Items.Select(i => i.Title.Length > 0 ? i.Title + ": " + i.Text : i.Text));

    private List<string> Fit(List<string> notes)
    {
        // Each note gets an equal share of a batch but at least 300 characters: with 8000 and 3
        // notes each gets 2666, while 40 notes each get 300, so the total can exceed BatchChars.
        int each = Math.Max(300, budget.BatchChars / Math.Max(1, notes.Count));
        return [.. notes.Select(n => n.Length > each ? n[..each] : n)];
    }
}
