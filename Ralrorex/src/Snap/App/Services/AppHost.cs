using System.IO;
using System.Windows;
using System.Windows.Threading;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.History;
using Ralrorex.Snap.Core.Infrastructure;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Engines;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// Everything the app shares: settings, prompts, history, loaded engines and
/// the capture queue. One per process.
/// </summary>
internal sealed class AppHost : IAsyncDisposable
{
    /// <summary>The process-wide instance.</summary>
    public static AppHost? Current { get; set; }

    public AppPaths Paths { get; }
    public AppSettings Settings { get; }
    public HistoryStore History { get; }
    public VisionEngine Vision { get; }

    public SpeechService Speech { get; }

    public SnapProcessor Processor { get; }
    public JobQueue Queue { get; }
    public PromptLibrary Prompts { get; private set; } = PromptLibrary.BuiltIn;

    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _idleTimer;
    private readonly DispatcherTimer _promptsTimer;
    private readonly FileSystemWatcher _promptsWatcher;
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    public AppHost(AppPaths paths)
    {
        Paths = paths;
        paths.EnsureCreated();
        Log.Initialize(paths.LogsDir);
        Log.Info("Snap starting");

        // Missing or unreadable settings are handled inside Load; everything built below reads
        // from this instance, so it must come first.
        Settings = AppSettings.Load(paths);
        History = new HistoryStore(paths);
        Vision = new VisionEngine(Settings.Vision)
        {
            OnlineModels = Shell.Online.OnlineAi.Vision,
        };

        Speech = new SpeechService(Settings.Speech);
        SpeechService.Unprotect = Flow.App.Services.WindowsIntegration.Unprotect;
        Processor = new SnapProcessor(this, _ui);
        // The queue runs every job through the processor, which needs this host and the UI
        // dispatcher, so the processor is built first.
        Queue = new JobQueue(Processor.HandleAsync);

        // Debounce: each settings edit restarts this timer, so a burst of changes is written once,
        // 600 ms after the last one.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();

        void Dirty(object? _, System.ComponentModel.PropertyChangedEventArgs __) => MarkDirty();
        Settings.General.PropertyChanged += Dirty;
        Settings.Vision.PropertyChanged += Dirty;
        Settings.Speech.PropertyChanged += Dirty;

        // Nothing runs between jobs, so after a few idle minutes give the
        // memory back.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _idleTimer.Tick += (_, _) => Vision.UnloadIfIdle();
        _idleTimer.Start();

        ReloadPrompts();

        // Coalesce watcher events - editors often write several per save.
        _promptsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // One-shot: stopping first means a single reload per burst of file events.
        _promptsTimer.Tick += (_, _) => { _promptsTimer.Stop(); ReloadPrompts(); };

        try
        {
            _promptsWatcher = new FileSystemWatcher(paths.PromptsDir, "*.json")
            {
                EnableRaisingEvents = true,
            };
            // Watcher events arrive on a thread-pool thread; the timer belongs to the UI
            // dispatcher, so restarting it is marshalled there.
            FileSystemEventHandler changed = (_, _) => _ui.BeginInvoke(() =>
            {
                _promptsTimer.Stop();
                _promptsTimer.Start();
            });
            _promptsWatcher.Changed += changed;
            _promptsWatcher.Created += changed;
            _promptsWatcher.Deleted += changed;
            // Renamed has its own delegate type, so it is wrapped rather than subscribed directly.
            _promptsWatcher.Renamed += (s, e) => changed(s, e);
        }
        catch (Exception ex)
        {
            // The Prompts menu still works without it; only live reload is lost.
            Log.Warn("Prompts folder watcher unavailable", ex);
        }
    }

    /// <summary>
    /// Reruns the prompt folder scan and logs every file that was skipped.
    /// </summary>
    public void ReloadPrompts()
    {
        // The list is replaced as a whole, so readers holding the old one never see a half-built
        // list.
        Prompts = PromptLibrary.Create(Paths.PromptsDir);
        foreach (var problem in Prompts.Errors)
            Log.Warn("Prompts file skipped: " + problem);
        PromptsReloaded?.Invoke();
    }

    /// <summary>The prompt list changed. Raised after the new list is in place.</summary>
    public event Action? PromptsReloaded;

    public void MarkDirty()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        _saveTimer.Stop();
        // A failed save is only logged; the dirty state is not kept, so the next edit triggers the
        // next attempt.
        try { Settings.Save(Paths); } catch (Exception ex) { Log.Error("Saving settings failed", ex); }
    }

    public async ValueTask DisposeAsync()
    {
        _idleTimer.Stop();
        // The watcher stops before the final save so no reload is scheduled during shutdown.
        _promptsWatcher?.Dispose();
        SaveNow();
        Speech.Dispose();
        // The queue is drained before the engine is disposed, so a running job never uses a freed
        // model. Stop blocks the UI thread on this, so the rest must not wait for that thread.
        await Queue.DisposeAsync().ConfigureAwait(false);
        Vision.Dispose();
    }
}
