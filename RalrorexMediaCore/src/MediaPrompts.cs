/*
 * Builds the chat prompts sent to a language model for subtitle translation and transcript
 * summaries, and reads numbered batch answers back. TranslateLines numbers each line, and
 * ParseLines matches the answer to those numbers; when matching fails, TranslateOne builds a
 * prompt for a single line. For summaries, Parts cuts a long transcript into chunks, each chunk is
 * summarized with isPart set, and CombineSummaries merges the partial results.
 */
using System.Text;
using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Media.Core;

/// <summary>Prompts for the media workflows.</summary>
public static class MediaPrompts
{
    /// <summary>Translate a batch of lines, numbered so the answer can be matched back.</summary>
    public static LlmPrompt TranslateLines(IReadOnlyList<string> lines, string from, string to,
        IReadOnlyList<string> before)
    {
        // The Arabic instruction is added only when the target code is exactly "ar"; for any other
        // target an empty string is appended.
        var system =
            $"You translate video subtitles from {Name(from)} into {Name(to)}. You get numbered lines. " +
            "Answer with exactly the same numbers, one line each, in the form \"3. translation\" — nothing " +
            "else, no notes. Translate every line separately (do not merge or move text between lines), " +
            "naturally and briefly, as subtitles read. Keep names, numbers and technical terms. " +
            (to == "ar" ? "Use clear Modern Standard Arabic. " : string.Empty);

        var user = new StringBuilder();
        // Context lines are written only when there are any. The blank line after them keeps them
        // apart from the numbered batch.
        if (before.Count > 0)
        {
            user.AppendLine("Earlier lines, for context only (do not translate):");
            foreach (var line in before) user.AppendLine("- " + line);
            user.AppendLine();
        }
        user.AppendLine("Translate:");
        // Numbering starts at 1 to match the range ParseLines accepts. Newlines inside a line
        // become spaces so that each numbered item stays on one prompt line.
        for (var i = 0; i < lines.Count; i++) user.Append(i + 1).Append(". ").AppendLine(lines[i].Replace('\n', ' '));

        // The token budget is three per source character plus twelve per line, held between 120
        // and 2400. For example, lines of 20 and 30 characters give 50*3 + 2*12 = 174.
        var total = lines.Sum(l => l.Length);
        return new LlmPrompt(new[] { new LlmMessage("system", system), new LlmMessage("user", user.ToString()) },
            Math.Clamp(total * 3 + lines.Count * 12, 120, 2400), 0.1);
    }

    /// <summary>
    /// Parse a batch answer back into the lines. <c>null</c> when any number is missing — the caller
    /// then falls back to translating one by one instead of guessing which translation belongs where.
    /// </summary>
    public static IReadOnlyList<string>? ParseLines(string output, int count)
    {
        var found = new Dictionary<int, string>();
        foreach (var raw in LlmOutputSanitizer.Sanitize(output).Split('\n'))
        {
            // The number may have one to three digits and be followed by '.', ')', ':' or '-', so
            // "3. text", "3) text" and "12: text" all match. Group 2 holds the translation, which
            // is then trimmed of spaces and double quotes.
            var match = Regex.Match(raw.Trim(), @"^(\d{1,3})\s*[\.\):\-]\s*(.+)$");
            // Numbers outside 1..count are ignored. For a repeated number, the first occurrence
            // wins.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n >= 1 && n <= count &&
                !found.ContainsKey(n))
                found[n] = match.Groups[2].Value.Trim().Trim('"');
        }
        // A single missing number makes the whole batch fail, so no line is paired with the wrong
        // translation.
        if (found.Count != count) return null;
        // The result is ordered by number rather than by the order the answer used.
        return Enumerable.Range(1, count).Select(n => found[n]).ToList();
    }

    /// <summary>The single-line fallback.</summary>
    public static LlmPrompt TranslateOne(string line, string from, string to) => new(
        new[]
        {
            new LlmMessage("system",
                $"Translate this subtitle from {Name(from)} into {Name(to)}. Output only the translation."),
            new LlmMessage("user", line),
        }, Math.Clamp(line.Length * 3, 60, 400), 0.1);

    /// <summary>Summarize a transcript, or one of its parts.</summary>
    public static LlmPrompt Summarize(string transcript, string language, bool isPart) => new(new[]
    {
        new LlmMessage("system",
            $"Summarize this transcript of a recording in {Name(language)}. " +
            (isPart
                ? "This is one part of a longer recording: list its main points as short bullet points."
                : "Write: a one-sentence overview, then the main points as bullet points, then any decisions, " +
                  "dates, numbers or tasks mentioned. Use short headings.") +
            " Write everything, including the headings, only in " + Name(language) +
            " — no translations in brackets. Use only what is said; never invent facts. Output only the summary."),
        new LlmMessage("user", transcript),
    }, isPart ? 500 : 900, 0.2);

    /// <summary>Combine per-part summaries into one overview.</summary>
    public static LlmPrompt CombineSummaries(IEnumerable<string> parts, string language) => new(
        new[]
        {
            new LlmMessage("system",
                $"These are summaries of consecutive parts of one long recording. Combine them into one summary " +
                $"in {Name(language)}: a one-sentence overview, the main points as bullet points, then decisions, " +
                $"dates, numbers or tasks. Use short headings, written only in {Name(language)} without " +
                "translations in brackets. Do not repeat points. Output only the summary."),
            new LlmMessage("user", string.Join("\n\n---\n\n", parts)),
        }, 1000, 0.2);

    /// <summary>Split a long transcript into pieces that fit one request, on line boundaries.</summary>
    public static IReadOnlyList<string> Parts(string transcript, int maxChars = 6000)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        foreach (var line in transcript.Split('\n'))
        {
            // A part is flushed before a line that would push it past maxChars, but only if the
            // part is not empty. A single line longer than maxChars therefore becomes one
            // oversized part instead of being cut. The current length includes the line endings
            // added by AppendLine, while the incoming line is counted without one.
            if (current.Length + line.Length > maxChars && current.Length > 0)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            current.AppendLine(line);
        }
        // A trailing part that is only whitespace is dropped. An empty transcript therefore gives
        // an empty list.
        if (current.ToString().Trim().Length > 0) parts.Add(current.ToString());
        return parts;
    }

    public static string Name(string code) => LanguageInfo.EnglishName(code);
}
