/*
 * Tests the notebook feature. It checks splitting enabled sources into passages, matching
 * questions in Latin and Arabic script, numbered citation context, and answering questions and
 * writing notes through a supplied completion delegate. It also covers saving and loading
 * notebooks and adding a web page's readable text served by a local HttpListener. TwoSources
 * builds the shared data: a long English source, a short Arabic one and a disabled source that
 * must never reach search or prompts. Each test gets its own temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralrorex.Notebook.Core;

namespace Ralrorex.Tests;

public sealed class NotebookTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-notebook-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The English sentence is repeated 24 times so the source is long enough to be split into
    /// passages.
    /// </summary>
    static NotebookDocument TwoSources() => new()
    {
        Title = "Study",
        Sources =
        [
            new NotebookSource { Id = "en", Title = "Solar notes", Text =
                string.Concat(Enumerable.Repeat("The sun is a star at the centre of the solar system. ", 24)) +
                "\nPhotosynthesis turns sunlight, water and carbon dioxide into sugar and oxygen." },
            new NotebookSource { Id = "ar", Title = "مذكرة", Text = "تقع المكتبة الوطنية في وسط المدينة وتفتح أبوابها كل صباح." },
            new NotebookSource { Id = "off", Title = "Switched off", Enabled = false, Text = "Photosynthesis photosynthesis photosynthesis." },
        ],
    };

    [Fact]
    public void Passages_AreFoundAcrossSources_InArabicAndLatinText_AndNumberedAsCitations()
    {
        var passages = SourceSearch.Passages(TwoSources().Sources);
        // A disabled source gives no passages.
        Assert.DoesNotContain(passages, p => p.SourceId == "off");
        Assert.Equal(3, passages.Count);   // the long source is split on a boundary

        // The last argument caps how many passages come back; with 1, only the best match is
        // returned.
        var latin = SourceSearch.Search(passages, "How does photosynthesis work?", 1);
        Assert.Contains("Photosynthesis turns", Assert.Single(latin).Text);

        // Written with other alef and ta-marbuta forms and without the article, it still meets the passage.
        var arabic = SourceSearch.Search(passages, "أين مكتبه المدينه؟", 1);
        Assert.Equal("ar", Assert.Single(arabic).SourceId);

        // Context numbers passages from 1 in the order given and heads each with its source title.
        var context = SourceSearch.Context([.. arabic, .. latin]);
        Assert.StartsWith("[1] مذكرة\nتقع المكتبة", context.Text.Replace("\r", ""));
        Assert.Contains("[2] Solar notes\n", context.Text.Replace("\r", ""));
        Assert.Equal([(1, "ar"), (2, "en")], context.Citations.Select(c => (c.Number, c.SourceId)));
        // Cited keeps only numbers that exist in the context, so [7] is ignored.
        Assert.Equal([2], SourceSearch.Cited(context, "Sugar and oxygen [2]. Not [7].").Select(c => c.Number));
        // Lists in brackets with Arabic-Indic digits and the Arabic comma are read too, and the
        // result comes back in number order.
        Assert.Equal([1, 2], SourceSearch.Cited(context, "كلاهما [٢، 1]").Select(c => c.Number));
    }

    [Fact]
    public async Task AQuestion_IsAnsweredFromTheSources_WithTheCitationsTheAnswerUses()
    {
        var notebook = TwoSources();
        string? asked = null;
        // The delegate receives the system prompt, the user prompt and a token; the test joins the
        // first two to see what was sent.
        var answer = await NotebookAssistant.AskAsync(notebook, "What does photosynthesis make?", "auto",
            (system, user, _) => { asked = system + "\n" + user; return Task.FromResult(" Sugar and oxygen [1]. "); },
            CancellationToken.None);

        Assert.Contains("[1] Solar notes\n", asked!.Replace("\r", ""));
        Assert.Contains("Photosynthesis turns", asked);
        Assert.Contains("Question: What does photosynthesis make?", asked);
        // The reply is trimmed, and its [1] is resolved against the context that the question
        // built.
        Assert.Equal("Sugar and oxygen [1].", answer.Text);
        Assert.Equal("en", Assert.Single(answer.Citations).SourceId);
        // Both the question and the answer are appended to the notebook's chat.
        Assert.Equal(["user", "assistant"], notebook.Chat.Select(m => m.Role));

        // The length argument 3 must become 3 × WordsPerMinute words in the prompt, and "de" must
        // become the language name.
        var note = await NotebookAssistant.MakeNoteAsync(notebook, "audio", "de", 3,
            (system, user, _) => { asked = system + "\n" + user; return Task.FromResult("Skript"); }, CancellationToken.None);
        Assert.Contains("German", asked);
        Assert.Contains($"{3 * NotebookAssistant.WordsPerMinute} words", asked);
        // The prompt includes the enabled Arabic source and leaves out the disabled one.
        Assert.Contains("مذكرة", asked);
        Assert.DoesNotContain("Switched off", asked);
        Assert.Equal(("audio", "Audio overview", "Skript"), (note.Kind, note.Title, note.Text));

        foreach (var source in notebook.Sources) source.Enabled = false;
        // With every source disabled, AskAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NotebookAssistant.AskAsync(notebook, "Anything?", "auto",
            (_, _, _) => Task.FromResult(""), CancellationToken.None));
    }

    [Fact]
    public void Notebooks_AreSavedAndLoadedBack_WithTheirSourcesChatAndNotes()
    {
        var store = new NotebookStore(_dir);
        var older = new NotebookDocument { Title = "Older" };
        // Older is saved first, yet All is expected to list Study before it.
        store.Save(older);
        var notebook = TwoSources();
        notebook.Chat.Add(new NotebookMessage { Role = "assistant", Text = "Yes [1]",
            Citations = [new Citation { Number = 1, SourceId = "ar", SourceTitle = "مذكرة", Excerpt = "تقع" }] });
        notebook.Notes.Add(new NotebookNote { Kind = "briefing", Title = "Briefing", Text = "# Themes" });
        store.Save(notebook);
        // A broken JSON file in the store folder is skipped by All instead of failing the whole
        // load.
        File.WriteAllText(Path.Combine(_dir, "broken.json"), "{");

        var all = store.All();
        Assert.Equal(["Study", "Older"], all.Select(n => n.Title));
        var back = all[0];
        Assert.Equal(notebook.Id, back.Id);
        Assert.Equal(["en", "ar", "off"], back.Sources.Select(s => s.Id));
        Assert.False(back.Sources[2].Enabled);
        Assert.Equal("مذكرة", Assert.Single(Assert.Single(back.Chat).Citations).SourceTitle);
        Assert.Equal("# Themes", Assert.Single(back.Notes).Text);

        // Delete removes the notebook, so one remains.
        store.Delete(older);
        Assert.Single(store.All());
    }

    [Fact]
    public async Task AWebPage_IsAddedAsItsReadableText_AndAFailedFetchAddsNothing()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so that HttpListener can bind
        // to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves the same page to every request but answers 404 unless the path is /page, and
        // loops while the listener is running.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The page holds entities, a style block, a script, a comment and inline markup,
                // which must all be removed or decoded.
                var page = "<html><head><title> Solar &amp; Stars </title><style>p { color: red }</style>" +
                           "<script>var hidden = 1;</script></head><body><h1>The sun</h1><p>A star at the <b>centre</b>" +
                           "&nbsp;of the solar system.</p><!-- note --><p>5 &lt; 7</p></body></html>";
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/page" ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(page));
                context.Response.Close();
            }
        });
        var notebook = new NotebookDocument();

        var source = await WebPage.AddAsync(notebook, $"http://127.0.0.1:{port}/page", CancellationToken.None);
        Assert.Same(source, Assert.Single(notebook.Sources));
        Assert.Equal(("web", "Solar & Stars", $"http://127.0.0.1:{port}/page"), (source.Kind, source.Title, source.Origin));
        // Block elements become separate lines, inline tags disappear, the nbsp entity becomes a
        // space and lt becomes a less-than sign; the title, script and style stay out of Text.
        Assert.Equal("The sun\nA star at the centre of the solar system.\n5 < 7", source.Text);

        // A 404 throws HttpRequestException and a malformed address throws ArgumentException; in
        // both cases no source is added.
        await Assert.ThrowsAsync<HttpRequestException>(() => WebPage.AddAsync(notebook, $"http://127.0.0.1:{port}/gone", CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => WebPage.AddAsync(notebook, "not an address", CancellationToken.None));
        Assert.Single(notebook.Sources);
    }
}
