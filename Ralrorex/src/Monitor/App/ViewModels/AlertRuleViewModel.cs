using CommunityToolkit.Mvvm.ComponentModel;
using Ralrorex.Monitor.App.Localization;
using Ralrorex.Monitor.Core.Alerts;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.App.ViewModels;

/// <summary>
/// One tunable alert rule: on/off and a threshold, in the unit the user reads.
/// </summary>
public sealed partial class AlertRuleViewModel : ObservableObject
{
    private readonly Action _changed;

    public AlertRuleViewModel(AlertRule rule, Action changed)
    {
        Kind = rule.Kind;
        // Fields are set directly so the change callbacks do not fire while the rule is being
        // built.
        _enabled = rule.Enabled;
        _threshold = rule.Threshold;
        _changed = changed;
        // Name is computed from Loc, so it must be raised by hand when the language changes.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Name));
    }

    public MetricKind Kind { get; }

    public string Name => Loc.T("Metric" + Kind);

    /// <summary>
    /// Any unit other than percent, megabytes or frames per second is shown as MB/s.
    /// </summary>
    public string Unit => MetricKinds.UnitOf(Kind) switch
    {
        MetricUnit.Percent => "%",
        MetricUnit.Megabytes => "MB",
        MetricUnit.FramesPerSecond => "FPS",
        _ => "MB/s"
    };

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private double _threshold;

    /// <summary>
    /// Every edit reports back at once, so the owner always sees the current rule through ToRule.
    /// </summary>
    partial void OnEnabledChanged(bool value) => _changed();

    partial void OnThresholdChanged(double value) => _changed();

    /// <summary>The rule as currently set by the user.</summary>
    public AlertRule ToRule() => new(Kind, Threshold, Enabled);
}

/// <summary>A metric the user may show as an overlay gauge, with its on/off switch.</summary>
public sealed partial class OverlayMetricOption : ObservableObject
{
    private readonly Action _changed;

    public OverlayMetricOption(string kind, bool visible, Action changed)
    {
        Kind = kind;
        // Setting the field skips OnIsVisibleChanged, so building the option does not report a
        // change.
        _isVisible = visible;
        _changed = changed;
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Title));
    }

    public string Kind { get; }

    public string Title => Loc.T("Card" + Kind);

    [ObservableProperty]
    private bool _isVisible;

    partial void OnIsVisibleChanged(bool value) => _changed();
}
