namespace Ralrorex.Notebook.Core;

/// <summary>
/// Answers questions from a notebook's sources with numbered citations, and makes its notes.
/// The text model is whatever <c>complete</c> reaches: it is given a system text and a user text.
/// </summary>
public static class NotebookAssistant
{
    /// <summary>The kinds of note a notebook makes, with their titles.</summary>
    public static IReadOnlyList<(string Kind, string Title)> NoteKinds { get; } =
    [
        ("briefing", "Briefing"),
        ("video", "Video overview"),
        ("audio", "Audio overview"),
    ];

    /// <summary>About how many words a minute of speech holds.</summary>
    public const int WordsPerMinute = 140;

    /// <summary>How many passages go to the model with a question.</summary>
    public const int PassagesPerQuestion = 6;

    /// <summary>
    /// Adds the question and the answer to the notebook's chat; the answer keeps the citations it
    /// refers to. Throws when no source is switched on.
    /// </summary>
    public static async Task<NotebookMessage> AskAsync(NotebookDocument notebook, string question, string language,
        Func<string, string, CancellationToken, Task<string>> complete, CancellationToken ct)
    {
        var context = SourceSearch.Context(SourceSearch.Search(SourceSearch.Passages(notebook.Sources), question, PassagesPerQuestion));
        if (context.Citations.Count == 0) throw new InvalidOperationException("Add a source or switch one on first.");
        notebook.Chat.Add(new NotebookMessage { Role = "user", Text = question });
        var text = (await complete(
            "You answer questions using only the numbered sources below. After each statement put the number of the " +
            "source it comes from in square brackets, like [1] or [2, 3]. If the sources do not hold the answer, say so. " +
            LanguageLine(language, "the question"),
            "Sources:\n\n" + context.Text + "\n\nQuestion: " + question, ct)).Trim();
        var answer = new NotebookMessage { Role = "assistant", Text = text, Citations = [.. SourceSearch.Cited(context, text)] };
        notebook.Chat.Add(answer);
        return answer;
    }

    /// <summary>Makes a note of <paramref name="kind"/> from the sources switched on, and adds it to the notebook.</summary>
    public static async Task<NotebookNote> MakeNoteAsync(NotebookDocument notebook, string kind, string language, int audioMinutes,
        Func<string, string, CancellationToken, Task<string>> complete, CancellationToken ct, int maxChars = 24000)
    {
        // The leading passages of every source, round the sources in turn, up to the budget.
        var passages = SourceSearch.Passages(notebook.Sources)
            .GroupBy(p => p.SourceId).SelectMany(g => g.Select((p, i) => (p, i))).OrderBy(x => x.i).Select(x => x.p)
            .ToList();
        var kept = new List<Passage>();
        foreach (var passage in passages)
        {
            if (kept.Sum(p => p.Text.Length) + passage.Text.Length > maxChars && kept.Count > 0) break;
            kept.Add(passage);
        }
        if (kept.Count == 0) throw new InvalidOperationException("Add a source or switch one on first.");
        var context = SourceSearch.Context(kept);
        var task = kind switch
        {
            "audio" => $"Write the script of an audio overview of about {audioMinutes * WordsPerMinute} words " +
                       $"({audioMinutes} minutes spoken): one narrator, plain spoken sentences, no headings, lists or citations.",
            "video" => "Write a short video overview: a sequence of slides, each with a title, a few bullet points and " +
                       "one or two sentences the narrator says. Cite sources by number in square brackets.",
            _ => "Write a briefing document: the main themes, the key facts and figures, and the important open " +
                 "questions, with headings and bullet points. Cite sources by number in square brackets.",
        };
        var text = (await complete(
            "You write from the numbered sources below only, adding nothing they do not say. " + LanguageLine(language, "the sources"),
            "Sources:\n\n" + context.Text + "\n\n" + task, ct)).Trim();
        var note = new NotebookNote
        {
            Kind = kind,
            Title = NoteKinds.FirstOrDefault(k => k.Kind == kind).Title ?? kind,
            Text = text,
        };
        notebook.Notes.Add(note);
        return note;
    }

    private static string LanguageLine(string language, string automatic) => language switch
    {
        "ar" => "Write in Modern Standard Arabic.",
        "de" => "Write in German.",
        "en" => "Write in English.",
        _ => $"Write in the language of {automatic}.",
    };
}
