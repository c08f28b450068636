/*
 * Writes each speech segment as one trimmed line, optionally prefixed with a [start] stamp from
 * Stamp. Under one hour the stamp drops the hour field: 75 s gives 01:15, and 3725 s gives
 * 1:02:05.
 */
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Media.Core;

/// <summary>Writes timed speech as plain text, one utterance per line.</summary>
public static class TranscriptText
{
    public static string Write(IEnumerable<TimedSegment> segments, bool withTimes = true)
    {
        var text = new System.Text.StringBuilder();
        foreach (var segment in segments)
        {
            if (withTimes) text.Append('[').Append(Stamp(segment.Start)).Append("] ");
            text.AppendLine(segment.Text.Trim());
        }
        return text.ToString();
    }

    public static string Stamp(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
}
