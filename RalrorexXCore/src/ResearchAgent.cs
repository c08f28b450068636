using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.X.Core;

/// <summary>
/// The all-star: a step loop that can <em>search</em>, <em>open pages itself</em>, drive a browser
/// tab, ask the person and remember facts, and then answers from the notes it gathered. Built for
/// the small models Ralrorex runs on: short tagged lines, sequenced steps and a checkmark for what the
/// model has actually done.
/// </summary>
public sealed partial class ResearchAgent
{
    /// <summary>How many queries one step may fire.</summary>
    public const int MaxSearchesPerStep = 3;

    /// <summary>How many pages one step may open.</summary>
    public const int MaxOpensPerStep = 4;

    /// <summary>How many pages may be opened in total.</summary>
    public const int MaxOpens = 16;

    /// <summary>Most browser actions one step may take.</summary>
    public const int MaxBrowserActionsPerStep = 5;

    readonly ITextProcessor _model;
    readonly Budget _budget;
    readonly string? _language;
    readonly bool _online;
    readonly List<Finding> _findings = new List<Finding>();
    readonly List<string> _browserLog = new List<string>();
    BrowserState? _browser;
    bool _native;

    /// <summary>The image the last actions produced, lent to the next step's view.</summary>
    byte[]? _freshScreenshot;

    public ResearchAgent(ITextProcessor model, Budget budget, string? language, bool online)
    {
        _model = model;
        _budget = budget;
        _language = language;
        _online = online;
    }

    /// <summary>
    /// How many steps the loop gets. Unset, the number follows from the tools at hand and whether
    /// the agent is online. Set it only to cap the run on purpose.
    /// </summary>
    public int? MaxStepsOverride { get; init; }

    /// <summary>What Ralrorex remembers about the person — shown to the model every step.</summary>
    public IReadOnlyList<string> Memory { get; init; } = [];

    /// <summary>Whether this model sees pictures — then the browser's screenshot goes along with the next step.</summary>
    public bool SeesPictures { get; init; }

    /// <summary>
    /// The model drives through its own tool calls — see <see cref="AgentToolSpecs"/>. Off, the
    /// model writes tagged action lines in its reply.
    /// </summary>
    public bool NativeTools { get; init; } = true;

    /// <summary>
    /// A second pass between the model's answer and Ralrorex's reply: a verifier goes through the
    /// draft against the gathered notes and — only when the draft <em>contradicts</em> one of
    /// them — returns a short correction, which replaces the draft. Off by default: every extra
    /// model call is latency.
    /// </summary>
    public bool Verify { get; init; }

    /// <summary>
    /// Whether the verifier flagged a contradiction this run — the reply is then the corrected one.
    /// </summary>
    public bool Corrected { get; private set; }

    /// <summary>Todays date — travels on every prompt, because no small model knows today.</summary>
    public DateTime Today { get; init; } = DateTime.Now;

    public int MaxSteps(AgentTools tools)
    {
        // Without a browser the loop gets 8 steps online and 5 offline. With one it gets MaxOpens
        // (16) online and 8 offline. An override replaces this outright, with no clamping.
        return this.MaxStepsOverride ?? (tools.Act is null ? (this._online ? 8 : 5) : (this._online ? MaxOpens : 8));
    }

    public async Task<XAnswer> RunAsync(string task, IReadOnlyList<ChatTurn> history, PageSnapshot page, AgentTools tools, IProgress<AgentStep>? steps,
        Action<string>? onPiece, CancellationToken ct)
    {
        int opened = 0;

        int maxSteps = this.MaxSteps(tools);
        AgentContext context = new AgentContext(Memory, tools.Act is not null, tools.Remember is not null) { CanAsk = tools.AskPerson is not null };
        // Native tools are used only when the setting asks for them and the model can actually
        // take tool calls. StepAsync may switch this off for the rest of the run.
        _native = NativeTools && _model is IToolCallingProcessor;

        for (int step = 0; step < maxSteps; step++)
        {
            // A screenshot is lent to exactly one step. It is cleared here so a later step without
            // fresh browser actions never sees a stale image.
            byte[]? image = SeesPictures ? _freshScreenshot : null;
            _freshScreenshot = null;
            // The browser text and the screenshot flag are rebuilt every step. Memory and the tool
            // flags are carried over from the base context unchanged.
            AgentContext stepContext = context with { Browser = BrowserText(), NativeTools = _native, Screenshot = image is not null };
            AgentActions actions = await StepAsync(Prompts.AgentStep(task, history, page, this.Findings(), maxSteps - step, Today, this._language, stepContext), stepContext, image, ct).ConfigureAwait(false);

            if (actions.Thought.Length > 0)
            {
                steps?.Report(new AgentStep("think", actions.Thought));
            }

            if (actions.Plan.Count > 0)
            {
                steps?.Report(new AgentStep("plan", string.Join("\n", actions.Plan)));

                // The model saw its own plan only as what it wrote then — once it was gone, it had to
                // guess its next move from whatever happened to sit near the end of the log.
                this._browserLog.Add("Your plan: " + string.Join(" ; ", actions.Plan.Select((p, i) => $"{i + 1}) {p}")));
            }

            foreach (int n in actions.Done)
            {
                steps?.Report(new AgentStep("done", n.ToString(CultureInfo.InvariantCulture)));
            }

            // A question for the person runs before the step's actions: whatever the model did with
            // its eyes and hands does not stand on what the person was yet to say.
            string? question = actions.Ask;
            if (question is not null && tools.AskPerson is not null)
            {
                steps?.Report(new AgentStep("ask", question));
                string? reply = await tools.AskPerson(question, ct).ConfigureAwait(false);
                this._browserLog.Add(reply is null ? "You asked: " + question + " — the person did not answer." : "You asked: " + question + " — the person answered: " + reply);

                // A step that only asked a question skips the end-of-loop check below. Otherwise
                // having no other actions would count as "done", and the answer would be lost
                // before the model could use it. The question still uses up one step. Facts to
                // remember are not skipped: they are stored below.
                if (actions.Searches.Count == 0 && actions.Opens.Count == 0 && actions.Browser.Count == 0 && actions.Remember.Count == 0)
                {
                    continue; // the next step goes on with the answer in hand
                }
            }

            // Browser actions count only when the loop has a browser to take them.
            IReadOnlyList<BrowserAction> browser = tools.Act is null ? Array.Empty<BrowserAction>() : actions.Browser;

            // The loop ends when the model says it is answering, or when it asked for nothing at
            // all. Remember-only steps keep it going.
            if (actions.Answer || actions.Searches.Count == 0 && actions.Opens.Count == 0 && browser.Count == 0 && actions.Remember.Count == 0 && actions.Ask is null)
            {
                break;
            }

            foreach (string fact in actions.Remember)
            {
                bool ok = tools.Remember is not null && await tools.Remember(fact, ct).ConfigureAwait(false);
                steps?.Report(new AgentStep("remember", fact));
                this._browserLog.Add(ok ? "Remembered: " + fact : "Not remembered (the person did not allow it): " + fact);
            }

            if (actions.Searches.Count > 0)
            {
                foreach (string query in actions.Searches)
                {
                    steps?.Report(new AgentStep("search", query));
                }

                IReadOnlyDictionary<string, IReadOnlyList<SearchResult>> results = await tools.Search(actions.Searches, ct).ConfigureAwait(false);

                foreach (string query in actions.Searches)
                {
                    // At most 6 results per query become findings. A query missing from the result
                    // map is treated the same as one with no hits.
                    List<SearchResult> items = results.TryGetValue(query, out IReadOnlyList<SearchResult>? list) ? list.Take(6).ToList() : new List<SearchResult>();

                    if (items.Count == 0)
                    {
                        // A query that found nothing is the note that stops the next step from
                        // dressing the same words up as a new search.
                        this._findings.Add(new Finding(0, "Search \"" + query + "\": no results.", null, null, true));
                    }

                    foreach (SearchResult result in items)
                    {
                        // A URL already held as a finding, whether a search result or an opened
                        // page, is not added again. Its first number stays.
                        if (!this._findings.Any(f => f.Url == result.Url))
                        {
                            this._findings.Add(new Finding(this.NextNumber(), PageSnapshot.Clean(result.Title, 120) + " — " + PageSnapshot.Clean(result.Snippet, 220), result.Url, PageSnapshot.Clean(result.Title, 120), true));
                        }
                    }
                }
            }

            // Pages already opened are skipped, duplicates are collapsed, and the remainder is
            // capped by what is left of MaxOpens. For example, with 14 already opened and 4 asked
            // for, only 2 are opened.
            List<string> urls = actions.Opens.Where(u => !this._findings.Any(f => f.Url == u && !f.IsSearch)).Distinct().Take(Math.Max(0, MaxOpens - opened)).ToList();

            if (urls.Count > 0)
            {
                foreach (string url in urls)
                {
                    steps?.Report(new AgentStep("open", Host(url), url));
                }

                // The counter grows by what was attempted, so pages that failed to open still use
                // up the budget.
                opened += urls.Count;
                IReadOnlyDictionary<string, OpenedPage> pages = await tools.Open(urls, ct).ConfigureAwait(false);

                foreach (string url in urls)
                {
                    // A page counts as openable when it has text or listed items. Otherwise its
                    // note records the failure so the model does not ask for it again.
                    string note = pages.TryGetValue(url, out OpenedPage? p) && (p.Text.Length > 0 || p.Items.Count > 0) ?
                        await this.NotesAsync(task, p, ct).ConfigureAwait(false) : "The page could not be opened.";

                    int existing = this._findings.FindIndex(f => f.Url == url);
                    // An opened page keeps the number of the search result it came from, so a [n]
                    // the model already saw still points at the same source.
                    int number = existing >= 0 && this._findings[existing].Number > 0 ? this._findings[existing].Number : this.NextNumber();

                    if (existing >= 0)
                    {
                        // Removing the page and adding it again moves it to the end of the list.
                        // Findings() treats the end as newest, so the page is the last to be
                        // dropped when space runs out.
                        this._findings.RemoveAt(existing);
                    }

                    this._findings.Add(new Finding(number, note, url, p?.Title is { Length: > 0 } t ? PageSnapshot.Clean(t, 120) : Host(url), false));
                }
            }

            if (browser.Count > 0)
            {
                // Act cannot be null here, because browser is empty whenever there is no Act.
                this._browser = await tools.Act!(browser, ct).ConfigureAwait(false);
                this._freshScreenshot = this._browser.Screenshot;

                // Results are paired with actions by position. The shorter list bounds the loop,
                // so actions without a result go unlogged.
                for (int i = 0; i < browser.Count && i < this._browser.Results.Count; i++)
                {
                    BrowserAction taken = browser[i];
                    this._browserLog.Add(Describe(taken) + " → " + this._browser.Results[i].Note);
                }

                // A read page also becomes a finding — the same Sources and notes pipeline as an opened one.
                if (browser.Any(a => a.Kind == "read") && this._browser.FullText.Length > 0)
                {
                    string note = await this.NotesAsync(task, new OpenedPage(this._browser.Url, this._browser.Title, this._browser.FullText, Array.Empty<PageItem>()), ct).ConfigureAwait(false);

                    // A fresh read replaces any earlier opened or read note for the same URL. It
                    // gets a new number, while search results for that URL stay.
                    this._findings.RemoveAll(f => f.Url == this._browser.Url && !f.IsSearch);
                    this._findings.Add(new Finding(this.NextNumber(), note, this._browser.Url, PageSnapshot.Clean(this._browser.Title, 120), false));
                }
            }
        }

        steps?.Report(new AgentStep("answer", string.Empty));

        string findings = this.Findings();

        if (this._browser is not null)
        {
            // Only the first quarter of the batch budget of the tab snapshot goes into the answer
            // prompt.
            findings += $"\n\nYour browser tab at the end: {this._browser.Title} — {this._browser.Url}\n" + PageSnapshot.Clean(this._browser.Snapshot, this._budget.BatchChars / 4, keepStart: true);
        }

        string answer = await this.Complete(Prompts.AgentAnswer(task, history, page, findings, Today, this._language, Memory), onPiece, ct).ConfigureAwait(false);

        // Verification runs only when there are notes to check against.
        if (Verify && this._findings.Count > 0)
        {
            steps?.Report(new AgentStep("verify", string.Empty));

            string checkReply = (await this._model.CompleteAsync(Prompts.AgentCheck(task, findings, answer, this._language), ct).ConfigureAwait(false)).Trim();

            // The verifier's reply replaces the draft only when it does not start with "OK" and is
            // longer than a third of the draft. For example, a 900-character draft needs a
            // correction of more than 300 characters; shorter replies are ignored.
            if (!checkReply.StartsWith("OK", StringComparison.OrdinalIgnoreCase) && checkReply.Length > answer.Length / 3)
            {
                answer = checkReply;
                Corrected = true;
            }
        }

        // Sources are taken from the final text, so a corrected reply is cited by its own [n]
        // marks.
        return new XAnswer(answer, Cited(answer));
    }

    /// <summary>
    /// What the model is shown of its browser tab: the last actions Ralrorex itself took and what the tab
    /// holds right now.
    /// </summary>
    string BrowserText()
    {
        // With neither a tab nor any log, the prompt gets no browser section at all.
        if (this._browser is null && this._browserLog.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();

        if (this._browserLog.Count > 0)
        {
            // Only the last 8 log lines are shown, which covers plans, answered questions and
            // remembered facts as well as browser actions.
            builder.Append("Last actions:\n").AppendJoin('\n', this._browserLog.TakeLast(8)).Append('\n');
        }

        if (this._browser is not null)
        {
            builder.Append("Your tab now: ").Append(this._browser.Title).Append(" — ").Append(this._browser.Url).Append('\n')
                   .Append(PageSnapshot.Clean(this._browser.Snapshot, Math.Max(2500, this._budget.BatchChars / 3), keepStart: true));
        }

        return builder.ToString();
    }

    static string Describe(BrowserAction a)
    {
        return a.Kind switch { "goto" => "GOTO " + a.Value, "type" => "TYPE " + a.Ref + " \"" + a.Value + "\"" + (a.Enter ? " + Enter" : string.Empty), "select" => "SELECT " + a.Ref + " \"" + a.Value + "\"", "scroll" => "SCROLL " + a.Value, "tab" => "TAB " + a.Value, "read" => "READ tab", _ => a.Kind.ToUpperInvariant() + " " + a.Ref };
    }

    async Task<string> NotesAsync(string task, OpenedPage page, CancellationToken ct)
    {
        // Page text is cut at BatchChars. Listed entries may add up to 6000 characters beyond
        // that, and at most 40 of them are used.
        StringBuilder source = new StringBuilder(page.Text.Length > this._budget.BatchChars ? page.Text.Substring(0, this._budget.BatchChars) : page.Text);

        if (page.Items.Count > 0)
        {
            source.Append("\n\nEntries on the page:\n");

            foreach (PageItem item in page.Items.Take(40))
            {
                string line = "• " + (item.Title.Length > 0 ? item.Title + " — " : string.Empty) + PageSnapshot.Clean(item.Text, 220) + (item.Link is null ? string.Empty : " (" + item.Link + ")") + "\n";

                if (source.Length + line.Length > this._budget.BatchChars + 6000)
                {
                    break;
                }

                source.Append(line);
            }
        }

        string extracted = (await this._model.CompleteAsync(Prompts.AgentNotes(task, page.Url, page.Title, source.ToString(), this._language), ct).ConfigureAwait(false)).Trim();

        // A reply that starts with "NOTHING", or is empty, becomes a fixed note. Any other reply
        // is capped at 1600 characters from the start.
        return extracted.StartsWith("NOTHING", StringComparison.OrdinalIgnoreCase) || extracted.Length == 0 ? "Nothing useful for the task on this page." : PageSnapshot.Clean(extracted, 1600, keepStart: true);
    }

    string Findings()
    {
        if (this._findings.Count == 0)
        {
            return "(none yet)";
        }

        // The notes get three fifths of the batch budget. For example, with 10000 that is 6000
        // characters.
        int budget = this._budget.BatchChars * 3 / 5;
        List<string> lines = new List<string>();
        int size = 0;

        // Findings are walked newest first so recent ones win the budget. Inserting at the front
        // keeps the output in its original order.
        for (int i = this._findings.Count - 1; i >= 0; i--)
        {
            Finding finding = this._findings[i];
            string label = finding.Number > 0 ? "[" + finding.Number + "] " + (finding.IsSearch ? "search result" : "opened") + " " + finding.Url : "-";
            string line = finding.IsSearch ? label + ": " + finding.Text : label + " (" + finding.Title + "):\n" + finding.Text;

            if (size + line.Length > budget)
            {
                // A finding that no longer fits shrinks to its number, title and URL so it can
                // still be opened or cited. An unnumbered one shrinks to nothing.
                line = finding.Number > 0 ? "[" + finding.Number + "] " + finding.Title + " " + finding.Url : string.Empty;

                if (size + line.Length > budget)
                {
                    break; // newest first; once the budget runs out the older ones are dropped
                }
            }

            size += line.Length;
            if (line.Length > 0)
            {
                lines.Insert(0, line);
            }
        }

        return string.Join("\n", lines);
    }

    List<Source> Cited(string answer)
    {
        // The regex allows at most three digits, so the parse cannot overflow.
        HashSet<int> cited = CiteRegex().Matches(answer).Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToHashSet();

        // When the answer cites nothing, every opened page is listed as a source, and bare search
        // results are left out.
        return this._findings.Where(f => f.Number > 0 && f.Url is not null && (cited.Count == 0 ? !f.IsSearch : cited.Contains(f.Number)))
            .Select(f => new Source(f.Number, f.Title ?? Host(f.Url!), f.Url!)).OrderBy(s => s.Number).ToList();
    }

    int NextNumber()
    {
        // Numbering continues from the highest number in use, so numbers are never reused after a
        // removal. Entries numbered 0 do not raise it.
        return this._findings.Count == 0 ? 1 : this._findings.Max(f => f.Number) + 1;
    }

    /// <summary>Parses the step's lines into actions; the known URLs resolve <c>OPEN 3</c>.</summary>
    public static AgentActions Parse(string reply, IReadOnlyList<Finding> findings)
    {
        string thought = string.Empty;
        List<string> searches = new List<string>();
        List<string> opens = new List<string>();
        bool answer = false;
        List<BrowserAction> browser = new List<BrowserAction>();
        List<string> remember = new List<string>();
        string? ask = null;
        List<string> plan = new List<string>();
        List<int> done = new List<int>();

        foreach (string raw in reply.Split('\n'))
        {
            // Markdown bold and list bullets are stripped first, so "- **SEARCH:** x" still
            // matches.
            string line = raw.Replace("**", string.Empty).Trim().TrimStart('-', '•', '*', ' ');
            Match match = ActionRegex().Match(line);

            if (!match.Success)
            {
                continue;
            }

            // Quotes, backticks and angle brackets around the operand are removed.
            string value = match.Groups["v"].Value.Trim().Trim('"', '“', '”', '`', '<', '>').Trim();

            switch (match.Groups["k"].Value.ToUpperInvariant())
            {
                case "THOUGHT" or "THINK":
                    // Only the first thought in a reply is kept, cut to 300 characters.
                    thought = thought.Length == 0 ? PageSnapshot.Clean(value, 300) : thought;
                    break;

                // Queries must be 2 to 299 characters long, at most MaxSearchesPerStep are taken,
                // and the rest are ignored.
                case "SEARCH" when value.Length > 1 && value.Length < 300 && searches.Count < MaxSearchesPerStep:
                    searches.Add(value);
                    break;

                // A page the model has open is READ in place, never sent back out to be opened.
                case "OPEN" or "READ" when TabRegex().IsMatch(value):
                    AddBrowser(browser, new BrowserAction("read"));
                    break;

                case "GOTO" or "NAVIGATE":
                    string? goal = ResolveUrl(value, findings);
                    if (goal is not null) AddBrowser(browser, new BrowserAction("goto", null, goal));
                    break;

                case "CLICK" or "PRESS":
                    string? clicked = Ref(value);
                    if (clicked is not null) AddBrowser(browser, new BrowserAction("click", clicked));
                    break;

                case "TYPE" or "FILL":
                    string[] typed = value.Split('|', 3, StringSplitOptions.TrimEntries);
                    // TYPE takes "ref | text | enter". Without at least a ref and a text it is
                    // dropped.
                    string? typeRef = typed.Length < 2 ? null : Ref(typed[0]);
                    if (typeRef is not null)
                    {
                        // Enter is pressed only when a third field mentions "enter".
                        bool enter = typed.Length == 3 && typed[2].Contains("enter", StringComparison.OrdinalIgnoreCase);
                        AddBrowser(browser, new BrowserAction("type", typeRef, typed[1].Trim('"', '“', '”'), enter));
                    }
                    break;

                case "SELECT" or "CHOOSE":
                    string[] picked = value.Split('|', 2, StringSplitOptions.TrimEntries);
                    string? selectRef = picked.Length == 2 ? Ref(picked[0]) : null;
                    if (selectRef is not null)
                    {
                        AddBrowser(browser, new BrowserAction("select", selectRef, picked[1].Trim('"', '“', '”')));
                    }
                    break;

                case "SCROLL":
                    // Any SCROLL operand that does not mention "up" scrolls down.
                    AddBrowser(browser, new BrowserAction("scroll", null, value.Contains("up", StringComparison.OrdinalIgnoreCase) ? "up" : "down"));
                    break;

                case "BACK":
                    AddBrowser(browser, new BrowserAction("back"));
                    break;

                case "TAB":
                    // "current" or "open" means the person's own tab. Anything else means the
                    // agent's own tab.
                    AddBrowser(browser, new BrowserAction("tab", null, value.Contains("current", StringComparison.OrdinalIgnoreCase) || value.Contains("open", StringComparison.OrdinalIgnoreCase) ? "current" : "own"));
                    break;

                case "LOOK":
                    AddBrowser(browser, new BrowserAction("look"));
                    break;

                // At most 3 facts per step, each 4 to 199 characters long.
                case "REMEMBER" when value.Length > 3 && value.Length < 200 && remember.Count < 3:
                    remember.Add(PageSnapshot.Clean(value, 200));
                    break;

                case "QUESTION" or "ASK":
                    // Only the first question in a reply counts.
                    if (value.Length > 3 && ask is null)
                    {
                        ask = PageSnapshot.Clean(value, 400);
                    }
                    break;

                case "PLAN":
                    // A plan line is split on ';' or '|', leading numbers like "2)" are stripped,
                    // and at most 8 items are kept per line. Several PLAN lines add up.
                    plan.AddRange(value.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => PlanNumberRegex().Replace(s, string.Empty).Trim()).Where(s => s.Length > 1).Take(8));
                    break;

                case "DONE":
                    foreach (Match number in NumbersRegex().Matches(value))
                    {
                        // Only step numbers 1 to 19 are kept. The regex reads at most two digits
                        // at a time, so "123" yields 12 and 3.
                        if (int.TryParse(number.Value, out int n) && n > 0 && n < 20)
                        {
                            done.Add(n);
                        }
                    }
                    break;

                // An operand that resolves to no known note or web link is ignored. At most 4
                // pages per step, matching MaxOpensPerStep.
                case "VISIT" or "OPEN" or "READ" when ResolveUrl(value, findings) is { } visit && opens.Count < MaxOpensPerStep:
                    opens.Add(visit);
                    break;

                case "FINAL" or "ANSWER":
                    answer = true;
                    break;
            }
        }

        // Duplicate queries and URLs are collapsed after the caps above, so repeats still use up a
        // slot.
        return new(thought, searches.Distinct().ToList(), opens.Distinct().ToList(), answer) { Browser = browser, Remember = remember, Ask = ask, Plan = plan, Done = done };
    }

    /// <summary>The number out of a ref operand like <c>e7</c>, <c>[7]</c> or <c> 7 </c>.</summary>
    static string? Ref(string value)
    {
        Match match = RefRegex().Match(value);

        // Every ref form comes out as "e" plus its digits, so "[7]", "e7" and "7" all become "e7".
        return match.Success ? "e" + match.Groups[1].Value : null;
    }

    /// <summary>
    /// A <c>[n]</c> from the notes, or a web link written out in full.
    /// </summary>
    static string? ResolveUrl(string value, IReadOnlyList<Finding> findings)
    {
        Match number = NumberRegex().Match(value);
        // A bare number or "[n]" names a note. If no note has that number, the value is tried as a
        // link instead.
        if (number.Success && int.TryParse(number.Groups[1].Value, out int n))
        {
            string? hit = findings.FirstOrDefault(f => f.Number == n)?.Url;

            if (hit is not null)
            {
                return hit;
            }
        }

        Match link = LinkRegex().Match(value);

        if (!link.Success)
        {
            return null;
        }

        // Trailing punctuation picked up from the sentence around the link is trimmed.
        string clean = link.Value.TrimEnd('.', ',', ')', ']', ';');

        if (!PageSnapshot.IsWebLink(clean))
        {
            return null;
        }

        return clean;
    }

    static string Host(string url)
    {
        // Anything that is not an absolute URI is shown as it stands.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase) : url;
    }

    async Task<string> Complete(LlmPrompt prompt, Action<string>? onPiece, CancellationToken ct)
    {
        if (onPiece is not null && this._model is IStreamingTextProcessor streaming)
        {
            return await streaming.CompleteAsync(prompt, onPiece, ct).ConfigureAwait(false);
        } 

        string text = await this._model.CompleteAsync(prompt, ct).ConfigureAwait(false);

        // Without streaming, the caller still gets the whole answer as a single piece.
        onPiece?.Invoke(text);

        return text;
    }

    /// <summary>
    /// The model's step: over the model's own tool calls when it has them — along with its
    /// optional short thought — Ralrorex's action lines otherwise. A model that loses the tag's colon
    /// or capitalises a tool name ("SEARCH", "OPEN") still gets its step: the shape is handled by
    /// <see cref="Parse"/>.
    /// </summary>
    async Task<AgentActions> StepAsync(LlmPrompt prompt, AgentContext context, byte[]? image, CancellationToken ct)
    {
        IReadOnlyList<byte[]>? images = image is null ? null : new[] { image! };

        if (this._native)
        {
            try
            {
                ToolTurn turn = await ((IToolCallingProcessor)this._model).CompleteWithToolsAsync(prompt, AgentToolSpecs.For(context), images, ct).ConfigureAwait(false);

                StringBuilder lines = new StringBuilder();

                // The first non-empty line of text becomes the thought, unless it is itself an
                // action line that Parse will read anyway.
                string leadIn = turn.Text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;

                if (leadIn.Length > 0 && !ActionRegex().IsMatch(leadIn))
                {
                    lines.Append("THOUGHT: ").Append(leadIn).Append('\n');
                }

                foreach (ToolCall call in turn.Calls)
                {
                    lines.Append(AgentToolSpecs.ToLines(call));
                }

                // A model that wrote its action as text anyway still gets its step.
                if (turn.Calls.Count == 0)
                {
                    lines.Append(turn.Text);
                }

                return Parse(lines.ToString(), this._findings);
            }
            catch (NotSupportedException)
            {
                // A model without tools, or a processor stand-in — it works the old way.
                this._native = false;
                // The sentence that promises tools is cut from the system message. The Replace
                // only works while this text matches the prompt exactly.
                prompt = prompt with
                {
                    Messages = new List<LlmMessage>
                    {
                        new LlmMessage("system", prompt.Messages[0].Content.Replace(Prompts.NativeToolsNote, string.Empty))
                    }.Concat(prompt.Messages.Skip(1)).ToList()
                };
            }
        }

        // The image reaches the model only when it can take pictures. Otherwise the step goes on
        // without it.
        string content = image is not null && this._model is IImageTextProcessor vision
            ? await vision.CompleteAsync(prompt, [image], onPiece: null, ct).ConfigureAwait(false)
            : await this._model.CompleteAsync(prompt, ct).ConfigureAwait(false);

        return Parse(content, this._findings);
    }

    /// <summary>
    /// The tag may be followed by a colon, pipe, hyphen or en dash, or by nothing, so "SEARCH foo"
    /// and "search: foo" parse the same.
    /// </summary>
    [GeneratedRegex(@"^(?<k>THOUGHT|THINK|PLAN|SEARCH|OPEN|READ|VISIT|GOTO|NAVIGATE|CLICK|PRESS|TYPE|FILL|SELECT|CHOOSE|SCROLL|BACK|TAB|LOOK|REMEMBER|ASK|QUESTION|ANSWER|FINAL|DONE)\b\s*[:|\-–]?\s*(?<v>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ActionRegex();

    /// <summary>
    /// The whole operand must be a number of up to three digits, with or without brackets.
    /// </summary>
    [GeneratedRegex(@"^\[?(\d{1,3})\]?$")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRegex();

    [GeneratedRegex(@"\[(\d{1,3})\]")]
    private static partial Regex CiteRegex();

    [GeneratedRegex(@"^\s*\(?\d{1,2}[).:-]\s*")]
    private static partial Regex PlanNumberRegex();

    [GeneratedRegex(@"\d{1,2}")]
    private static partial Regex NumbersRegex();

    /// <summary>
    /// The match is anchored at the start, so "e7 | text" yields 7. Up to four digits are allowed.
    /// </summary>
    [GeneratedRegex(@"^\[?\s*e?\s*(\d{1,4})\s*\]?", RegexOptions.IgnoreCase)]
    private static partial Regex RefRegex();

    /// <summary>
    /// Matches phrases such as "tab", "the tab", "this tab", "my tab" and "your tab" at the start
    /// of the operand.
    /// </summary>
    [GeneratedRegex(@"^(the\s+)?(this\s+|my\s+|your\s+)?tab\b", RegexOptions.IgnoreCase)]
    private static partial Regex TabRegex();

    static void AddBrowser(List<BrowserAction> actions, BrowserAction action)
    {
        // Actions past MaxBrowserActionsPerStep are dropped silently, and the earlier ones keep
        // their order.
        if (actions.Count < MaxBrowserActionsPerStep)
        {
            actions.Add(action);
        }
    }

    /// <summary>One thing Ralrorex noted down along the way — a search result or an opened page.</summary>
    public sealed record Finding(int Number, string Text, string? Url, string? Title, bool IsSearch);
}
