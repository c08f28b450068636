using System.Text;
using System.Text.RegularExpressions;

namespace Ralrorex.Notebook.Core;

/// <summary>
/// A source is one uploaded document or webpage. The notebook's answers come
/// from these sources and are cited back to them.
/// </summary>
public sealed class NotebookSource
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Title { get; set; } = string.Empty;

    /// <summary>file | web | text</summary>
    public string Kind { get; set; } = "text";

    public string Origin { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Added { get; set; } = DateTime.Now;

    /// <summary>Disabled sources stay in the notebook but stop answering.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>A numbered citation linking an answer to a passage of a source.</summary>
public sealed class Citation
{
    public int Number { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public string SourceTitle { get; set; } = string.Empty;
    public string Excerpt { get; set; } = string.Empty;
}

/// <summary>One message in the source chat.</summary>
public sealed class NotebookMessage
{
    public string Role { get; set; } = "user";
    public string Text { get; set; } = string.Empty;
    public List<Citation> Citations { get; set; } = [];
    public DateTime Time { get; set; } = DateTime.Now;
}

/// <summary>An output generated from the sources (briefing, etc.).</summary>
public sealed class NotebookNote
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>briefing | video | audio</summary>
    public string Kind { get; set; } = "briefing";

    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>Path of the synthesized audio, when the note is an audio brief.</summary>
    public string? AudioPath { get; set; }
}

/// <summary>A notebook: sources, the chat over them, and generated outputs.</summary>
public sealed class NotebookDocument
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Title { get; set; } = "Notebook";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Changed { get; set; } = DateTime.Now;
    public List<NotebookSource> Sources { get; set; } = [];
    public List<NotebookMessage> Chat { get; set; } = [];
    public List<NotebookNote> Notes { get; set; } = [];
}

/// <summary>A retrieval unit: a passage of a source with its origin.</summary>
public sealed record Passage(string SourceId, string SourceTitle, int Index, string Text);

/// <summary>
/// Source retrieval: passage splitting, tokenizing and BM25 ranking.
/// Arabic and non-Arabic text are handled alike.
/// </summary>
public static partial class SourceSearch
{
    /// <summary>Splits sources into passages of about 1200 characters.</summary>
    public static IReadOnlyList<Passage> Passages(IEnumerable<NotebookSource> sources, int size = 1200)
    {
        var result = new List<Passage>();
        foreach (var source in sources.Where(s => s.Enabled))
        {
            var text = source.Text.Replace("\r", string.Empty);
            var index = 0;
            var start = 0;
            while (start < text.Length)
            {
                var end = Math.Min(text.Length, start + size);

                /* Prefer to end a passage on a boundary. */
                if (end < text.Length)
                {
                    var cut = text.LastIndexOfAny(['\n', '.', '!', '?', '؟', '۔'], end - 1, end - start - 1);
                    if (cut > start + size / 2)
                        end = cut + 1;
                }

                var piece = text[start..end].Trim();
                if (piece.Length > 0)
                    result.Add(new Passage(source.Id, source.Title, index++, piece));

                start = end;
            }
        }

        return result;
    }

    /// <summary>
    /// Splits text into normalized search terms, dropping Arabic article
    /// prefixes, single characters and stop words.
    /// </summary>
    public static IReadOnlyList<string> Words(string text)
    {
        var words = new List<string>();
        foreach (Match match in Word().Matches(Normalize(text)))
        {
            var token = match.Value;
            if (token.Length > 4 && IsArabic(token))
            {
                foreach (var prefix in new[] { "وال", "بال", "كال", "فال", "لل", "ال" })
                {
                    if (token.StartsWith(prefix, StringComparison.Ordinal) && token.Length - prefix.Length >= 3)
                    {
                        token = token[prefix.Length..];
                        break;
                    }
                }
            }

            if (token.Length > 1 && !StopWords.Contains(token))
                words.Add(token);
        }

        return words;
    }

    /// <summary>
    /// Arabic search normalization: diacritics, tatweel, alef and ya variants,
    /// and the ta-marbuta folded, so a query and a passage meet regardless of
    /// how either was typed.
    /// </summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        var normalized = text.Normalize(NormalizationForm.FormKC);
        foreach (var ch in normalized)
        {
            switch (ch)
            {
                case >= '\u064B' and <= '\u065F':   /* tashkeel */
                case '\u0640':                      /* tatweel */
                case '\u0670':
                    continue;
                case 'أ' or 'إ' or 'آ' or '\u0671':
                    sb.Append('ا');
                    continue;
                case 'ى':
                    sb.Append('ي');
                    continue;
                case 'ة':
                    sb.Append('ه');
                    continue;
                case 'ؤ':
                    sb.Append('و');
                    continue;
                case 'ئ':
                    sb.Append('ي');
                    continue;
                default:
                    sb.Append(char.ToLowerInvariant(ch));
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Ranks passages against the question with BM25 and returns the best
    /// ones. When nothing matches, the leading passages are the fallback.
    /// </summary>
    public static IReadOnlyList<Passage> Search(IReadOnlyList<Passage> passages, string question, int count)
    {
        var queryTerms = Words(question).Distinct().ToList();
        if (queryTerms.Count == 0 || passages.Count == 0)
            return passages.Take(count).ToList();

        var docs = passages.Select(p => Words(p.Text)).ToList();
        var avgLen = Math.Max(1d, docs.Average(d => d.Count));
        var docCount = docs.Count;

        /* Inverse document frequency for each query term. */
        var idf = queryTerms.ToDictionary(
            t => t,
            t => Math.Log(1d + (docCount - docs.Count(d => d.Contains(t)) + 0.5)
                             / (docs.Count(d => d.Contains(t)) + 0.5)));

        var scored = new List<(Passage passage, double score)>();
        for (var i = 0; i < docs.Count; i++)
        {
            var doc = docs[i];
            double score = 0;
            foreach (var term in queryTerms)
            {
                var tf = doc.Count(w => w == term || (w.Length > 4 && term.Length > 4
                         && (w.StartsWith(term, StringComparison.Ordinal) || term.StartsWith(w, StringComparison.Ordinal))));
                if (tf == 0)
                    continue;

                const double k1 = 1.4, b = 0.75;
                score += idf[term] * (tf * (k1 + 1)) / (tf + k1 * (1 - b + b * doc.Count / avgLen));
            }

            scored.Add((passages[i], score));
        }

        var best = scored.Where(s => s.score > 0).OrderByDescending(s => s.score).Take(count).Select(s => s.passage).ToList();
        return best.Count > 0 ? best : passages.Take(count).ToList();
    }

    private static bool IsArabic(string word) => word.Any(c => c is >= '\u0600' and <= '\u06FF');

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "a", "an", "and", "or", "of", "to", "in", "on", "for", "is", "are", "was", "were",
        "be", "it", "this", "that", "with", "as", "at", "by", "from", "what", "which", "who", "how",
        "why", "when", "where", "do", "does", "did", "can", "about", "me", "my", "i", "you",
        "der", "die", "das", "und", "oder", "ein", "eine", "einen", "ist", "sind", "war", "zu",
        "im", "in", "auf", "für", "mit", "von", "den", "dem", "des", "was", "wie", "wer", "warum",
        "wann", "wo", "nicht", "es", "ich", "sie", "er",
        "في", "من", "علي", "الي", "عن", "مع", "هذا", "هذه", "ذلك", "التي", "الذي", "هو", "هي",
        "ما", "ماذا", "كيف", "لماذا", "متي", "اين", "هل", "او", "ثم", "كان", "لا", "ان", "قد", "كل",
        "شو", "ليش", "وين",
    };
}

/// <summary>Retrieved source context ready for a generation prompt.</summary>
public sealed record SourceContext(string Text, IReadOnlyList<Citation> Citations);
