using System.Globalization;
using System.Text;

namespace Ralrorex.Monitor.Core.Net;

/// <summary>Cumulative bytes of one process since the collector started.</summary>
public readonly record struct NetTotals(long Received, long Sent, long LoopbackReceived, long LoopbackSent);

/// <summary>Wire format the elevated --net-collector helper writes to its pipe: the framing of
/// <see cref="Fps.FpsProtocol"/>, with "&lt;pid&gt; &lt;received&gt; &lt;sent&gt; &lt;loopback received&gt; &lt;loopback sent&gt;" rows.</summary>
public static class NetProtocol
{
    public static string Serialize(IReadOnlyDictionary<int, NetTotals> totals)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(totals.Count * 40 + 8).Append("F\n");
        foreach (var (pid, t) in totals)
            sb.Append(pid.ToString(inv)).Append(' ').Append(t.Received.ToString(inv)).Append(' ')
              .Append(t.Sent.ToString(inv)).Append(' ').Append(t.LoopbackReceived.ToString(inv)).Append(' ')
              .Append(t.LoopbackSent.ToString(inv)).Append('\n');
        return sb.Append("E\n").ToString();
    }

    /// <summary>Streams frames to <paramref name="onFrame"/> until EOF (helper died) or cancellation;
    /// malformed rows and unfinished frames are skipped.</summary>
    public static async Task ReadFramesAsync(TextReader reader, Action<Dictionary<int, NetTotals>> onFrame, CancellationToken ct)
    {
        Dictionary<int, NetTotals>? frame = null;
        while (!ct.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) return;
            if (line == "F") { frame = new(); continue; }
            if (line == "E") { if (frame is not null) onFrame(frame); frame = null; continue; }
            if (frame is null) continue;
            var p = line.Split(' ');
            if (p.Length == 5 && int.TryParse(p[0], CultureInfo.InvariantCulture, out var pid)
                && long.TryParse(p[1], CultureInfo.InvariantCulture, out var rx) && long.TryParse(p[2], CultureInfo.InvariantCulture, out var tx)
                && long.TryParse(p[3], CultureInfo.InvariantCulture, out var lrx) && long.TryParse(p[4], CultureInfo.InvariantCulture, out var ltx))
                frame[pid] = new NetTotals(rx, tx, lrx, ltx);
        }
    }
}
