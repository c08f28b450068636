using System.Globalization;

namespace Ralrorex.Monitor.Core.Fps;

/// <summary>Wire format the RalrorexFps helper pushes over its stdout pipe: frame dictionaries, each framed by
/// "F"…"E" lines, with "&lt;pid&gt; &lt;frames&gt;" between. Shared by the dotnet-trace PerfCounter path and the
/// advanced ITraceController impls — quoting dotnet-trace's frame-metrics JSON stream is what forced the
/// helper protocol on the native Elevated provider too.</summary>
public static class FpsProtocol
{
    /// <summary>
    /// Output for {1234: 60} is "F\n1234 60\n E\n" without the space, i.e. "F", "1234 60", "E" on
    /// separate lines; an empty map gives just "F\nE\n". Invariant culture keeps the numbers
    /// parseable on any locale.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<int, long> totals)
    {
        var sb = new System.Text.StringBuilder(totals.Count * 16 + 8);
        sb.Append("F\n");
        foreach (var (pid, frames) in totals)
            sb.Append(pid.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(frames.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return sb.Append("E\n").ToString();
    }

    /// <summary>Streams frames to <paramref name="onFrame"/> until EOF (helper died) or cancellation.</summary>
    public static async Task ReadFramesAsync(TextReader reader, Action<Dictionary<int, long>> onFrame, CancellationToken ct)
    {
        Dictionary<int, long>? frame = null;
        while (!ct.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) return; // helper died / pipe broke
            // A new "F" drops any unfinished frame, so a frame cut short by a second "F" is never
            // delivered.
            if (line == "F") { frame = new(); continue; }
            // "E" with no open frame is ignored rather than delivering an empty dictionary.
            if (line == "E") { if (frame is not null) onFrame(frame); frame = null; continue; }
            // Lines outside an F…E block are skipped.
            if (frame is null) continue;
            var parts = line.Split(' ');
            // Malformed rows are skipped; a PID repeated inside one frame keeps its last value.
            if (parts.Length == 2 && int.TryParse(parts[0], out var pid) && long.TryParse(parts[1], out var frames))
                frame[pid] = frames;
        }
    }
}
