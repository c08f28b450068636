using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Snap.Core.Text;

/// <summary>Cheap guesses about a text's language.</summary>
public static class TextTools
{
    private static readonly HashSet<string> German = new(StringComparer.OrdinalIgnoreCase)
    {
        "und", "der", "die", "das", "ist", "nicht", "ein", "eine", "ich", "du", "wie", "mit", "für", "auf",
        "es", "sie", "wir", "zu", "den", "dem", "von", "auch", "noch", "hallo", "geht", "bitte", "danke", "sind",
    };

    private static readonly HashSet<string> English = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "is", "are", "this", "that", "with", "for", "you", "it", "of", "to", "was", "hello",
        "what", "how", "not", "be", "have", "from", "your", "please", "thanks",
    };

    /// <summary>"ar" when most letters are Arabic, "de" when the text reads as German, otherwise "en".</summary>
    public static string GuessLanguage(string text)
    {
        if (LanguageInfo.IsMostlyArabic(text)) return "ar";
        int german = 0, english = 0;
        foreach (Match word in Regex.Matches(text, @"\p{L}+"))
        {
            // An umlaut or ß is a strong German sign; a common word is a weaker one for either side.
            if (word.Value.IndexOfAny(['ä', 'ö', 'ü', 'ß', 'Ä', 'Ö', 'Ü']) >= 0) german += 2;
            else if (German.Contains(word.Value)) german++;
            else if (English.Contains(word.Value)) english++;
        }
        return german > english ? "de" : "en";
    }

    internal static bool IsArabic(char ch) =>
        ch is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFEFF';
}

/// <summary>
/// Splits a text into stretches of one language each, so that each can be read with its own
/// voice: Arabic-script stretches are "ar", and the Latin ones are told apart sentence by sentence
/// into German and English.
/// </summary>
public static class LanguageRuns
{
    public static IReadOnlyList<(string Language, string Text)> Split(string text)
    {
        // First by script: a word with an Arabic letter is Arabic, one with any other letter is
        // Latin, and digits and marks go with the stretch they are in.
        var stretches = new List<(bool Arabic, string Text)>();
        bool? current = null;
        var start = 0;
        foreach (Match token in Regex.Matches(text, @"\S+\s*"))
        {
            bool? script = token.Value.Any(TextTools.IsArabic) ? true : token.Value.Any(char.IsLetter) ? false : null;
            if (script is null || current is null || script == current)
            {
                current ??= script;
                continue;
            }
            stretches.Add((current.Value, text[start..token.Index]));
            start = token.Index;
            current = script;
        }
        if (start < text.Length) stretches.Add((current ?? false, text[start..]));

        // Then the Latin stretches by sentence, and neighbours of one language joined again.
        var runs = new List<(string Language, string Text)>();
        foreach (var (arabic, stretch) in stretches)
        {
            var sentences = arabic ? [stretch] : Regex.Split(stretch, @"(?<=[.!?;:\n])\s+");
            foreach (var sentence in sentences)
            {
                if (string.IsNullOrWhiteSpace(sentence)) continue;
                var language = arabic ? "ar" : TextTools.GuessLanguage(sentence);
                if (runs.Count > 0 && runs[^1].Language == language)
                    runs[^1] = (language, runs[^1].Text + " " + sentence.Trim());
                else
                    runs.Add((language, sentence.Trim()));
            }
        }
        return runs;
    }
}
