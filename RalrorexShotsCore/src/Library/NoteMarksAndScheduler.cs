using System.Text.Json.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralrorex.Shots.Core.Library;

/// <summary>Parsing and toggling of "==marked==" runs.</summary>
public static partial class NoteMarks
{
    /// <summary>
    /// A lazy "==..==" on one line whose content doesn't start with "=" and whose last char
    /// before the closing "==" isn't "=".
    /// </summary>
    [GeneratedRegex(@"==(?!=)([^\n]*?[^=\n])==")]
    private static partial Regex Mark();

    /// <summary>Splits text into plain and marked runs.</summary>
    public static IReadOnlyList<(string Text, bool Marked)> Split(string text)
    {
        var runs = new List<(string, bool)>();
        var last = 0;
        // Null text is treated as empty; each match adds the plain gap before it, then its inner
        // text without the markers.
        foreach (Match m in Mark().Matches(text ?? ""))
        {
            if (m.Index > last) runs.Add((text[last..m.Index], false));
            runs.Add((m.Groups[1].Value, true));
            last = m.Index + m.Length;
        }
        // Trailing plain text after the last mark; an empty input yields no runs at all.
        if (last < (text ?? "").Length) runs.Add((text[last..], false));
        return runs;
    }

    /// <summary>Toggle ==..== on a selection (without a selection, the word under the caret).
    /// Unmarking removes the markers of the mark that encloses the selection.</summary>
    public static (string Text, int Start, int Length) Toggle(string text, int start, int length)
    {
        text ??= "";
        start = Math.Clamp(start, 0, text.Length);
        var end = Math.Clamp(start + length, start, text.Length);

        // Unmark when the selection lies inside an existing mark.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        if (start == 0) lineStart = 0;
        int lineEnd = text.IndexOf('\n', start);
        if (lineEnd < 0) lineEnd = text.Length;
        foreach (Match m in Mark().Matches(text[lineStart..lineEnd]))
        {
            int a = lineStart + m.Index, b = a + m.Length;
            // The selection must lie wholly inside the mark, markers included, to count as
            // unmarking.
            if (start >= a && end <= b)
            {
                var marked = m.Groups[1].Value;
                // Removing the opening "==" shifts the selection left by two, but never before
                // where the mark began.
                int caret = Math.Max(a, start - 2);
                return (text[..a] + marked + text[b..], caret,
                    Math.Max(0, Math.Min(end - 2, a + marked.Length) - caret));
            }
        }
        // No selection: expand to the word under the caret.
        if (start == end)
        {
            while (start > 0 && char.IsLetterOrDigit(text[start - 1])) start--;
            while (end < text.Length && char.IsLetterOrDigit(text[end])) end++;
            // A caret on no word leaves the text unchanged with an empty selection.
            if (start == end) return (text, start, 0);
        }
        var sel = text[start..end];
        // A selection already holding marks is unmarked; otherwise each non-blank line is wrapped
        // alone, keeping its indentation, so no mark crosses a line.
        string body = Mark().IsMatch(sel) ? Plain(sel)
            : string.Join('\n', sel.Split('\n', StringSplitOptions.None).Select(l =>
            {
                var t = l.Trim();
                if (t.Length == 0) return l;
                int lead = l.Length - l.TrimStart().Length;
                return l[..lead] + "==" + t + "==" + l[(lead + t.Length)..];
            }));
        // The returned selection covers the new body, e.g. "word" at 3 becomes "==word==" at 3
        // with length 8.
        return (text[..start] + body + text[end..], start, body.Length);
    }

    /// <summary>The text with ==marks== removed.</summary>
    public static string Plain(string text) => Mark().Replace(text ?? "", "$1");
}

/// <summary>Review scheduling: three difficulties that set the next interval.</summary>
public static class Scheduler
{
    /// <summary>
    /// Milliseconds in a day; timestamps here are millisecond counts.
    /// </summary>
    public const long Day = 24L * 60 * 60 * 1000;

    /// <summary>Hard comes back tomorrow, Medium grows the interval by 1.5x (2 to 180 days),
    /// Easy by 2.5x (4 to 365 days).</summary>
    public static int NextInterval(int currentDays, Difficulty rating) => rating switch
    {
        Difficulty.Hard => 1,
        Difficulty.Medium => Math.Min(180, Math.Max(2, (int)Math.Round(currentDays * 1.5, MidpointRounding.AwayFromZero))),
        Difficulty.Easy => Math.Min(365, Math.Max(4, (int)Math.Round(currentDays * 2.5, MidpointRounding.AwayFromZero))),
        _ => throw new ArgumentOutOfRangeException(nameof(rating), "Only easy, medium or hard can be given."),
    };

    public static void Rate(Shot shot, Difficulty rating, long now)
    {
        // Example: Medium from 10 days gives 15, Easy from 10 gives 25; from 0 they give the
        // floors 2 and 4.
        int days = NextInterval(shot.IntervalDays, rating);
        shot.Difficulty = rating;
        shot.IntervalDays = days;
        shot.Reviews++;
        // The product is taken in long so large intervals don't overflow int.
        shot.DueAt = now + (long)days * Day;
        shot.LastReviewedAt = now;
        shot.UpdatedAt = now;
        // Marks the shot as changed for the next sync.
        shot.Dirty = true;
    }

    /// <summary>
    /// Partial days round up, so due in one hour counts as 1; past due is 0.
    /// </summary>
    public static int DaysUntilDue(Shot shot, long now) =>
        (int)Math.Max(0, Math.Ceiling((shot.DueAt - now) / (double)Day));
}
