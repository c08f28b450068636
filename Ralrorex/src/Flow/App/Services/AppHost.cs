/*
 * Builds and owns the application's shared state: it creates the data folders and log, loads
 * settings and the dictionary, opens history, and creates the engines and the dictation engine.
 * Property and collection changes on settings sections, profiles and dictionary entries set a
 * dirty flag and restart one 600 ms dispatcher timer, so a burst of edits ends in a single SaveNow
 * that writes only the flagged parts. Prompt files are watched on disk, marshalled to the
 * dispatcher captured at construction, and debounced by a 500 ms timer before ReloadPrompts swaps
 * in a new library. Construct it on the UI thread, because both timers and the captured dispatcher
 * bind to the creating thread.
 */
using System;
using System.IO;
using System.Windows.Threading;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Dictionary;
using Ralrorex.Flow.Core.History;
using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Engines;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;

namespace Ralrorex.Flow.App.Services;

/// <summary>The composition root: owns settings, the dictionary, history and the engines.</summary>
internal sealed class AppHost : IDisposable
{
    public static AppHost? Current { get; set; }

    public AppPaths Paths { get; }
    public AppSettings Settings { get; }
    public DictionaryData Dictionary { get; }
    public HistoryStore History { get; }
    public EngineManager Engines { get; }
    public DictationEngine Dictation { get; }
    /// <summary>
    /// Starts as the built-in library and is replaced whole on each reload, so code that reads this
    /// property on each use picks up edited prompts.
    /// </summary>
    public PromptLibrary Prompts { get; private set; } = PromptLibrary.BuiltIn;

    /// <summary>Fires on the dispatcher after the prompts folder was reloaded.</summary>
    public event Action? PromptsReloaded;

    public AppHost(AppPaths paths)
    {
        Paths = paths;
        // Folders must exist before logging writes into LogsDir and before any settings,
        // dictionary or history file is read.
        paths.EnsureCreated();
        Log.Initialize(paths.LogsDir);
        Log.Info("Talk Flow starting");

        Settings = AppSettings.Load(paths);
        // Guard against an old config where a speech model ended up in the AI slot (a speech model is
        // never usable for cleanup).
        if (ModelLibrary.IsSpeechModel(Settings.Ai.LocalModelPath))
        {
            Log.Warn("The AI model was a speech recognition model; it is cleared so AI cleanup can use a text model");
            Settings.Ai.LocalModelPath = string.Empty;
        }
        Dictionary = DictionaryData.Load(paths);
        History = new HistoryStore(paths);
        Engines = new EngineManager(Settings, WindowsIntegration.Unprotect)
        {
            OnlineModels = Shell.Online.OnlineAi.Client
        };
        // Depends on Engines.Transcriber, so it has to follow the engine manager.
        Dictation = new DictationEngine(Engines.Transcriber, Settings.Speech, paths);
        // UseGpu is read only here, so this class does not apply a later change of the setting.
        WhisperTranscriber.ConfigureRuntime(Settings.Speech.UseGpu);

        // Prompt files in the Prompts folder: loaded on boot and whenever edited on disk.
        ReloadPrompts();
        _promptsReloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _promptsReloadTimer.Tick += delegate
        {
            // The timer repeats until stopped, so stopping it first gives one reload per debounced
            // burst.
            _promptsReloadTimer.Stop();
            ReloadPrompts();
        };
        try
        {
            // If creating the watcher throws, the prompts loaded above stay in use but edits on
            // disk are not picked up.
            _promptsWatcher = new FileSystemWatcher(paths.PromptsDir, "*.json") { EnableRaisingEvents = true };
            FileSystemEventHandler changed = delegate
            {
                // The watchers fire on the System.IO threadpool; marshal, then let the write settle.
                _saveTimerDispatcher.BeginInvoke(() => { _promptsReloadTimer.Stop(); _promptsReloadTimer.Start(); });
            };
            _promptsWatcher.Changed += changed;
            _promptsWatcher.Created += changed;
            _promptsWatcher.Deleted += changed;
            // Renamed uses a different handler type, so this lambda adapts it to the shared
            // handler.
            _promptsWatcher.Renamed += (s, e) => changed(s, e);
        }
        catch (Exception ex)
        {
            Log.Warn("Prompts folder watcher unavailable", ex);
        }

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += delegate { SaveNow(); };

        WatchSettings();
        WatchDictionary();
    }

    /// <summary>(Re)loads every .json in the Prompts folder. Call on demand; also wired to the watcher.</summary>
    public void ReloadPrompts()
    {
        // The library is built completely before it is assigned, so readers see either the old set
        // or the new one, never a half-loaded one.
        var library = PromptLibrary.Create(Paths.PromptsDir);
        Prompts = library;
        foreach (var error in library.Errors)
            Log.Warn($"Prompts file skipped: {error}");
        // Each source is logged as file and version; Trim drops the trailing space when the
        // version is empty.
        Log.Info("Prompts loaded: " + string.Join(", ", System.Linq.Enumerable.Select(library.Sources, s => $"{s.File} {s.Version}".Trim())));
        PromptsReloaded?.Invoke();
    }

    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _promptsReloadTimer;
    private readonly FileSystemWatcher? _promptsWatcher;
    private bool _settingsDirty;
    private bool _dictionaryDirty;
    /// <summary>
    /// Field initializers run before the constructor body, so this dispatcher is set before the
    /// watcher handler can use it.
    /// </summary>
    private readonly Dispatcher _saveTimerDispatcher = Dispatcher.CurrentDispatcher;

    public event Action? SettingsChanged;

    /// <summary>Called when something is changed in the UI (and after manual dictations).</summary>
    public void MarkSettingsDirty()
    {
        // Three edits 200 ms apart give one write about 600 ms after the third; SettingsChanged
        // itself is not debounced and fires on every call.
        _settingsDirty = true;
        _saveTimer.Stop();
        _saveTimer.Start();          // debounce bursts of changes into one disk write
        SettingsChanged?.Invoke();
    }

    public void SaveNow()
    {
        // Stopping here keeps a pending tick from running a second save after a manual call.
        _saveTimer.Stop();
        try
        {
            if (_settingsDirty)
            {
                // Each flag is cleared only after its save returns, so a failed write stays
                // flagged and is retried on the next save; if settings fail, the dictionary is not
                // written in that round.
                Settings.Save(Paths);
                _settingsDirty = false;
            }

            if (_dictionaryDirty)
            {
                Dictionary.Save(Paths);
                _dictionaryDirty = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Saving settings failed", ex);
        }
    }

    private void WatchSettings()
    {
        Settings.Speech.PropertyChanged += delegate { MarkSettingsDirty(); };
        Settings.Ai.PropertyChanged += delegate { MarkSettingsDirty(); };
        Settings.Cleanup.PropertyChanged += delegate { MarkSettingsDirty(); };
        Settings.General.PropertyChanged += delegate { MarkSettingsDirty(); };

        // Profiles present at load are hooked here; later additions are hooked in the
        // CollectionChanged handler below.
        foreach (var profile in Settings.Profiles)
            profile.PropertyChanged += delegate { MarkSettingsDirty(); };

        Settings.Profiles.CollectionChanged += delegate(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (DictationProfile profile in e.NewItems ?? Array.Empty<DictationProfile>())
                profile.PropertyChanged += delegate { MarkSettingsDirty(); };
            MarkSettingsDirty();
        };
    }

    private void WatchDictionary()
    {
        foreach (var entry in Dictionary.Entries)
            entry.PropertyChanged += delegate { DictionaryChanged(); };

        Dictionary.Entries.CollectionChanged += delegate(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A removal subscribes nothing but still marks the dictionary dirty; adds and replaces
            // hook every new entry so later edits to it are saved.
            if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (DictionaryEntry entry in e.NewItems ?? Array.Empty<DictionaryEntry>())
                    entry.PropertyChanged += delegate { DictionaryChanged(); };
            }
            DictionaryChanged();
        };
    }

    /// <summary>
    /// Uses the same timer as settings, so one tick saves whichever of the two is dirty.
    /// </summary>
    private void DictionaryChanged()
    {
        _dictionaryDirty = true;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void Dispose()
    {
        // The watcher is disposed first so no reload is queued during shutdown, and pending
        // changes are flushed before the engines go away.
        _promptsWatcher?.Dispose();
        SaveNow();
        Dictation.Dispose();
        Engines.Dispose();
    }
}
