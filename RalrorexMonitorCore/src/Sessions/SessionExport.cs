using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Sessions;

/// <summary>
/// Pure, unit-testable export formatting for recorded sessions. JSON export adds
/// Min/Max/Average/PeakAt statistics the CSV doesn't have.
/// </summary>
public static class SessionExport
{
    private const string CsvHeader =
        "timestamp_utc,cpu_percent,ram_private_ws_bytes,ram_private_bytes,ram_working_set_bytes," +
        "disk_read_bps,disk_write_bps,gpu_percent,vram_dedicated_bytes,vram_shared_bytes,net_down_bps,net_up_bps,net_loopback_bps,handles,threads,processes,fps";

    /// <summary>One row per sample; network and FPS columns stay empty when the sample has no such value.</summary>
    public static void WriteCsv(TextWriter writer, IEnumerable<MetricSample> samples)
    {
        writer.WriteLine(CsvHeader);
        // Invariant culture keeps the decimal point a dot, so commas inside numbers cannot split
        // CSV columns.
        var inv = CultureInfo.InvariantCulture;
        var row = new StringBuilder(256);
        foreach (var s in samples)
        {
            row.Clear();
            // The Z suffix is a literal; the timestamp is assumed to already be UTC, per the
            // header's timestamp_utc.
            row.Append(s.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", inv)).Append(',')
               .Append(s.CpuPercent.ToString("0.###", inv)).Append(',')
               .Append(s.PrivateWorkingSet.ToString(inv)).Append(',')
               .Append(s.PrivateBytes.ToString(inv)).Append(',')
               .Append(s.WorkingSet.ToString(inv)).Append(',')
               .Append(s.DiskReadBps.ToString("0", inv)).Append(',')
               .Append(s.DiskWriteBps.ToString("0", inv)).Append(',')
               .Append(s.GpuPercent.ToString("0.###", inv)).Append(',')
               .Append(s.VramDedicated.ToString(inv)).Append(',')
               .Append(s.VramShared.ToString(inv)).Append(',')
               .Append(s.HasNetwork ? s.NetDownBps.ToString("0", inv) : "").Append(',')
               .Append(s.HasNetwork ? s.NetUpBps.ToString("0", inv) : "").Append(',')
               .Append(s.HasNetwork ? s.NetLoopbackBps.ToString("0", inv) : "").Append(',')
               .Append(s.Handles.ToString(inv)).Append(',')
               .Append(s.Threads.ToString(inv)).Append(',')
               .Append(s.ProcessCount.ToString(inv)).Append(',')
               .Append(s.HasFps && !double.IsNaN(s.Fps) ? s.Fps.ToString("0.#", inv) : "");
            // Reusing one builder across rows avoids a new allocation per sample.
            writer.WriteLine(row);
        }
    }

    /// <summary>{ meta: { id, target, startedUtc, endedUtc }, stats: [{ kind, min, max, average, peakAt }], samples: [...] } — camelCase, indented.</summary>
    public static void WriteJson(Stream stream, SessionInfo session, IReadOnlyList<MetricSample> samples)
    {
        // Stats are flattened to an anonymous shape so the kind is written as its enum name rather
        // than a number.
        var stats = SessionStatistics.Compute(samples)
            .Select(s => new { kind = s.Kind.ToString(), min = s.Min, max = s.Max, average = s.Average, peakAt = s.PeakAt });

        var payload = new
        {
            meta = new { id = session.Id, target = session.Target, startedUtc = session.StartedUtc, endedUtc = session.EndedUtc },
            stats,
            samples,
        };

        // These options use the named float literal handling used for settings, so a NaN or
        // infinite value in a sample is written as a named literal.
        var options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        JsonSerializer.Serialize(stream, payload, options);
    }
}
