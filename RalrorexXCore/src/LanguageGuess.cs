namespace Ralrorex.X.Core;

/// <summary>Guessing the language of a text from its most common words. The words here are short, common words of each supported language.</summary>
public static class LanguageGuess
{
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["de"] = ["und", "der", "die", "das", "mit", "für", "auf", "ist", "nicht", "sie", "jetzt", "bei"],
        ["en"] = ["the", "and", "with", "for", "you", "this", "that", "are", "your", "from", "now", "all"],
        ["ar"] = ["في", "من", "على", "إلى", "عن", "مع", "هذا", "التي", "الذي", "أن"],
        ["fr"] = ["les", "des", "est", "pour", "avec", "dans", "une", "sur", "vous", "pas"],
        ["es"] = ["los", "las", "para", "con", "una", "por", "del", "que", "más", "está"],
    };

    /// <summary>The most likely language of the text, or the fallback when nothing stands out.</summary>
    public static string Of(string text, string fallback = "en")
    {
        var hits = new Dictionary<string, int>();
        // Only the first 20,000 characters are read, so a long text costs no more than that.
        // Splitting on space, newline, comma and period only means words next to other marks
        // (quotes, brackets, "?") never match.
        foreach (var raw in text.Length > 20_000 ? text[..20_000].Split(' ', '\n', ',', '.') : text.Split(' ', '\n', ',', '.'))
        {
            var word = raw.Trim().ToLowerInvariant();
            // A word is counted for every language whose list holds it, so a word shared by two
            // lists scores for both.
            foreach (var (language, common) in Words)
                if (common.Contains(word)) hits[language] = hits.GetValueOrDefault(language) + 1;
        }
        // An empty text, or one with none of the listed words, gives the fallback. Languages
        // outside this table are never returned.
        return hits.Count == 0 ? fallback : hits.MaxBy(h => h.Value).Key;
    }
}
