using System.Text;

namespace Ralrorex.Media.Core;

/// <summary>
/// Words and caption styles of a Short. Subtitles on Shorts are words, not
/// sentences — few, bold, in the middle, with the current word marked.
/// </summary>
public static class ClipCaptions
{
    /// <summary>Words of the transcript inside the clip, with times relative to its start.
    /// Segment-level timing is spread over its words in proportion to their length.</summary>
    public static IReadOnlyList<TimedWord> Words(IReadOnlyList<Flow.Core.Speech.TimedSegment> segments,
        TimeSpan clipStart, TimeSpan clipEnd)
    {
        var words = new List<TimedWord>();
        foreach (var segment in segments.Where(s => s.End > clipStart && s.Start < clipEnd))
        {
            var parts = segment.Text.Split([' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Each word weighs its length plus one for the space after it, so "hi there" splits a
            // 1.4 s segment into 0.42 s and 0.98 s.
            var totalWeight = parts.Sum(p => p.Length + 1.0);
            var cursor = segment.Start.TotalSeconds;
            var length = (segment.End - segment.Start).TotalSeconds;
            foreach (var part in parts)
            {
                var duration = length * (part.Length + 1.0) / totalWeight;
                var start = cursor - clipStart.TotalSeconds;
                var end = cursor + duration - clipStart.TotalSeconds;
                cursor += duration;
                // Words that end before the clip starts or begin after it ends are dropped; the
                // others are clipped to 0..clip length.
                if (end <= 0) continue;
                if (start >= (clipEnd - clipStart).TotalSeconds) continue;
                words.Add(new TimedWord(Math.Max(0, start),
                    Math.Min((clipEnd - clipStart).TotalSeconds, end), part));
            }
        }
        return words;
    }

    /// <summary>Words in caption-sized groups; a group never crosses punctuation.</summary>
    public static IReadOnlyList<IReadOnlyList<TimedWord>> Groups(IReadOnlyList<TimedWord> words,
        int maxWords = 3, int maxChars = 18)
    {
        var groups = new List<IReadOnlyList<TimedWord>>();
        var current = new List<TimedWord>();
        foreach (var word in words)
        {
            // Characters already in the group, one space each, plus the new word; a word longer
            // than maxChars still gets a group of its own.
            var chars = current.Sum(w => w.Text.Length + 1) + word.Text.Length;
            if (current.Count > 0 && (current.Count >= maxWords || chars > maxChars))
            {
                groups.Add(current);
                current = [];
            }
            current.Add(word);
            // Closing after the word keeps the punctuation mark with its word, and the next group
            // starts fresh.
            if (word.Text.Length > 0 && ".!?؟،,;".Contains(word.Text[^1]))
            {
                groups.Add(current);
                current = [];
            }
        }
        // An empty word list gives no groups, so callers never index an empty group.
        if (current.Count > 0) groups.Add(current);
        return groups;
    }

    /// <summary>The subtitles as an ASS file — the format libass burns cleanly, captions with an
    /// outline, and keeps Arabic script joined and in order. For a Danish or English clip,
    /// pass the font those scripts are drawn with.</summary>
    public static string Ass(IReadOnlyList<TimedWord> words, ClipOptions options, string font = "Cairo")
    {
        // Distances in PlayRes pixels of the 1080x1920 canvas; any position other than top or
        // bottom sits well above the bottom edge.
        var marginV = options.Position switch { "top" => 260, "bottom" => 300, _ => 760 };
        // ASS numpad alignment: 8 is top centre, 2 is bottom centre, and MarginV counts from that
        // edge.
        var anchor = options.Position == "top" ? 8 : 2;
        var outline = options.Captions != "classic";
        var fontSize = outline ? 96 : 64;   // three words at a time, read at a glance
        const string Head =
            "[Script Info]\nScriptType: v4.00+\nPlayResX: 1080\nPlayResY: 1920\nWrapStyle: 0\nScaledBorderAndShadow: yes\n\n";

        var sb = new StringBuilder(Head);
        sb.Append("[V4+ Styles]\n");
        sb.Append("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
        // Colours are &HAABBGGRR, so the highlight colour matches the one the highlight events
        // switch to.
        sb.Append($"Style: Main,{font},{fontSize},&H00FFFFFF,&H0000E5FF,&H00000000,&H64000000,-1,0,0,0,100,100,0,0,1,{(outline ? 7 : 5)},{(outline ? 3 : 2)},{anchor},70,70,{marginV},1\n\n");

        sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        // Per-word highlighting fights ASS wrap order for Arabic; the pop style is the safe fallback.
        var style = options.Rtl && options.Captions == "highlight" ? "pop" : options.Captions;
        // Classic uses larger groups (8 words, 34 chars) and plain events with no scale animation.
        if (style == "classic")   // dialogs/podcasts — accessibility wants full sentences
        {
            foreach (var group in Groups(words, 8, 34))
            {
                var line = string.Join(" ", group.Select(w => w.Text));
                Event(sb, group[0].Start, group[^1].End, Escape(line));
            }
            return sb.ToString();
        }

        foreach (var group in Groups(words))
        {
            var start = group[0].Start;   // a word is never shown before it is spoken
            // A group lasts at least a quarter second, so a very short word still gets a visible
            // frame.
            var end = Math.Max(group[^1].End, start + 0.25);
            var line = Escape(string.Join(" ", group.Select(w => w.Text)));
            if (style == "highlight")
            {
                for (var i = 0; i < group.Count; i++)
                {
                    var current = string.Join(" ", group.Select((w, j) => j == i
                        ? "{\\c&H0000E5FF&}" + Escape(w.Text) + "{\\c&H00FFFFFF&}"
                        : Escape(w.Text)));
                    // Each word's event lasts until the next word starts, so exactly one
                    // highlighted copy shows at a time.
                    var until = i == group.Count - 1 ? end : group[i + 1].Start;
                    // The 50 ms floor keeps an event from having zero or negative length when
                    // words overlap.
                    Event(sb, group[i].Start, Math.Max(until, group[i].Start + 0.05),
                        (i == 0 ? "{\\fscx85\\fscy85\\t(0,90,\\fscx100\\fscy100)}" : string.Empty) + current);
                }
            }
            else
            {
                Event(sb, start, end,
                    "{\\fscx80\\fscy80\\t(0,100,\\fscx105\\fscy105)\\t(100,160,\\fscx100\\fscy100)}" + line);
            }
        }
        return sb.ToString();
    }

    public static string AssTime(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // ASS wants centiseconds, so 83.456 s becomes 0:01:23.45; negative times are clamped to
        // zero.
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
    }

    private static void Event(StringBuilder sb, double start, double end, string text)
        => sb.Append($"Dialogue: 0,{AssTime(start)},{AssTime(end)},Main,,0,0,0,,{text}\n");

    /// <summary>
    /// Braces would open override tags and backslashes start escapes, so the words can't inject
    /// styling.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("{", "(").Replace("}", ")").Replace("\n", " ");
}
