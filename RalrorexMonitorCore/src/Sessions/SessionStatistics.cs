using System;
using System.Collections.Generic;
using System.Linq;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Sessions;

/// <summary>One recorded metric session.</summary>
public sealed record SessionInfo(long Id, string Target, DateTime StartedUtc, DateTime? EndedUtc, int SampleCount)
{
    /// <summary>
    /// An open session, with no EndedUtc, measures up to the current time, so its Duration grows
    /// between reads.
    /// </summary>
    public TimeSpan Duration => (EndedUtc ?? DateTime.UtcNow) - StartedUtc;
}

/// <summary>Per-metric aggregates across one session's samples.</summary>
public sealed record MetricStatistics(MetricKind Kind, double Min, double Max, double Average, DateTime PeakAt);

public static class SessionStatistics
{
    /// <summary>
    /// One <see cref="MetricStatistics"/> per metric in <see cref="MetricKinds.All"/>, preserving its
    /// order. Network and FPS metrics only consider samples that carry them and are skipped when
    /// no sample has them.
    /// </summary>
    public static List<MetricStatistics> Compute(IReadOnlyList<MetricSample> samples)
    {
        var stats = new List<MetricStatistics>();
        // No samples gives an empty list instead of statistics holding the MaxValue and MinValue
        // seeds.
        if (samples.Count == 0) return stats;

        foreach (var kind in MetricKinds.All)
        {
            IReadOnlyList<MetricSample> withMetric = kind switch
            {
                MetricKind.NetDown or MetricKind.NetUp => samples.Where(s => s.HasNetwork).ToList(),
                MetricKind.Fps => samples.Where(s => s.HasFps && !double.IsNaN(s.Fps)).ToList(),
                _ => samples,
            };
            // A metric with no qualifying samples is left out rather than reported as zero, so the
            // list can be shorter than MetricKinds.All.
            if (withMetric.Count == 0) continue;

            double min = double.MaxValue, max = double.MinValue, sum = 0;
            DateTime peakAt = withMetric[0].Timestamp;
            foreach (var s in withMetric)
            {
                var v = MetricKinds.ValueOf(s, kind);
                min = Math.Min(min, v);
                // Strict greater-than keeps the earliest timestamp on ties; for values 5, 9, 9
                // PeakAt is the second sample.
                if (v > max) { max = v; peakAt = s.Timestamp; }
                sum += v;
            }
            // Average is over the filtered samples only; FPS of 60 and 30 among four samples
            // averages 45, not 22.5.
            stats.Add(new MetricStatistics(kind, min, max, sum / withMetric.Count, peakAt));
        }
        return stats;
    }
}
