using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Media.Core;

/// <summary>One line of subtitles.</summary>
public sealed record SubtitleCue(TimeSpan Start, TimeSpan End, string Text);

/// <summary>
/// Turns timed speech into subtitle lines that fit a screen: short lines and sensible break points.
/// </summary>
public static class SubtitleBuilder
{
    /// <summary>
    /// Split recognized segments into readable cues: cut at sentence ends when possible, at the last
    /// space otherwise, and share each segment's time among its pieces by their length.
    /// </summary>
    public static IReadOnlyList<SubtitleCue> FromSegments(IEnumerable<TimedSegment> segments,
        int lineChars = 42, double maxSeconds = 6d)
    {
        var cues = new List<SubtitleCue>();
        foreach (var segment in segments)
        {
            var text = Clean(segment.Text);
            // Empty text and zero or negative durations produce no cue.
            if (text.Length == 0 || segment.End <= segment.Start) continue;

            // Pieces may hold twice the line length, since Wrap later folds each one onto two
            // lines.
            var pieces = SplitText(text, lineChars * 2);
            var seconds = (segment.End - segment.Start).TotalSeconds;
            // a very long utterance would stay on screen far too long as one piece
            if (pieces.Count == 1 && seconds > maxSeconds * 1.5 && text.Length > lineChars)
                pieces = SplitText(text, Math.Max(lineChars, text.Length / (int)Math.Ceiling(seconds / maxSeconds)));

            var total = pieces.Sum(p => p.Length);
            var start = segment.Start;
            for (var i = 0; i < pieces.Count; i++)
            {
                // The last piece ends exactly at the segment end, so rounding never shortens the
                // segment.
                var end = i == pieces.Count - 1 ? segment.End : start + TimeSpan.FromSeconds(seconds * pieces[i].Length / total);
                cues.Add(new SubtitleCue(start, end, Wrap(pieces[i], lineChars)));
                start = end;
            }
        }
        // never leave a cue on screen into the next one
        for (var i = 0; i < cues.Count - 1; i++)
            if (cues[i].End > cues[i + 1].Start) cues[i] = cues[i] with { End = cues[i + 1].Start };
        return cues;
    }

    /// <summary>Cut text into pieces no longer than <paramref name="maxChars"/>, at real break points.</summary>
    public static List<string> SplitText(string text, int maxChars)
    {
        var result = new List<string>();
        var rest = text.Trim();
        while (rest.Length > maxChars)
        {
            var cut = BestCut(rest, maxChars);
            result.Add(rest[..cut].Trim());
            // Trimming after each cut keeps leading spaces out of the next piece.
            rest = rest[cut..].Trim();
        }
        if (rest.Length > 0) result.Add(rest);
        return result;
    }

    /// <summary>Fold one cue into at most two lines: break near the middle at a space.</summary>
    public static string Wrap(string text, int lineChars)
    {
        if (text.Length <= lineChars) return text;
        var middle = text.Length / 2;
        var cut = -1;
        // Searches outward from the middle, right first; with no space at all, the text is
        // returned unfolded.
        for (var offset = 0; offset < text.Length / 2; offset++)
        {
            if (middle + offset < text.Length && text[middle + offset] == ' ') { cut = middle + offset; break; }
            if (middle - offset > 0 && text[middle - offset] == ' ') { cut = middle - offset; break; }
        }
        return cut < 0 ? text : text[..cut].TrimEnd() + "\n" + text[(cut + 1)..].TrimStart();
    }

    /// <summary>The latest sensible break at or before <paramref name="maxChars"/>.</summary>
    private static int BestCut(string text, int maxChars)
    {
        // Sentence ends are tried before commas; a break must fall after the first third, so
        // pieces don't come out tiny.
        foreach (var marks in new[] { ".!?؟", ",،;؛:" })
            for (var i = maxChars - 1; i > maxChars / 3; i--)
                if (marks.Contains(text[i]) && i + 1 < text.Length && text[i + 1] == ' ')
                    if (text[i] != '.' || !char.IsDigit(text[i - 1]))    // not the dot of 3.14
                        return i + 1;
        var space = text.LastIndexOf(' ', maxChars - 1);
        // With no space, it cuts hard at maxChars inside a word.
        return space > 0 ? space : maxChars;
    }

    private static string Clean(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text.Replace('\n', ' '), @"\s+", " ").Trim();
}
