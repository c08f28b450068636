using System.Globalization;

namespace Ralrorex.Note.Core;

/// <summary>The word lists that suggestions complete from: the most frequent words of each language.</summary>
public static class WordLists
{
    // Frequency lists, one "word count" pair a line, most frequent first.
    private const string Base = "https://raw.githubusercontent.com/hermitdave/FrequencyWords/master/content/2018/";

    public static IEnumerable<(string Id, string Name, string Url)> All { get; } =
    [
        ("ar", "Arabic", Base + "ar/ar_50k.txt"),
        ("de", "German", Base + "de/de_50k.txt"),
        ("en", "English", Base + "en/en_50k.txt"),
    ];

    /// <summary>The first word of each line, in list order, once each, up to <paramref name="max"/>.
    /// Read at once: the caller's reader is closed as soon as this returns.</summary>
    public static IReadOnlyList<string> Parse(IEnumerable<string> lines, int max)
    {
        var words = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            if (seen.Count >= max) break;
            var word = line.Trim().Split([' ', '\t'], 2)[0].TrimStart('\uFEFF');
            // Suggestions are for words: one letter, digits or punctuation are not worth offering.
            // Combining marks (Arabic harakat and tanween) belong to the word, as the editor's \p{M} says.
            if (word.Length < 2 || !word.All(c => char.IsLetter(c) || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark) || !seen.Add(word)) continue;
            words.Add(word);
        }
        return words;
    }
}
