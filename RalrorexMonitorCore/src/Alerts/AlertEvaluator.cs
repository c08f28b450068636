using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Alerts;

/// <summary>Per-sample evaluator: a metric must stay above its threshold for
/// <see cref="SustainSamples"/> consecutive samples before an alert fires, and the alert re-arms only
/// once the value drops back under the line. Sustained-over is what you want from a hard-GPU-min
/// workload — a momentary 2-frame CPU spike should not yell at you.</summary>
public sealed class AlertEvaluator
{
    private readonly Dictionary<MetricKind, int> _streak = [];
    private readonly HashSet<MetricKind> _active = [];

    public int SustainSamples { get; set; } = 3;

    /// <summary>Whether a kind is currently armed but already fired and still above its threshold — drives the
    /// tray icon's bold-red alert accent continuously (not just on the ~3 s digit cycle), so a sustained GPU
    /// overload stays visible between cycles.</summary>
    public bool IsActive(MetricKind kind) => _active.Contains(kind);

    /// <summary>Feed one sample; returns the rules that crossed the sustain threshold on this sample
    /// (each fires exactly once per armed period). Must run on a MetricSample whose network rates are
    /// real numbers, not "no reading yet" zeroes: a zero after a spike would briefly read as
    /// "recovered" and re-arm the alert early — a spurious second warning every few collector ticks.
    /// Rules with no number in the sample (network when the provider was unavailable — <c>HasNetwork</c>
    /// false) are skipped outright rather than evaluated: rates provably nonzero while supervision
    /// restarts the provider would otherwise slip past the OTHER zero guard and a transient outage would
    /// read as "recovered" exactly the same way.</summary>
    public IReadOnlyList<AlertRule> Evaluate(MetricSample sample, IEnumerable<AlertRule> rules)
    {
        // Allocated only when something fires, so a quiet sample allocates nothing.
        List<AlertRule>? fired = null;
        foreach (var rule in rules)
        {
            // Disabling a rule forgets its streak and active state, so re-enabling starts counting
            // from zero.
            if (!rule.Enabled)
            {
                _streak.Remove(rule.Kind);
                _active.Remove(rule.Kind);
                continue;
            }

            // No number in this sample to compare against: leave the streak untouched, so a momentary gap
            // (network outage, a game's first frame) doesn't reset an otherwise-pending alert for that rule
            // the way a real "recovered" reading does.
            if ((rule.Kind is MetricKind.NetDown or MetricKind.NetUp && !sample.HasNetwork)
                || (rule.Kind == MetricKind.Fps && !(sample.HasFps && !double.IsNaN(sample.Fps))))
                continue;

            // Strictly above the threshold; equal counts as recovered and re-arms.
            if (MetricKinds.ValueOf(sample, rule.Kind) > rule.ThresholdInBaseUnits)
            {
                var streak = _streak.GetValueOrDefault(rule.Kind) + 1;
                _streak[rule.Kind] = streak;
                // _active.Add fails while already active, so a rule fires once per period above
                // the line. SustainSamples below 1 behaves as 1.
                if (streak >= Math.Max(1, SustainSamples) && _active.Add(rule.Kind))
                    (fired ??= []).Add(rule);
            }
            else
            {
                // Any sample at or under the threshold clears both the streak and the active flag.
                _streak.Remove(rule.Kind);
                _active.Remove(rule.Kind);
            }
        }
        // Rules sharing a Kind share one streak and active flag, so a second rule on the same kind
        // is evaluated against the first's state.
        return fired ?? (IReadOnlyList<AlertRule>)[];
    }

    public void Reset()
    {
        _streak.Clear();
        _active.Clear();
    }
}
