/*
 * Seeds observable fields from the AppSettings object that the main view model owns, then writes
 * each edit back into that same object from the generated property-changed hooks. Overlay edits go
 * through one helper that mutates the overlay section, raises OverlayAppearanceChanged and then
 * saves. Interval and sustain edits push engine options before saving. Metric checkboxes and alert
 * rows call back into this class through delegates handed to their item view models.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralrorex.Monitor.Core.Alerts;
using Ralrorex.Monitor.Core.Metrics;
using Ralrorex.Monitor.Core.Settings;

namespace Ralrorex.Monitor.App.ViewModels;

/// <summary>
/// Runtime configuration. Settings apply immediately where it matters —
/// the refresh engine picks up new options on the next sample and the
/// overlay repaints on every change — so the panel is a live preview with no
/// save button. Every change is persisted at the moment it's made.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly AppSettings _settings;

    public SettingsViewModel(MainViewModel main)
    {
        // Backing fields are assigned directly here, not through the generated properties, so no
        // change hook runs while the panel is being built.
        _main = main;
        _settings = main.Settings;

        // Labels use whole seconds by integer division, so 500 becomes "500 ms", 2000 becomes "2
        // s" and 1500 becomes "1 s".
        Intervals = AppSettings.AllowedIntervals
            .Select(ms => new Option<int>(ms, ms < 1000 ? $"{ms} ms" : $"{ms / 1000} s"))
            .ToList();
        // The stored IntervalMs must match one of AllowedIntervals, otherwise First throws.
        _selectedInterval = Intervals.First(i => i.Value == _settings.IntervalMs);

        _alertSustainSeconds = _settings.AlertSustainSeconds;
        _alertSound = _settings.AlertSound;

        _overlayOpacity = _settings.Overlay.Opacity;
        _overlayVertical = _settings.Overlay.Vertical;
        _overlayClickThrough = _settings.Overlay.ClickThrough;
        _overlayBackgroundOpacity = _settings.Overlay.BackgroundOpacity;
        _overlayShowName = _settings.Overlay.ShowName;
        _overlayShowBars = _settings.Overlay.ShowBars;
        _overlayLocked = _settings.Overlay.Locked;

        // A scale of 0.75 is labelled "75%".
        OverlayScales = OverlaySettings.AllowedScales
            .Select(v => new Option<double>(v, $"{v * 100:0}%"))
            .ToList();
        // Matching uses exact double equality, so the stored scale must be one of AllowedScales or
        // First throws.
        _selectedOverlayScale = OverlayScales.First(o => o.Value == _settings.Overlay.Scale);
        // Each option starts from current membership in the stored list and calls
        // SaveOverlayMetrics when toggled.
        OverlayMetrics = OverlaySettings.AllMetrics
            .Select(m => new OverlayMetricOption(m, _settings.Overlay.Metrics.Contains(m), SaveOverlayMetrics))
            .ToList();

        _alertNotifications = _settings.AlertNotifications;
        // One row per MetricKinds.All entry, using the first stored rule for that kind or a
        // default rule when none is stored.
        Alerts = new ObservableCollection<AlertRuleViewModel>(
            MetricKinds.All
                .Select(kind => new AlertRuleViewModel(
                    _settings.Alerts.FirstOrDefault(a => a.Kind == kind) ?? DefaultRule(kind),
                    SaveAlerts)));
    }

    /// <summary>Raised after an overlay appearance change so the open overlay repaints at once.</summary>
    public event System.Action? OverlayAppearanceChanged;

    public IReadOnlyList<Option<int>> Intervals { get; }
    public ObservableCollection<AlertRuleViewModel> Alerts { get; }
    public string DataFolder => MonitorModule.Folder;

    // ---- overlay --------------------------------------------------------

    public IReadOnlyList<Option<double>> OverlayScales { get; }
    public IReadOnlyList<OverlayMetricOption> OverlayMetrics { get; }

    [ObservableProperty] private double _overlayBackgroundOpacity;
    [ObservableProperty] private Option<double> _selectedOverlayScale;
    [ObservableProperty] private bool _overlayShowName;
    [ObservableProperty] private bool _overlayShowBars;
    [ObservableProperty] private bool _overlayLocked;

    /// <summary>
    /// Order matters: the settings are changed first so event handlers see the new values, and
    /// saving comes last.
    /// </summary>
    private void UpdateOverlay(System.Action<OverlaySettings> change)
    {
        change(_settings.Overlay);
        OverlayAppearanceChanged?.Invoke();
        _main.SaveSettings();
    }

    /// <summary>
    /// The property keeps the raw value while the stored one is clamped, so 1.2 is saved as 1.0.
    /// </summary>
    partial void OnOverlayBackgroundOpacityChanged(double value)
        => UpdateOverlay(o => o.BackgroundOpacity = System.Math.Clamp(value, 0.0, 1.0));
    partial void OnSelectedOverlayScaleChanged(Option<double> value)
        => UpdateOverlay(o => o.Scale = value.Value);
    partial void OnOverlayShowNameChanged(bool value)
        => UpdateOverlay(o => o.ShowName = value);
    partial void OnOverlayShowBarsChanged(bool value)
        => UpdateOverlay(o => o.ShowBars = value);
    partial void OnOverlayLockedChanged(bool value)
        => UpdateOverlay(o => o.Locked = value);

    /// <summary>
    /// The list is rebuilt in OverlayMetrics order, not click order, and the cards are refreshed
    /// before the repaint event fires.
    /// </summary>
    private void SaveOverlayMetrics()
    {
        _settings.Overlay.Metrics = OverlayMetrics.Where(m => m.IsVisible).Select(m => m.Kind).ToList();
        _main.RefreshOverlayCards();
        OverlayAppearanceChanged?.Invoke();
        _main.SaveSettings();
    }

    private void SaveAlerts()
    {
        // Replaces the whole stored list, so only the kinds shown here survive a save.
        _settings.Alerts = Alerts.Select(a => a.ToRule()).ToList();
        _main.SaveSettings();
    }

    /// <summary>
    /// Default thresholds are 90 for percent metrics, 4096 for megabyte metrics and 100 for any
    /// other unit.
    /// </summary>
    private static AlertRule DefaultRule(MetricKind kind) => new(kind,
        MetricKinds.UnitOf(kind) switch
        {
            MetricUnit.Percent => 90,
            MetricUnit.Megabytes => 4096,
            _ => 100
        }, false);

    [ObservableProperty] private bool _alertNotifications;

    /// <summary>
    /// Notifications only affect stored settings, so no engine options are reapplied.
    /// </summary>
    partial void OnAlertNotificationsChanged(bool value)
    {
        _settings.AlertNotifications = value;
        _main.SaveSettings();
    }

    // ---- live updates ---------------------------------------------------

    [ObservableProperty] private Option<int> _selectedInterval = null!;
    [ObservableProperty] private double _alertSustainSeconds;
    [ObservableProperty] private bool _alertSound;

    /// <summary>The refresh interval and sustain window take effect on the very next sample.</summary>
    partial void OnSelectedIntervalChanged(Option<int> value)
    {
        // Engine options are applied before saving, so the change takes effect even if the save
        // fails.
        _settings.IntervalMs = value.Value;
        _main.ApplyEngineOptions();
        _main.SaveSettings();
    }

    partial void OnAlertSustainSecondsChanged(double value)
    {
        // Rounds to whole seconds and then clamps to 1–60, so 0.4 is stored as 1 and 75 as 60.
        // Math.Round uses banker's rounding, so 2.5 becomes 2.
        _settings.AlertSustainSeconds = System.Math.Clamp((int)System.Math.Round(value), 1, 60);
        _main.ApplyEngineOptions();
        _main.SaveSettings();
    }

    partial void OnAlertSoundChanged(bool value)
    {
        // The sound flag is only stored; no engine options are reapplied here.
        _settings.AlertSound = value;
        _main.SaveSettings();
    }

    // ---- overlay appearance ----------------------------------------------

    [ObservableProperty] private double _overlayOpacity;
    [ObservableProperty] private bool _overlayVertical;
    [ObservableProperty] private bool _overlayClickThrough;

    /// <summary>Repaints the open overlay so opacity/orientation changes show immediately.</summary>
    partial void OnOverlayOpacityChanged(double value)
        => UpdateOverlay(o => o.Opacity = System.Math.Clamp(value, 0.3, 1.0));
    partial void OnOverlayVerticalChanged(bool value)
        => UpdateOverlay(o => o.Vertical = value);
    partial void OnOverlayClickThroughChanged(bool value)
        => UpdateOverlay(o => o.ClickThrough = value);
}
