/*
 * Turns monitor engine snapshots into the bindable state of the main window, overlay and tray:
 * metric cards, sparklines, a detail chart, process and GPU lists, recording time and alerts.
 * Snapshots and engine state changes go through the dispatcher. OnSnapshotReady keeps only the
 * newest snapshot in _pending and queues one ApplyPending, which drops any snapshot not made for
 * the current Target. Samples from running snapshots feed a ring buffer for the sparklines and
 * chart, a batched recording session and the alert evaluator. SetTarget stops recording, clears
 * all of that state and saves the choice before it retargets the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralrorex.Monitor.App.Localization;
using Ralrorex.Monitor.Collectors;
using Ralrorex.Monitor.Core.Alerts;
using Ralrorex.Monitor.Core.Metrics;
using Ralrorex.Monitor.Core.Sessions;
using Ralrorex.Monitor.Core.Settings;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Ralrorex.Monitor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Sized for the longest chart window: 600 s at a 500 ms interval is 600 * 1000 / 500 = 1200
    /// samples. With a shorter interval ChartCapacity can exceed this, and Series then returns only
    /// what the buffer holds.
    /// </summary>
    private const int HistoryCapacity = 1200;
    /// <summary>
    /// Two uses: the sparklines always take the last 60 samples whatever the interval, and the "1m"
    /// chart window reads this as 60 seconds. The two only match at a 1000 ms interval.
    /// </summary>
    private const int SparklineSamples = 60;
    /// <summary>
    /// Recorded samples are written to the store in batches of this size. StopRecording flushes any
    /// shorter remainder, so a partial batch is kept.
    /// </summary>
    private const int RecordFlushEvery = 10;

    private readonly MonitorEngine _engine;
    private readonly SessionStore _store;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Holds only samples from snapshots whose state is Running. SetTarget clears it, so one
    /// target's history never mixes with another's.
    /// </summary>
    private readonly RingBuffer<MetricSample> _history = new(HistoryCapacity);
    private readonly AlertEvaluator _alerts = new();
    /// <summary>
    /// Samples recorded since the last flush. They are only added while _sessionId is set.
    /// </summary>
    private readonly List<MetricSample> _pendingRecord = new();
    /// <summary>
    /// Swapped with Interlocked on both sides. A null value means no ApplyPending is queued, and
    /// the next snapshot has to queue one.
    /// </summary>
    private MonitorSnapshot? _pending;                 // newest snapshot, coalesced
    /// <summary>
    /// Last snapshot applied for the current target, running or not. OnLanguageChanged uses it to
    /// redraw the text in the new language. SetTarget resets it to null.
    /// </summary>
    private MonitorSnapshot? _last;
    /// <summary>
    /// Recording is keyed on this value rather than on IsRecording. It is non-null from
    /// StartRecording until StopRecording.
    /// </summary>
    private long? _sessionId;
    private DateTime _recordStarted;

    /// <summary>
    /// When false, ApplyPending still updates the cards, which the overlay shows. It skips the
    /// sparklines, the chart and the detail lists.
    /// </summary>
    public bool IsMainWindowVisible { get; set; } = true;

    public MetricCardViewModel Cpu { get; }
    public MetricCardViewModel Ram { get; }
    public MetricCardViewModel Gpu { get; }
    public MetricCardViewModel Vram { get; }
    public MetricCardViewModel Disk { get; }
    public MetricCardViewModel Network { get; }
    public MetricCardViewModel Fps { get; }
    public MetricCardViewModel GpuTemp { get; }
    /// <summary>
    /// RefreshOverlayCards looks cards up by Kind in this list, and SetTarget resets each card in
    /// it.
    /// </summary>
    public IReadOnlyList<MetricCardViewModel> Cards { get; }

    [ObservableProperty] private IReadOnlyList<MetricCardViewModel> _overlayCards = Array.Empty<MetricCardViewModel>();

    [ObservableProperty] private string _trayText = "Ralrorex Monitor";

    /// <summary>
    /// Maps each name in Settings.Overlay.Metrics to the card whose Kind has that name. An unknown
    /// name yields null, which OfType removes. The settings order is kept. Example: ["Fps",
    /// "Bogus", "Cpu"] gives [Fps, Cpu].
    /// </summary>
    public void RefreshOverlayCards()
        => OverlayCards = Settings.Overlay.Metrics
            .Select(m => Cards.FirstOrDefault(c => c.Kind.ToString() == m)!)
            .OfType<MetricCardViewModel>().ToList();

    /// <summary>
    /// The order matters: the cards must exist before RefreshOverlayCards and before the state
    /// updates at the end write to them. Backing fields are assigned directly, so the generated
    /// change handlers, which save settings and reconfigure the engine, do not run during
    /// construction.
    /// </summary>
    public MainViewModel(AppSettings settings, MonitorEngine engine, SessionStore store,
                         System.Windows.Threading.Dispatcher dispatcher)
    {
        Settings = settings;
        _engine = engine;
        _store = store;
        _dispatcher = dispatcher;

        // Each card gets a kind, two strings, an accent colour and, for CPU and GPU only, percent
        // formatting.
        Cpu = new MetricCardViewModel(CardKind.Cpu, "CardCpu", "CPU",
            Color.FromRgb(0x38, 0xBD, 0xF8), isPercent: true);
        Ram = new MetricCardViewModel(CardKind.Ram, "CardRam", "RAM",
            Color.FromRgb(0xA7, 0x8B, 0xFA));
        Gpu = new MetricCardViewModel(CardKind.Gpu, "CardGpu", "GPU",
            Color.FromRgb(0x34, 0xD3, 0x99), isPercent: true);
        Vram = new MetricCardViewModel(CardKind.Vram, "CardVram", "VRAM",
            Color.FromRgb(0x2D, 0xD4, 0xBF));
        Disk = new MetricCardViewModel(CardKind.Disk, "CardDisk", "DISK",
            Color.FromRgb(0xFB, 0x92, 0x3C));
        // The Network and FPS cards carry a button that runs the same toggle commands as the main
        // view.
        Network = new MetricCardViewModel(CardKind.Network, "CardNetwork", "NET",
            Color.FromRgb(0xF4, 0x72, 0xB6))
        {
            ActionCommand = ToggleNetworkCommand
        };
        Fps = new MetricCardViewModel(CardKind.Fps, "CardFps", "FPS",
            Color.FromRgb(0xFA, 0xCC, 0x15))
        {
            ActionCommand = ToggleFpsCommand
        };
        GpuTemp = new MetricCardViewModel(CardKind.GpuTemp, "CardGpuTemp", "TEMP",
            Color.FromRgb(0xF8, 0x71, 0x71));
        Cards = new[] { Fps, Cpu, Ram, Gpu, Vram, GpuTemp, Disk, Network };
        RefreshOverlayCards();

        _recentTargets = settings.RecentTargets.ToList();
        // Labels come from Loc under "Metric" plus the kind name. OnLanguageChanged rebuilds this
        // list when the language changes.
        ChartMetrics = MetricKinds.All
            .Select(k => new Option<MetricKind>(k, Loc.T($"Metric{k}")))
            .ToList();
        // Falls back to the first metric if the saved one is not in the list. Writing the field
        // skips OnSelectedChartMetricChanged, so no chart is built yet.
        _selectedChartMetric = ChartMetrics.FirstOrDefault(o => o.Value == settings.ChartMetric) ?? ChartMetrics[0];
        // Option values are seconds. ChartCapacity turns them into sample counts using the poll
        // interval.
        ChartWindows = new[]
        {
            new Option<int>(SparklineSamples, "1m"),
            new Option<int>(300, "5m"),
            new Option<int>(600, "10m")
        };
        // The window always starts at the first entry. Unlike the metric, it is not read from
        // settings.
        _selectedChartWindow = ChartWindows[0];
        _includeChildren = settings.IncludeChildren;
        _autoReattach = settings.AutoReattach;
        Loc.Instance.LanguageChanged += OnLanguageChanged;

        // Engine state events are posted to the dispatcher because the handlers set bound
        // properties and card text.
        _engine.Network.StateChanged += _ => _dispatcher.BeginInvoke(UpdateNetworkState);
        _engine.Fps.StateChanged += _ => _dispatcher.BeginInvoke(UpdateFpsState);
        _engine.SnapshotReady += OnSnapshotReady;

        // Pushes the saved interval and flags to the engine. It then fills the button texts and
        // the no-target titles before any snapshot arrives.
        ApplyEngineOptions();
        UpdateNetworkState();
        UpdateFpsState();
        UpdateTargetText(null);
    }

    // --- Target ---

    public AppSettings Settings { get; }

    [ObservableProperty]
    private IReadOnlyList<string> _recentTargets;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTarget))]
    private TargetSpec? _target;

    public bool HasTarget => Target is not null;

    [ObservableProperty]
    private string _targetTitle = string.Empty;

    [ObservableProperty]
    private string _targetSubtitle = string.Empty;

    [ObservableProperty]
    private TargetState _targetState;

    [ObservableProperty]
    private string _stateText = string.Empty;

    /// <summary>
    /// A recent entry stores only a name, so the spec is rebuilt from that name with the other
    /// options unset.
    /// </summary>
    [RelayCommand]
    private void MonitorRecent(string name)
        => SetTarget(new TargetSpec(name, null, false, false));

    /// <summary>Asks the user to pick a process; supplied by the window.</summary>
    public Func<TargetSpec?>? PickProcess { get; set; }

    /// <summary>Raised for in-app alert notifications.</summary>
    public event Action<string>? AlertRaised;

    /// <summary>Raised when a recording is stored so the sessions view can refresh.</summary>
    public event Action? SessionsChanged;

    [RelayCommand]
    private void ChooseProcess()
    {
        // If no picker is set, or the user cancels and null comes back, the current target stays.
        var picked = PickProcess?.Invoke();
        if (picked is not null) SetTarget(picked);
    }

    [RelayCommand]
    private void ClearTarget() => SetTarget(null);

    /// <summary>
    /// The order matters. Recording stops first, so the open session ends with the old target's
    /// samples. History, alerts and _last are cleared next. Any snapshot still queued for the old
    /// target is then dropped by the reference check in ApplyPending.
    /// </summary>
    public void SetTarget(TargetSpec? target)
    {
        if (IsRecording) StopRecording();

        Target = target;
        _history.Clear();
        _alerts.Reset();
        _last = null;
        foreach (var card in Cards)
        {
            // The dash and a NaN fraction mark a card as having no value until the first running
            // sample.
            card.Value = "—";
            card.Detail = string.Empty;
            card.History = null;
            card.IsAlert = false;
            card.Fraction = double.NaN;
        }
        ChartValues = null;
        ChartSummary = string.Empty;
        Processes = Array.Empty<ProcessRow>();
        GpuEngines = Array.Empty<BarRow>();
        Adapters = Array.Empty<BarRow>();
        Details = Array.Empty<InfoRow>();
        Telemetry = Array.Empty<InfoRow>();

        // Only a fixed target is added to the recent list and saved as the last target. A
        // follow-foreground target or null clears LastTargetName.
        if (target is { FollowForeground: false })
        {
            Settings.RememberTarget(target.Name);
            RecentTargets = Settings.RecentTargets.ToList();
        }
        Settings.LastTargetName = target is { FollowForeground: false } ? target.Name : null;
        Settings.LastTargetAllInstances = target?.AllInstances == true;
        // Settings are saved before the engine is retargeted, so the choice is kept even if
        // snapshots never come.
        SaveSettings();
        UpdateTargetText(null);
        _engine.SetTarget(target);
    }

    /// <summary>
    /// Converts the sustain time to a sample count, rounded up. Example: 5 s at 1000 ms gives 5
    /// samples, and 3 s at 2000 ms gives ceil(1.5) = 2. Because the interval feeds ChartCapacity,
    /// that property is re-announced as well.
    /// </summary>
    public void ApplyEngineOptions()
    {
        _engine.Configure(TimeSpan.FromMilliseconds(Settings.IntervalMs),
            Settings.IncludeChildren, Settings.AutoReattach);
        _alerts.SustainSamples = (int)Math.Ceiling(Settings.AlertSustainSeconds * 1000.0 / Settings.IntervalMs);
        OnPropertyChanged(nameof(ChartCapacity));   // window length depends on interval
    }

    // --- Detail chart ---

    public IReadOnlyList<Option<MetricKind>> ChartMetrics { get; private set; }

    public IReadOnlyList<Option<int>> ChartWindows { get; }

    [ObservableProperty] private Option<MetricKind> _selectedChartMetric;

    /// <summary>
    /// The choice is stored in Settings and written on the next SaveSettings. The range, formatter
    /// and brush all depend on the metric, so they are re-announced before the chart is rebuilt.
    /// </summary>
    partial void OnSelectedChartMetricChanged(Option<MetricKind> value)
    {
        if (value is null) return;
        Settings.ChartMetric = value.Value;
        OnPropertyChanged(nameof(ChartMaximum));
        OnPropertyChanged(nameof(ChartFormatter));
        OnPropertyChanged(nameof(ChartBrush));
        UpdateChart();
    }

    [ObservableProperty] private Option<int> _selectedChartWindow;

    partial void OnSelectedChartWindowChanged(Option<int> value)
    {
        // Example: the 5m window at 500 ms is 300 * 1000 / 500 = 600 samples, and at 750 ms the
        // integer result is 400. The count never goes below 2.
        OnPropertyChanged(nameof(ChartCapacity));
        UpdateChart();
    }

    /// <summary>Samples in the selected window at the current poll interval.</summary>
    public int ChartCapacity => Math.Max(2, SelectedChartWindow.Value * 1000 / Settings.IntervalMs);

    /// <summary>Rates scale against the loudest sample in the window; percentages are fixed at 100.</summary>
    public double ChartMaximum => MetricKinds.UnitOf(SelectedChartMetric.Value) == MetricUnit.Percent
        ? 100.0
        : double.NaN;

    /// <summary>
    /// The lambda reads SelectedChartMetric each time it is called, so a formatter fetched earlier
    /// follows later selections.
    /// </summary>
    public Func<double, string> ChartFormatter => value => MetricKinds.Format(SelectedChartMetric.Value, value);

    /// <summary>
    /// Any kind not listed, the network rates among them, uses the Network card's accent.
    /// </summary>
    public System.Windows.Media.SolidColorBrush ChartBrush => SelectedChartMetric.Value switch
    {
        MetricKind.Cpu => Cpu.Accent,
        MetricKind.Ram => Ram.Accent,
        MetricKind.Gpu => Gpu.Accent,
        MetricKind.Vram => Vram.Accent,
        MetricKind.DiskRead or MetricKind.DiskWrite => Disk.Accent,
        MetricKind.Fps => Fps.Accent,
        _ => Network.Accent
    };

    /// <summary>
    /// Null tells the view there is nothing to draw, for example right after SetTarget.
    /// </summary>
    [ObservableProperty] private double[]? _chartValues;

    [ObservableProperty] private string _chartSummary = string.Empty;

    // --- Detail list + bars ---

    [ObservableProperty] private IReadOnlyList<ProcessRow> _processes = Array.Empty<ProcessRow>();
    [ObservableProperty] private IReadOnlyList<BarRow> _gpuEngines = Array.Empty<BarRow>();
    [ObservableProperty] private IReadOnlyList<BarRow> _adapters = Array.Empty<BarRow>();
    [ObservableProperty] private IReadOnlyList<InfoRow> _details = Array.Empty<InfoRow>();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasTelemetry))]
    private IReadOnlyList<InfoRow> _telemetry = Array.Empty<InfoRow>();
    [ObservableProperty] private string _selfUsage = string.Empty;
    [ObservableProperty] private string _accessNote = string.Empty;
    [ObservableProperty] private NetworkState _networkState;
    [ObservableProperty] private string _networkButtonText = string.Empty;
    /// <summary>
    /// FPS capture reports its state with the same NetworkState values as the network collector.
    /// </summary>
    [ObservableProperty] private NetworkState _fpsState;
    [ObservableProperty] private string _fpsButtonText = string.Empty;

    [RelayCommand]
    private void ToggleNetwork()
    {
        // Starting counts as on, so a click while the collector is starting stops it. Unlike FPS,
        // this choice is not saved to settings.
        switch (_engine.Network.State)
        {
            case NetworkState.Starting:
            case NetworkState.Running:
                _engine.Network.Stop();
                break;
            default:
                _engine.Network.Start();
                break;
        }
    }

    [RelayCommand]
    private void ToggleFps()
    {
        // Same toggle as the network one, but the outcome is saved in FpsEnabled and written at
        // once.
        switch (_engine.Fps.State)
        {
            case NetworkState.Starting:
            case NetworkState.Running:
                _engine.Fps.Stop();
                Settings.FpsEnabled = false;
                break;
            default:
                _engine.Fps.Start();
                Settings.FpsEnabled = true;
                break;
        }

        SaveSettings();
    }

    /// <summary>
    /// While FPS capture is not running, this method owns the card's text. It shows the button text
    /// and resets the value, so no stale frame rate stays on screen. UpdateCards writes the card
    /// only while capture runs.
    /// </summary>
    private void UpdateFpsState()
    {
        FpsState = _engine.Fps.State;
        FpsButtonText = FpsState switch
        {
            NetworkState.Running => "Stop counting FPS",
            NetworkState.Starting => "Starting… (confirm the Windows prompt)",
            NetworkState.Denied => "Count FPS (administrator prompt was declined)",
            NetworkState.Failed => "Count FPS (it stopped — start again)",
            _ => "Count FPS"
        };
        // A null ActionText while running hides the card's button.
        Fps.ActionText = FpsState == NetworkState.Running ? null : FpsButtonText;
        if (FpsState != NetworkState.Running)
        {
            Fps.Value = "—";
            Fps.Detail = "Frames per second of games and 3D programs. Needs one administrator prompt (Windows only gives these events to administrators).";
        }
    }

    /// <summary>
    /// The button text is looked up per state, e.g. "Network" plus Running. While the collector is
    /// stopped, the card shows a hint instead of an old rate.
    /// </summary>
    private void UpdateNetworkState()
    {
        NetworkState = _engine.Network.State;
        NetworkButtonText = Loc.T($"Network{NetworkState}");
        Network.ActionText = NetworkState == NetworkState.Running ? null : NetworkButtonText;
        if (NetworkState != NetworkState.Running)
        {
            Network.Value = "—";
            Network.Detail = Loc.T("NetworkHint");
        }
    }

    /// <summary>
    /// Re-announced whenever Telemetry changes, through NotifyPropertyChangedFor.
    /// </summary>
    public bool HasTelemetry => Telemetry.Count > 0;

    [ObservableProperty] private bool _includeChildren;
    /// <summary>
    /// Takes effect on the engine at once and is saved right away, unlike the chart metric.
    /// </summary>
    partial void OnIncludeChildrenChanged(bool value)
    {
        Settings.IncludeChildren = value;
        ApplyEngineOptions();
        SaveSettings();
    }

    [ObservableProperty] private bool _autoReattach;
    partial void OnAutoReattachChanged(bool value)
    {
        Settings.AutoReattach = value;
        ApplyEngineOptions();
        SaveSettings();
    }

    [RelayCommand]
    private void ToggleRecording()
    {
        if (IsRecording) StopRecording();
        else StartRecording();
    }

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private string _recordingText = string.Empty;

    /// <summary>
    /// Does nothing without a target. The store opens a session stamped in UTC, and Record moves
    /// the elapsed-time text on from 00:00:00 with each running sample.
    /// </summary>
    private void StartRecording()
    {
        if (Target is null) return;
        _recordStarted = DateTime.UtcNow;
        _sessionId = _store.StartSession(Target.Name, _recordStarted);
        _pendingRecord.Clear();
        IsRecording = true;
        RecordingText = "00:00:00";
    }

    /// <summary>
    /// Returns at once when no session is open. SetTarget and Dispose rely on this. The buffer is
    /// flushed before EndSession, so the last partial batch is inside the session when it closes.
    /// </summary>
    public void StopRecording()
    {
        if (_sessionId is not long id) return;
        FlushRecording();
        _store.EndSession(id, DateTime.UtcNow);
        _sessionId = null;
        IsRecording = false;
        RecordingText = string.Empty;
        SessionsChanged?.Invoke();
    }

    /// <summary>
    /// Writes the buffered samples under the open session and empties the buffer. With nothing
    /// buffered it makes no store call.
    /// </summary>
    private void FlushRecording()
    {
        if (_sessionId is not long id || _pendingRecord.Count == 0) return;
        _store.AddSamples(id, _pendingRecord);
        _pendingRecord.Clear();
    }

    // --- Snapshots ---

    private void OnSnapshotReady(MonitorSnapshot snapshot)
    {
        // Coalesce: if the UI is still busy with the previous one, just replace it.
        if (Interlocked.Exchange(ref _pending, snapshot) == null)
            _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, ApplyPending);
    }

    /// <summary>
    /// Taking _pending and setting it to null at once lets the next engine snapshot see null and
    /// queue a fresh call. Several snapshots that arrive before this runs are applied once, as the
    /// newest. The call is queued at Background priority.
    /// </summary>
    private void ApplyPending()
    {
        var snapshot = Interlocked.Exchange(ref _pending, null);
        // ReferenceEquals ignores any Equals override, so a snapshot made for a replaced
        // TargetSpec is dropped even if the new spec has the same values.
        if (snapshot is null || !ReferenceEquals(snapshot.Target, Target)) return; // stale or cleared

        // Stored before the state check, so a waiting or stopped snapshot can also be redrawn on a
        // language change.
        _last = snapshot;
        SelfUsage = Loc.F("SelfUsage", Units.FormatPercent(snapshot.Self.CpuPercent),
            Units.FormatBytes(snapshot.Self.PrivateWorkingSet));
        UpdateTargetText(snapshot);
        UpdateTrayText(snapshot);

        if (snapshot.State != TargetState.Running) return; // nothing fresh to chart or record

        var sample = snapshot.Sample;
        // History is updated before the sparklines and chart read it further down. Alerts run
        // before the cards are updated so the card flags match this sample.
        _history.Add(sample);
        Record(sample);
        CheckAlerts(sample);
        UpdateCards(snapshot);

        if (!IsMainWindowVisible) return; // overlay refreshed; this window isn't on screen
        UpdateSparklines();
        UpdateChart();
        UpdateDetails(snapshot);
    }

    /// <summary>
    /// Example: the tenth buffered sample triggers a write of all ten. The elapsed time is measured
    /// from _recordStarted against the wall clock, not counted from samples.
    /// </summary>
    private void Record(MetricSample sample)
    {
        if (_sessionId is null) return;
        _pendingRecord.Add(sample);
        if (_pendingRecord.Count >= RecordFlushEvery) FlushRecording();
        RecordingText = (DateTime.UtcNow - _recordStarted).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each rule that Evaluate returns for this sample produces one message, naming the metric, its
    /// formatted value and the target, plus an optional sound. The card flags then mirror the
    /// evaluator. Disk and Network are lit by either of their two kinds, and GpuTemp keeps the
    /// false that SetTarget gave it.
    /// </summary>
    private void CheckAlerts(MetricSample sample)
    {
        foreach (var rule in _alerts.Evaluate(sample, Settings.Alerts))
        {
            var value = MetricKinds.Format(rule.Kind, MetricKinds.ValueOf(sample, rule.Kind));
            AlertRaised?.Invoke(Loc.F("AlertMessage", Loc.T($"Metric{rule.Kind}"), value, TargetTitle));
            if (Settings.AlertSound) SystemSounds.Exclamation.Play();
        }

        Cpu.IsAlert = _alerts.IsActive(MetricKind.Cpu);
        Ram.IsAlert = _alerts.IsActive(MetricKind.Ram);
        Gpu.IsAlert = _alerts.IsActive(MetricKind.Gpu);
        Vram.IsAlert = _alerts.IsActive(MetricKind.Vram);
        Disk.IsAlert = _alerts.IsActive(MetricKind.DiskRead) || _alerts.IsActive(MetricKind.DiskWrite);
        Network.IsAlert = _alerts.IsActive(MetricKind.NetDown) || _alerts.IsActive(MetricKind.NetUp);
        Fps.IsAlert = _alerts.IsActive(MetricKind.Fps);
    }

    private void UpdateCards(MonitorSnapshot snapshot)
    {
        var s = snapshot.Sample;
        Cpu.Value = Units.FormatPercent(s.CpuPercent);
        Cpu.Fraction = s.CpuPercent / 100.0;
        // The share is measured against the memory the GC reported at startup. Example: 2 GiB of
        // 16 GiB gives 0.125. With no total, the fraction is NaN.
        Ram.Fraction = TotalPhysicalMemory > 0 ? (double)s.PrivateWorkingSet / TotalPhysicalMemory : double.NaN;
        Cpu.Detail = Loc.F("CpuDetail", s.Threads, s.ProcessCount);
        Ram.Value = Units.FormatBytes(s.PrivateWorkingSet);
        Ram.Detail = Loc.F("RamDetail", Units.FormatBytes(s.PrivateBytes), Units.FormatBytes(s.WorkingSet));

        if (_engine.GpuCountersAvailable)
        {
            Gpu.Value = Units.FormatPercent(s.GpuPercent);
            Gpu.Fraction = s.GpuPercent / 100.0;
            // Engine types with no load (e.g. a second copy/video engine) just add noise.
            Gpu.Detail = string.Join(" · ", snapshot.GpuEngines.Where(e => e.Value >= 0.5)
                .OrderByDescending(e => e.Value).Take(2)
                .Select(e => $"{e.Key} {Units.FormatPercent(e.Value)}"));
            // Only engines at 0.5% or more are kept, the busiest two first, joined with " · ". If
            // every engine is below that, the idle text is shown instead.
            if (Gpu.Detail.Length == 0) Gpu.Detail = Loc.T("GpuIdle");

            Vram.Value = Units.FormatBytes(s.VramDedicated);
            // Dedicated VRAM is compared with the sum of all adapters' totals. When no adapter
            // reports a total, the detail shows only shared memory.
            var totalVram = snapshot.Adapters.Sum(a => a.Total);
            Vram.Fraction = totalVram > 0 ? (double)s.VramDedicated / totalVram : double.NaN;
            Vram.Detail = totalVram > 0
                ? Loc.F("VramDetail", Units.FormatBytes(totalVram), Units.FormatBytes(s.VramShared))
                : Loc.F("VramShared", Units.FormatBytes(s.VramShared));
        }
        else
        {
            Gpu.Value = Vram.Value = "—";
            Gpu.Detail = Vram.Detail = Loc.T("GpuUnavailable");
        }

        // While capture is off, UpdateFpsState owns this card, so it is left alone here.
        if (FpsState == NetworkState.Running)
        {
            Fps.Value = s.HasFps ? Units.FormatFps(s.Fps) : "—";
            // Frame time is 1000 / fps, e.g. 60 fps gives 16.7 ms. The 0.5 floor keeps a near-zero
            // rate from printing a huge value or dividing by zero.
            Fps.Detail = s.HasFps && s.Fps > 0.5
                ? $"{1000 / s.Fps:0.0} ms per frame"
                : "No frames — the program does not draw with DirectX, OpenGL or Vulkan right now.";
        }

        // Only the first telemetry entry feeds this card. Its fraction maps 100 °C to full, e.g.
        // 72 °C gives 0.72, clamped to 0–1.
        var telemetry = snapshot.Telemetry.FirstOrDefault();
        GpuTemp.Value = telemetry?.TemperatureC is { } tempC ? $"{tempC} °C" : "—";
        GpuTemp.Detail = telemetry is null
            ? "NVIDIA graphics cards only"
            : telemetry.Name + (telemetry.PowerWatts is { } watts ? $" · {watts:0} W" : string.Empty)
                             + (telemetry.FanPercent is { } fan ? $" · fan {fan}%" : string.Empty);
        GpuTemp.Fraction = telemetry?.TemperatureC is { } t ? Math.Clamp(t / 100.0, 0.0, 1.0) : double.NaN;

        // The card shows read and write combined, and the detail splits them.
        Disk.Value = Units.FormatRate(s.DiskReadBps + s.DiskWriteBps);
        Disk.Detail = Loc.F("DiskDetail", Units.FormatRate(s.DiskReadBps), Units.FormatRate(s.DiskWriteBps));

        // Without network data the card keeps whatever UpdateNetworkState last wrote.
        if (s.HasNetwork)
        {
            Network.Value = Units.FormatRate(s.NetDownBps + s.NetUpBps);
            Network.Detail = Loc.F("NetDetail", Units.FormatRate(s.NetDownBps),
                Units.FormatRate(s.NetUpBps), Units.FormatRate(s.NetLoopbackBps));
        }
    }

    /// <summary>
    /// FPS and network sparklines are nulled when the newest sample lacks that data, so an old
    /// curve is not left behind.
    /// </summary>
    private void UpdateSparklines()
    {
        Cpu.History = Series(SparklineSamples, s => s.CpuPercent);
        Ram.History = Series(SparklineSamples, s => s.PrivateWorkingSet);
        Gpu.History = Series(SparklineSamples, s => s.GpuPercent);
        Vram.History = Series(SparklineSamples, s => s.VramDedicated);
        Disk.History = Series(SparklineSamples, s => s.DiskReadBps + s.DiskWriteBps);
        Fps.History = _history.Latest?.HasFps == true ? Series(SparklineSamples, s => s.Fps) : null;
        Network.History = _history.Latest?.HasNetwork == true ? Series(SparklineSamples, s => s.NetDownBps + s.NetUpBps) : null;
    }

    /// <summary>
    /// An empty history must return early, because Max and values[^1] throw on an empty array. The
    /// summary treats the last element as the current value and gives the average and maximum over
    /// the window.
    /// </summary>
    private void UpdateChart()
    {
        if (_history.Count == 0)
        {
            ChartValues = null;
            ChartSummary = string.Empty;
            return;
        }

        var kind = SelectedChartMetric.Value;
        var values = Series(ChartCapacity, s => MetricKinds.ValueOf(s, kind));
        ChartValues = values;
        ChartSummary = Loc.F("ChartSummary", MetricKinds.Format(kind, values[^1]),
            MetricKinds.Format(kind, values.Average()), MetricKinds.Format(kind, values.Max()));
    }

    /// <summary>
    /// The length is capped by what the buffer holds. Example: 60 requested with 25 stored gives 25
    /// values.
    /// </summary>
    private double[] Series(int count, Func<MetricSample, double> selector)
    {
        var length = Math.Min(count, _history.Count);
        var result = new double[length];
        _history.CopyTo(result, selector);
        return result;
    }

    private void UpdateDetails(MonitorSnapshot snapshot)
    {
        var s = snapshot.Sample;

        // The final argument is true only for the row whose Pid equals the snapshot's CurrentPid.
        Processes = snapshot.Processes
            .Select(p => new ProcessRow(
                p.Pid,
                p.Name,
                Units.FormatPercent(p.CpuPercent),
                Units.FormatBytes(p.PrivateWorkingSet),
                Units.FormatRate(p.DiskReadBps + p.DiskWriteBps),
                p.Threads,
                p.Handles,
                p.Pid == snapshot.CurrentPid))
            .ToList();

        GpuEngines = snapshot.GpuEngines
            .OrderByDescending(e => e.Value)
            .Select(e => new BarRow(e.Key, e.Value, Units.FormatPercent(e.Value)))
            .ToList();
        // The bar value is dedicated as a percent of total, e.g. 3 GiB of 8 GiB gives 37.5. A zero
        // total gives 0 and shows only the used amount.
        Adapters = snapshot.Adapters
            .Select(a => new BarRow(a.Name,
                a.Total > 0 ? a.Dedicated * 100.0 / a.Total : 0,
                a.Total > 0
                    ? Units.FormatBytes(a.Dedicated) + " / " + Units.FormatBytes(a.Total)
                    : Units.FormatBytes(a.Dedicated)))
            .ToList();

        Details = new[]
        {
            new InfoRow(Loc.T("DetailPrivateWs"), Units.FormatBytes(s.PrivateWorkingSet)),
            new InfoRow(Loc.T("DetailCommit"), Units.FormatBytes(s.PrivateBytes)),
            new InfoRow(Loc.T("DetailWorkingSet"), Units.FormatBytes(s.WorkingSet)),
            new InfoRow(Loc.T("DetailVramShared"), Units.FormatBytes(s.VramShared)),
            new InfoRow(Loc.T("DetailHandles"), s.Handles.ToString(CultureInfo.InvariantCulture)),
            new InfoRow(Loc.T("DetailThreads"), s.Threads.ToString(CultureInfo.InvariantCulture)),
            new InfoRow(Loc.T("DetailProcesses"), s.ProcessCount.ToString(CultureInfo.InvariantCulture)),
            new InfoRow(Loc.T("DetailLoopback"),
                s.HasNetwork ? Units.FormatRate(s.NetLoopbackBps) : "—")
        };

        // Each telemetry entry adds six rows, the first labelled with the adapter's name and
        // showing its utilisation. Any missing reading shows a dash.
        Telemetry = snapshot.Telemetry
            .SelectMany(t => new[]
            {
                new InfoRow(t.Name, t.UtilizationPercent is { } u ? $"{u}%" : "—"),
                new InfoRow(Loc.T("TelemetryTemp"),
                    t.TemperatureC is { } c ? $"{c} °C" : "—"),
                new InfoRow(Loc.T("TelemetryPower"),
                    t.PowerWatts is { } w ? $"{w:0.0} W" : "—"),
                new InfoRow(Loc.T("TelemetryClock"),
                    t.CoreClockMHz is { } core ? $"{core} / {t.MemoryClockMHz} MHz" : "—"),
                new InfoRow(Loc.T("TelemetryFan"),
                    t.FanPercent is { } fan ? $"{fan}%" : "—"),
                new InfoRow(Loc.T("TelemetryMemory"),
                    (t.MemoryUsed, t.MemoryTotal) is ({ } used, { } total)
                        ? Units.FormatBytes(used) + " / " + Units.FormatBytes(total)
                        : "—")
            }).ToList();
    }

    /// <summary>
    /// There are three forms: the plain app name with no target, the target plus its state text
    /// when not running, and live figures otherwise. The state text shown is whatever
    /// UpdateTargetText set last.
    /// </summary>
    private void UpdateTrayText(MonitorSnapshot? snapshot)
    {
        if (Target is null)
        {
            TrayText = "Ralrorex Monitor";
            return;
        }

        if (snapshot is null || snapshot.State != TargetState.Running)
        {
            TrayText = "Ralrorex Monitor — " + Target.Name + "\n" + StateText;
            return;
        }

        // Tray tooltips are capped at 127 characters; keep this to the essentials.
        var s = snapshot.Sample;
        TrayText = $"Ralrorex Monitor — {Target.Name}\n" +
                   $"CPU {Units.FormatPercent(s.CpuPercent)} · RAM {Units.FormatBytes(s.PrivateWorkingSet)}\n" +
                   $"GPU {Units.FormatPercent(s.GpuPercent)} · VRAM {Units.FormatBytes(s.VramDedicated)}";
    }

    /// <summary>
    /// The state comes from the snapshot if there is one. Otherwise it is NotRunning with no target
    /// and Waiting with one. The state text is empty when there is no target.
    /// </summary>
    private void UpdateTargetText(MonitorSnapshot? snapshot)
    {
        TargetState = snapshot?.State ?? (Target is null ? TargetState.NotRunning : TargetState.Waiting);
        StateText = Target is null ? string.Empty : Loc.T($"State{TargetState}");

        AccessNote = snapshot is { AccessDeniedCount: > 0 } s
            ? Loc.F("AccessDeniedNote", s.AccessDeniedCount)
            : string.Empty;

        if (Target is null)
        {
            TargetTitle = Loc.T("NoTarget");
            TargetSubtitle = Loc.T("NoTargetHint");
            return;
        }

        // A follow-foreground target shows the name of the process currently tracked, not the
        // spec's name.
        TargetTitle = Target.FollowForeground
            ? snapshot?.CurrentName ?? "Program in front"
            : Target.Name;

        // Without a snapshot the instance count is 0. A single-instance target with no known pid
        // falls back to the waiting text.
        var instances = snapshot?.Sample.ProcessCount ?? 0;
        TargetSubtitle = Target.AllInstances
            ? Loc.F("SubtitleAllInstances", instances)
            : snapshot?.CurrentPid is { } pid
                ? Loc.F("SubtitlePid", pid, instances)
                : Loc.T("StateWaiting");
    }

    /// <summary>
    /// The options are rebuilt with new labels, and the selection is found again by value because
    /// the old Option objects are gone. Assigning it runs OnSelectedChartMetricChanged, which saves
    /// the metric and redraws the chart. Card and detail text is redrawn only if the last snapshot
    /// was running.
    /// </summary>
    private void OnLanguageChanged()
    {
        var selected = SelectedChartMetric.Value;
        ChartMetrics = MetricKinds.All
            .Select(k => new Option<MetricKind>(k, Loc.T($"Metric{k}")))
            .ToList();
        OnPropertyChanged(nameof(ChartMetrics));
        SelectedChartMetric = ChartMetrics.First(o => o.Value == selected);

        UpdateNetworkState();
        UpdateTargetText(_last);
        if (_last is { State: TargetState.Running } snapshot)
        {
            UpdateCards(snapshot);
            UpdateDetails(snapshot);
        }
        UpdateChart();
    }

    /// <summary>
    /// Only IOException is caught. Any other failure from the store reaches the caller.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            SettingsStore.Save(MonitorModule.SettingsFile, Settings);
        }
        catch (IOException)
        {
            // A busy or read-only disk shouldn't take the app down.
        }
    }

    /// <summary>
    /// Stopping first flushes buffered samples and closes the session before the handlers are
    /// detached.
    /// </summary>
    public void Dispose()
    {
        StopRecording();
        _engine.SnapshotReady -= OnSnapshotReady;
        Loc.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Read once when the type initialises, from the GC's view of available memory. That figure can
    /// be lower than installed RAM when a memory limit applies.
    /// </summary>
    private static readonly long TotalPhysicalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
}
