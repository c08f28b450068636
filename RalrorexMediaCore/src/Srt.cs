/*
 * Converts subtitle cues to and from SubRip text. Write numbers the blocks from 1 and gives each a
 * "start --> end" line, and Parse splits the text on blank lines to rebuild the cues.
 */
using System.Globalization;

namespace Ralrorex.Media.Core;

/// <summary>Read and write SubRip (.srt) subtitle files.</summary>
public static class Srt
{
    /// <summary>Write the cues as numbered subtitle blocks.</summary>
    public static string Write(IEnumerable<SubtitleCue> cues)
    {
        var text = new System.Text.StringBuilder();
        var n = 1;
        foreach (var cue in cues)
        {
            text.Append(n++)
                .Append('\n').Append(Time(cue.Start)).Append(" --> ").Append(Time(cue.End))
                .Append('\n').Append(cue.Text.Trim()).Append("\n\n");
        }
        return text.ToString();
    }

    /// <summary>Parse an .srt file back into cues (used to line translations up with the originals).</summary>
    public static IReadOnlyList<SubtitleCue> Parse(string srt)
    {
        var cues = new List<SubtitleCue>();
        // CRLF is normalized first, so files with Windows line endings still split on blank lines.
        // Blocks without "-->" are skipped.
        foreach (var block in srt.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Trim('\n').Split('\n');
            var timeLine = lines.FirstOrDefault(l => l.Contains("-->"));
            if (timeLine is null) continue;
            var times = timeLine.Split("-->");
            // The text is every line after the timing line, so the index line before it is
            // ignored.
            var text = string.Join("\n", lines.SkipWhile(l => l != timeLine).Skip(1));
            cues.Add(new SubtitleCue(ParseTime(times[0]), ParseTime(times[1]), text.Trim()));
        }
        return cues;
    }

    /// <summary>
    /// Hours come from TotalHours, so a span past one day keeps counting, for example 25:01:02,003.
    /// </summary>
    public static string Time(TimeSpan t) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";

    /// <summary>
    /// A dot is accepted as the millisecond separator, for example "00:00:01.500".
    /// </summary>
    private static TimeSpan ParseTime(string s) =>
        TimeSpan.ParseExact(s.Trim().Replace('.', ','), @"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
}
