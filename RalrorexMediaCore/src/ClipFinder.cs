using System.Text.Json;
using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Media.Core;

/// <summary>Cuts a long transcript into prompts, reads the moments back, and fits them to sentence boundaries.</summary>
public static partial class ClipFinder
{
    /// <summary>The transcript cut into prompts, each timestamped so a moment can be found later.</summary>
    public static IReadOnlyList<string> TranscriptParts(IReadOnlyList<TimedSegment> segments, int maxChars = 9000)
    {
        var parts = new List<string>();
        var part = new System.Text.StringBuilder();
        foreach (var seg in segments)
        {
            var line = $"[{Stamp(seg.Start)}] {seg.Text.Trim()}\n";
            // A single line longer than maxChars still forms its own part rather than being split;
            // the length check never yields an empty part.
            if (part.Length + line.Length > maxChars && part.Length > 0)
            {
                parts.Add(part.ToString());
                part.Clear();
            }
            part.Append(line);
        }
        if (part.Length > 0)
        {
            parts.Add(part.ToString());
        }
        return parts;
    }

    /// <summary>The AI prompt for one part of the transcript — titled, reasoned, scored and tagged.</summary>
    public static LlmPrompt Prompt(string transcriptPart, ClipOptions options, string language) =>
        new([
            new LlmMessage("system",
                "You are a social-media video editor. From a video transcript with timestamps, pick the moments that work best as standalone "
                + $"short videos (TikTok, Reels, Shorts), each {options.MinSeconds} to {options.MaxSeconds} seconds long. "
                + "A good moment has a strong hook in the first seconds, one complete idea, emotion, surprise, a useful tip or a funny or quotable line, and ends on a complete sentence. Never cut in the middle of a sentence. "
                + $"Answer with JSON only: an array of up to {options.Count} objects "
                + "{\"start\":\"mm:ss\",\"end\":\"mm:ss\",\"title\":\"catchy title\",\"reason\":\"why it works\",\"score\":1-10,\"hashtags\":\"#a #b #c\"}, best first. "
                + $"Write title, reason and hashtags in {MediaPrompts.Name(language)}."),
            new LlmMessage("user", transcriptPart)
        ], MaxTokens: 1500, Temperature: 0.4);

    /// <summary>Pulls the candidates out of an answer and snaps each to whole sentences within the options' bounds.</summary>
    public static IReadOnlyList<ClipCandidate> Parse(string answer, IReadOnlyList<TimedSegment> segments, ClipOptions options)
    {
        // The greedy match spans from the first "[{" to the last "}]", so prose around the JSON is
        // ignored but two separate arrays are read as one and fail to parse.
        var match = JsonArrayIn().Match(answer);
        if (!match.Success || segments.Count == 0)
        {
            return [];
        }
        var candidates = new List<ClipCandidate>();
        try
        {
            using var doc = JsonDocument.Parse(match.Value);
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object
                    || !TryTime(Text(item, "start"), out var start)
                    || !TryTime(Text(item, "end"), out var end)
                    || end <= start)
                {
                    continue;
                }

                var (a, b) = Snap(start, end, segments, options);
                // Snapping can shrink a moment, so anything under half the minimum, and never
                // under 5 seconds, is dropped; with a 20-second minimum that floor is 10 seconds.
                if (b - a < TimeSpan.FromSeconds(Math.Max(5d, options.MinSeconds / 2d)))
                {
                    continue;
                }
                // A missing or non-numeric score counts as 5; numbers are clamped to 1–10 before
                // truncation, so 7.9 becomes 7.
                var score = item.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number ? (int)Math.Clamp(s.GetDouble(), 1, 10) : 5;
                candidates.Add(new ClipCandidate(a, b, Text(item, "title").Trim(), Text(item, "reason").Trim(), score, Text(item, "hashtags").Trim()));
            }
        }
        catch (JsonException)
        {
            // Any malformed JSON discards the whole answer, including items already read.
            return [];
        }
        return candidates;
    }

    /// <summary>The strongest of the candidates, with no two of their moments overlapping, in the order they happen.</summary>
    public static IReadOnlyList<ClipCandidate> Best(IEnumerable<ClipCandidate> candidates, int count)
    {
        var taken = new List<ClipCandidate>();
        foreach (var c in candidates.OrderByDescending(c => c.Score).ThenBy(c => c.Start))
        {
            // Clips that only touch at an endpoint do not count as overlapping.
            if (taken.All(o => c.End <= o.Start || c.Start >= o.End))
            {
                taken.Add(c);
            }
            // Checked after every candidate, so a count of zero or less still takes the first
            // candidate.
            if (taken.Count >= count)
            {
                break;
            }
        }
        return taken.OrderBy(c => c.Start).ToList();
    }

    /// <summary>
    /// The lively answer when there is no AI answer to read: the stretches of talk with question marks, exclamation
    /// marks and dense words in them, fitted to whole sentences and ranked by that.
    /// </summary>
    public static IReadOnlyList<ClipCandidate> Lively(IReadOnlyList<TimedSegment> segments, ClipOptions options)
    {
        var candidates = new List<ClipCandidate>();
        for (var i = 0; i < segments.Count; i++)
        {
            var start = segments[i].Start;
            var words = 0;
            for (var j = i; j < segments.Count; j++)
            {
                // Characters, not words, are summed, so density is characters per second.
                words += segments[j].Text.Length;
                var length = segments[j].End - start;
                if (length.TotalSeconds < options.MinSeconds)
                {
                    continue;
                }
                if (length.TotalSeconds > options.MaxSeconds)
                {
                    break;
                }
                var density = words / length.TotalSeconds;
                // Counts segments, not marks, so a segment with several question marks counts
                // once; each such segment adds 2.
                var lively = segments.Skip(i).Take(j - i + 1).Count(s => s.Text.Contains('?') || s.Text.Contains('!') || s.Text.Contains('؟'));
                candidates.Add(new ClipCandidate(start, segments[j].End, Preview(segments[i].Text), string.Empty, (int)Math.Clamp(density + lively * 2, 1, 10), string.Empty));
                // Only the shortest stretch from each starting segment that reaches the minimum is
                // kept.
                break;
            }
        }
        // Raw scores are replaced by rank, spreading them from 10 downward; with 20 candidates the
        // third gets 10 - 2*10/20 = 9, and none falls below 1.
        return Best(candidates.OrderByDescending(c => c.Score).Select((c, rank) => c with { Score = Math.Max(1, 10 - (rank * 10 / Math.Max(1, candidates.Count))) }), options.Count);
    }

    /// <summary>Where a moment should start and end so it never cuts a sentence and stays inside the options' length.</summary>
    public static (TimeSpan Start, TimeSpan End) Snap(TimeSpan start, TimeSpan end, IReadOnlyList<TimedSegment> segments, ClipOptions options)
    {
        // The half-second slack lets a moment stamped just before a segment begins still start at
        // that segment; with no segment at or before the start, the first one is used.
        var startSeg = segments.LastOrDefault(s => s.Start <= start + TimeSpan.FromSeconds(0.5)) ?? segments[0];
        var begin = startSeg.Start;
        // The end must come after the chosen begin, so a snapped clip never runs backwards; with
        // no such segment the clip runs to the last segment's end.
        var endSeg = segments.FirstOrDefault(s => s.End >= end - TimeSpan.FromSeconds(0.5) && s.End > begin) ?? segments[^1];
        var finish = endSeg.End;
        var max = TimeSpan.FromSeconds(options.MaxSeconds);
        if (finish - begin > max)
        {
            // Trims back to the latest segment end that keeps the clip within the maximum; if none
            // fits, the cut falls at begin plus the maximum, which may land mid-sentence.
            finish = segments.Where(s => s.End > begin && s.End - begin <= max).Select(s => s.End).DefaultIfEmpty(begin + max).Max();
        }
        return (begin, finish);
    }

    /// <summary>mm:ss, or h:mm:ss past an hour — the stamps the prompt is read with.</summary>
    public static string Stamp(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture) : t.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A stamp, if that is what it is — h:mm:ss, mm:ss, or seconds alone.</summary>
    public static bool TryTime(string text, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        var parts = text.Trim().Split(':');
        double seconds = 0;
        foreach (var part in parts)
        {
            if (!double.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                return false;
            }
            seconds = (seconds * 60) + n;
        }
        time = TimeSpan.FromSeconds(seconds);
        // Each colon-separated number is folded in base 60, so "1:02:03" is 3723 seconds; more
        // than three parts is rejected after parsing.
        return parts.Length is >= 1 and <= 3;
    }

    private static string Text(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }
        // Non-string values such as numbers come back as their raw JSON text.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
    }

    private static string Preview(string text)
    {
        text = text.Trim();
        return text.Length <= 60 ? text : text[..60].TrimEnd() + "…";
    }

    [GeneratedRegex(@"\[\s*\{.*\}\s*\]", RegexOptions.Singleline)]
    private static partial Regex JsonArrayIn();
}
