using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Theme;

namespace Ralrorex.Shell;

/// <summary>The Ralrorex shell: one process with the modules loaded in it, and
/// the tray icon.</summary>
public partial class RalrorexApp : Application
{
    RalrorexPaths _paths = RalrorexPaths.Default;
    /// <summary>
    /// StartModules sets GpuWanted, and it is true only when a started module has its GPU option
    /// on.
    /// </summary>
    internal static bool GpuWanted { get; private set;} internal static Ralrorex.Shared.LegacyImport.Result? Imported { get; private set;}
    internal static RalrorexSettings Settings { get; private set; } = new();
    internal static RalrorexPaths Paths { get; private set; } = RalrorexPaths.Default;
    /// <summary>
    /// Filled during startup. Any entry opens the main window instead of the ready balloon.
    /// </summary>
    internal static List<string> StartupProblems { get; } = new();

    System.Threading.Mutex? _singleInstance;
    ShellTray? _tray;
    MainWindow? _main;
    System.Windows.Threading.DispatcherTimer? _saveTimer;
    bool _errorDialogOpen;
    string? _lastError;
    DateTime _lastErrorShown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex is initially owned, so the first instance holds it until it exits. The Local\
        // prefix makes it one per Windows session.
        _singleInstance = new System.Threading.Mutex(true, "Local\\Ralrorex.SingleInstance", out bool first);
        if (!first && e.Args.Contains("--restart"))
        {
            // A --restart instance waits up to 15 seconds for the old one to quit. The old one
            // disposes the mutex without releasing it, so it can arrive here abandoned, which
            // still means this instance now owns it.
            try { first = _singleInstance.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (System.Threading.AbandonedMutexException) { first = true; }
        }
        if (!first)
        {
            // The running instance raises its window, or holds the requested
            // arguments when it is still starting.
            if (!InstanceChannel.TrySend(e.Args))
                RalrorexDialog.Show("Ralrorex is already running. Look for the star icon in the notification area.", "Ralrorex");
            // Shutdown only queues the exit, so OnStartup must return here.
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unhandled exception", args.ExceptionObject as Exception);

        // The folders are created first because the log lives in them.
        _paths.EnsureCreated();
        Paths = _paths;
        Log.Initialize(_paths.LogsDir);
        Log.Info($"Ralrorex {AppInfo.Version} starting ({Environment.OSVersion}, {Environment.ProcessorCount} CPUs)"
            + (e.Args.Length > 0 ? " args: " + string.Join(" ", e.Args) : ""));

        // Adopt the old standalone apps' shortcuts and settings once, before
        // anything sets theirs in place.
        Imported = LegacyImport.Run(_paths);
        Settings = RalrorexSettings.Load(_paths);
        WindowFrame.Register();
        ThemeManager.Apply(Settings.Theme);
        UiText.Use(Settings.Language);
        Localizer.Register(this);
        Ralrorex.Monitor.App.Localization.Loc.Instance.SetLanguage(UiText.Code);

        // This is a debounced save: each change restarts the 600 ms timer. Ten changes in quick
        // succession cause one save, 600 ms after the last.
        _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveSettings();
        Settings.PropertyChanged += (_, args) =>
        {
            // The theme is applied at once; only the save waits.
            if (args.PropertyName == nameof(RalrorexSettings.Theme)) ThemeManager.Apply(Settings.Theme);
            _saveTimer.Stop();
            _saveTimer.Start();
        };
        Ralrorex.Shell.Online.OnlineAi.Start(_paths);

        // Update downloads that were staged but could not be applied last time.
        ModuleDownloads.RunPending(Settings, _paths);
        StartModules();
        IdleUnloader.Start();
        // Startup loads every module that is switched on: hand part of the
        // working set back a minute in.
        MemoryTrim.Soon(TimeSpan.FromSeconds(60));
        ActivityFeed.Attach();

        // Windows routes a key to one process. Two modules registering the same
        // combination means the later one silently does nothing — say so.
        foreach (var (shortcut, other) in ShortcutConflicts.Find(Pages.ShortcutsOverviewPage.Collect()))
            StartupProblems.Add($"{shortcut.Display} is used by {shortcut.Module} ({shortcut.Action}) "
                + $"and by {other.Module} ({other.Action}). Change one of them under Ralrorex → All shortcuts.");

        _tray = new ShellTray(OpenMainWindow, Quit);
        Navigation.OpenRequested += page => OpenMainWindow(page);
        InstanceChannel.Listen(Dispatcher, OnArguments);
        Ralrorex.Snap.App.SnapModule.BusyChanged += pending => _tray.SetBusy(pending);
        Ralrorex.Snap.App.SnapModule.OpenRequested += page => OpenMainWindow(page);
        Ralrorex.Letters.App.LettersModule.Reminder += (title, text) => _tray.ShowBalloon(title, text);
        Ralrorex.Media.App.MediaModule.Notice += (title, text, _) => _tray.ShowBalloon(title, text);
        Ralrorex.Monitor.App.MonitorModule.Notice += (title, text) => _tray.ShowBalloon(title, text);
        // Unlike the handlers above, this one goes through the dispatcher before touching the
        // tray.
        Ralrorex.X.App.XModule.Notice += (title, text) =>
            Dispatcher.BeginInvoke(() => _tray?.ShowBalloon(title, text));
        // While an administrator's window is in front, Windows hides the
        // keyboard from this process — the commonest way a shortcut just
        // stops working. Say so once, the first time that happens.
        Native.KeyboardHookHost.ElevatedForeground += name =>
            Dispatcher.BeginInvoke(() => OnElevatedForeground(name));

        // Read now, because the flag is set only at the very end of startup.
        bool firstRun = !Settings.FirstRunCompleted;
        if (firstRun)
            StartupEntries.SetStartWithWindows(Settings.StartWithWindows);
        else
            StartupEntries.Sync(Settings.StartWithWindows);
        // The setting says starting is on, but Task Manager's Startup apps
        // lists Ralrorex as Disabled — and that is what Windows decides
        // by, so nothing happens at logon. Say so, because it is not obvious
        // and is the usual reason "start with Windows" appears broken.
        if (Settings.StartWithWindows && StartupEntries.IsDisabledInTaskManager())
            Log.Warn("Start with Windows is on in Ralrorex, but Ralrorex is disabled under "
                + "Task Manager → Startup apps");

        var fileArgs = FilesIn(e.Args);
        // Starting with --tray, or with files that Note is running to open, is a quiet start that
        // shows only a balloon. The first
        // run or any startup problem opens the main window anyway.
        bool fromIcon = e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase) || (fileArgs.Count > 0 && Ralrorex.Note.App.NoteModule.IsRunning);
        if (fileArgs.Count > 0) Ralrorex.Note.App.NoteModule.Open(fileArgs);
        if (!fromIcon || firstRun || StartupProblems.Count > 0)
            OpenMainWindow(Ralrorex.Flow.App.FlowModule.NeedsSetup ? "flow.home" : null);
        else
            _tray.ShowBalloon("Ralrorex is ready", ReadyText());

        // The old standalone apps hold the shortcuts Ralrorex now owns. Ask once,
        // only when one is actually there.
        OfferToRetireStandaloneApps();

        // Set last, so all of startup still sees the first run. The change also triggers the
        // debounced save.
        if (firstRun) Settings.FirstRunCompleted = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Settings are written before any module stops.
        SaveSettings();
        Ralrorex.Shell.Online.OnlineAi.SaveNow();
        Ralrorex.Music.App.MusicModule.Stop();
        Ralrorex.Notebook.App.NotebookModule.Stop();
        Ralrorex.Shots.App.ShotsModule.Stop();
        Ralrorex.Calls.App.CallsModule.Stop();
        Ralrorex.Media.App.MediaModule.Stop();
        Ralrorex.Image.App.ImageModule.Stop();
        Ralrorex.X.App.XModule.Stop();
        Ralrorex.Chat.App.ChatModule.Stop();
        Ralrorex.Monitor.App.MonitorModule.Stop();
        Ralrorex.Pdf.App.PdfModule.Stop();
        Ralrorex.Letters.App.LettersModule.Stop();
        Ralrorex.Write.App.WriteModule.Stop();
        Ralrorex.Flow.App.FlowModule.Stop();
        Ralrorex.Snap.App.SnapModule.Stop();
        _tray?.Dispose();
        Log.Info("Ralrorex exited");
        // The mutex is disposed without being released. The restart path in OnStartup accepts it
        // as abandoned.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    void OnElevatedForeground(string name)
    {
        // Only tell the person about shortcuts they would notice missing —
        // ones Ralrorex actually uses and that are armed at this moment.
        var affected = new List<string>();
        if (Ralrorex.Snap.App.SnapModule.IsRunning && Ralrorex.Snap.App.SnapModule.Hotkey.UsingHook)
            affected.Add("Print Screen (Snap)");
        if (Ralrorex.Flow.App.FlowModule.IsRunning)
            affected.Add("push-to-talk (Talk Flow)");
        if (affected.Count == 0) return;
        _tray?.ShowBalloon($"{name} runs as administrator",
            "While it is in front, Windows hides the keyboard from Ralrorex: "
            + string.Join(" and ", affected)
            + " will not react. Shortcuts with Ctrl/Alt still work — see Snap → Settings.");
    }

    /// <summary>The updater's restart hook: quit the way the tray icon does, so
    /// the modules let go of what they hold before the new build starts.</summary>
    internal static void QuitForUpdate() => ((RalrorexApp)Current).Quit();

    internal static void Restart()
    {
        string? path = Environment.ProcessPath;
        // Without a known executable path there is nothing to restart, and Ralrorex keeps running.
        if (path is null) return;
        // The new process starts first and waits for this one to let go of the single-instance
        // mutex.
        Process.Start(path, "--restart");
        ((RalrorexApp)Current).Quit();
    }

    void StartModules()
    {
        bool gpuModuleRunning = false;
        if (Settings.FlowEnabled)
        {
            StartModule("Talk Flow",
                () => Ralrorex.Flow.App.FlowModule.Start(_paths));
            // A module counts only when it actually started and has its GPU option on.
            gpuModuleRunning |= Ralrorex.Flow.App.FlowModule.IsRunning
                && Ralrorex.Flow.App.FlowModule.Host.Settings.Ai.UseGpu;
        }
        if (Settings.SnapEnabled)
        {
            StartModule("Snap",
                () => Ralrorex.Snap.App.SnapModule.Start(_paths));
            gpuModuleRunning |= Ralrorex.Snap.App.SnapModule.IsRunning
                && Ralrorex.Snap.App.SnapModule.Host.Settings.Vision.UseGpu;
        }
        if (Settings.NoteEnabled) StartModule("Note",
            () => Ralrorex.Note.App.NoteModule.Start(_paths));
        if (Settings.WriteEnabled)
        {
            StartModule("Write",
                () => Ralrorex.Write.App.WriteModule.Start(_paths));
            // Write counts only with its own model file (Ollama) as its model source.
            gpuModuleRunning |= Ralrorex.Write.App.WriteModule.IsRunning
                && Ralrorex.Write.App.WriteModule.Settings.ModelSource
                    == Ralrorex.Write.Core.WriteModelSource.Ollama
                && Ralrorex.Write.App.WriteModule.Settings.UseGpu;
        }
        if (Settings.LettersEnabled) StartModule("Letters",
            () => Ralrorex.Letters.App.LettersModule.Start(_paths));
        if (Settings.CallsEnabled) StartModule("Calls",
            () => Ralrorex.Calls.App.CallsModule.Start(_paths));
        if (Settings.MediaEnabled) StartModule("Media",
            () => Ralrorex.Media.App.MediaModule.Start(_paths));
        if (Settings.ImageEnabled) StartModule("Image AI",
            () => Ralrorex.Image.App.ImageModule.Start(_paths));
        if (Settings.ChatEnabled) StartModule("Chat",
            () => Ralrorex.Chat.App.ChatModule.Start(_paths));
        if (Settings.MonitorEnabled) StartModule("Monitor",
            () => Ralrorex.Monitor.App.MonitorModule.Start(_paths));
        // A disabled Ralrorex X is unregistered, not just left unstarted.
        if (Settings.XEnabled) StartModule("Ralrorex X",
            () => Ralrorex.X.App.XModule.Start(_paths));
        else Ralrorex.X.App.XModule.Unregister();
        if (Settings.MusicEnabled) StartModule("Music",
            () => Ralrorex.Music.App.MusicModule.Start(_paths));
        if (Settings.NotebookEnabled) StartModule("Notebook",
            () => Ralrorex.Notebook.App.NotebookModule.Start(_paths));
        if (Settings.ShotsEnabled) StartModule("Ralrorex Shot",
            () => ShotsHotkeyProblem(Ralrorex.Shots.App.ShotsModule.Start(_paths)));
        // Ralrorex Snap's Text-to-Image button (and F11 fallback) opens the Image
        // module's window, deep-linked to the selected word.
        if (Ralrorex.Image.App.ImageModule.IsRunning)
            Ralrorex.Snap.App.SnapModule.ImageAiHandler = Ralrorex.Image.App.ImageModule.Open;
        // Like the Image link above, each handler is set only when its module is already running,
        // so these lines must follow the starts.
        if (Ralrorex.Chat.App.ChatModule.IsRunning)
            Ralrorex.Snap.App.SnapModule.ChatHandler = png => Chat.App.ChatModule.Open(png);
        if (Ralrorex.Media.App.MediaModule.IsRunning)
            Ralrorex.Snap.App.SnapModule.RecordHandler =
                region => Ralrorex.Media.App.MediaModule.StartRecording(region);
        if (Settings.PdfEnabled) StartModule("PDF",
            () => Ralrorex.Pdf.App.PdfModule.Start(_paths));
        GpuWanted = gpuModuleRunning;
        // Called once, after every module has had its chance to start.
        Ai.ModelRegistry.ConfigureNative(gpuModuleRunning);
    }

    /// <summary>
    /// A null result means the module started without a problem. An exception is logged and
    /// recorded, and the remaining modules still start.
    /// </summary>
    static void StartModule(string name, Func<string?> start)
    {
        try
        {
            var problem = start();
            if (problem is not null) StartupProblems.Add(name + ": " + problem);
        }
        catch (Exception e)
        {
            Log.Error(name + " could not start", e);
            StartupProblems.Add(name + " could not start: " + e.Message);
        }
    }

    /// <summary>
    /// Shots returns the shortcuts it could not register. An empty list means no problem.
    /// </summary>
    static string? ShotsHotkeyProblem(IReadOnlyList<string> unavailable)
        => unavailable.Count == 0 ? null
            : $"the shortcut {string.Join(" and ", unavailable)} is used by another "
              + "program (the standalone Ralrorex Shot?). Change it under Ralrorex Shot → Shortcuts.";

    /// <summary>
    /// Tries Shots' shortcuts again. Those still refused replace Shots' start-up problem, and the
    /// dashboard opens to show it.
    /// </summary>
    internal static void RetryShotsHotkeys()
    {
        StartupProblems.RemoveAll(p => p.StartsWith("Ralrorex Shot: ", StringComparison.Ordinal));
        var problem = ShotsHotkeyProblem(Ralrorex.Shots.App.ShotsModule.RetryHotkeys());
        if (problem is null) return;
        StartupProblems.Add("Ralrorex Shot: " + problem);
        (Current as RalrorexApp)?.OpenMainWindow("home");
    }

    static string ReadyText()
    {
        var parts = new List<string>();
        if (Ralrorex.Flow.App.FlowModule.IsRunning)
        {
            // Only the first enabled profile is mentioned. With none, Talk Flow adds no hint.
            var profile = Ralrorex.Flow.App.FlowModule.Host.Settings.Profiles.FirstOrDefault(p => p.Enabled);
            if (profile is not null) parts.Add($"Hold {profile.HotkeyText} and speak");
        }
        if (Ralrorex.Snap.App.SnapModule.IsRunning)
            parts.Add($"press {Ralrorex.Snap.App.SnapModule.HotkeyText} to snap");
        if (Ralrorex.Write.App.WriteModule.IsRunning)
            parts.Add($"select text and press {Ralrorex.Write.App.WriteModule.HotkeyText} to rewrite it");
        // With no module running, the balloon points to the tray icon instead.
        return parts.Count > 0 ? string.Join(", ", parts) + "." : "Open Ralrorex from the tray icon.";
    }

    void OfferToRetireStandaloneApps()
    {
        var inUse = StartupEntries.StandaloneAppsInUse();
        // Someone who was asked before Ralrorex Shot became a module is asked
        // once more, about the standalone Ralrorex Shot alone.
        bool upgraded = Settings.AskedAboutStandaloneApps
            && !Settings.AskedAboutStandaloneShot && Settings.ShotsEnabled
            && inUse.Contains("Ralrorex Shot");
        // Set only after upgraded is worked out above. Setting it earlier would rule out the
        // second question.
        if (Settings.ShotsEnabled && inUse.Contains("Ralrorex Shot"))
            Settings.AskedAboutStandaloneShot = true;
        if (upgraded)
            inUse = new[] { "Ralrorex Shot" };
        else if (Settings.AskedAboutStandaloneApps)
            return;
        // When nothing is in use, return without marking, so the question comes up on a later
        // start once an app appears.
        if (inUse.Count == 0) return;

        // Marked before the dialog shows, so it is asked once whatever the answer.
        Settings.AskedAboutStandaloneApps = true;
        string names = string.Join(" and ", inUse);
        var answer = RalrorexDialog.Show(
            $"{names} is also running or starts with Windows. Ralrorex now does the "
            + "same work, and two apps on the same shortcuts get in each other's way.\n\n"
            + $"Close {names} and stop starting it with Windows? It stays installed, and "
            + "you can start it again any time.",
            "Ralrorex", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            StartupEntries.RetireStandaloneApps();
            // The shots were refused only because that program held them; now
            // that it is gone, take the shortcuts over — and say when they are not.
            RetryShotsHotkeys();
        }
    }

    void OnArguments(string[] args)
    {
        var files = FilesIn(args);
        // Files go to Note only when it is running. Otherwise the main window opens.
        if (files.Count > 0 && Ralrorex.Note.App.NoteModule.IsRunning)
        {
            Ralrorex.Note.App.NoteModule.Open(files);
            return;
        }
        if (args.Contains("--note", StringComparer.OrdinalIgnoreCase)
            && Ralrorex.Note.App.NoteModule.IsRunning)
        {
            Ralrorex.Note.App.NoteModule.Open();
            return;
        }
        OpenMainWindow(null);
    }

    /// <summary>
    /// Arguments starting with -- are options. The rest count only when the file exists, and they
    /// are made absolute.
    /// </summary>
    static List<string> FilesIn(string[] args)
        => args.Where(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a))
            .Select(Path.GetFullPath).ToList();

    internal void OpenMainWindow(string? page)
    {
        // There is one main window for the process, created on first use.
        _main ??= new MainWindow();
        if (!_main.IsVisible) _main.Show();
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        if (page is not null) _main.Navigate(page);
        _main.Activate();
    }

    async void Quit()
    {
        // End a call and close Note before the modules go away: Note's closing
        // confirmation shows a dialog, which must not be raised as the process
        // is shutting down around it.
        try { await Ralrorex.Calls.App.CallsModule.ShutdownAsync(); }
        catch (Exception e) { Log.Warn("Ending the call failed", e); }
        // Each step logs its own failure and quitting goes on, so one module cannot keep Ralrorex
        // open.
        try { await Ralrorex.Note.App.NoteModule.ShutdownAsync(); }
        catch (Exception e) { Log.Warn("Closing Ralrorex Note failed", e); }
        if (_main is not null)
        {
            _main.AllowClose = true;
            _main.Close();
        }
        Shutdown();
    }

    /// <summary>Settings changed by the overlays ask for a save shortly.</summary>
    internal static void SaveSettingsSoon()
        => (Current as RalrorexApp)?.Dispatcher.BeginInvoke(() => ((RalrorexApp)Current).SaveSettings());

    void SaveSettings()
    {
        // Stopping the timer drops a pending debounced save that would repeat this one.
        _saveTimer?.Stop();
        try { Settings.Save(_paths); }
        catch (Exception e) { Log.Error("Saving Ralrorex settings failed", e); }
    }

    void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled UI exception", e.Exception);
        // Marking the exception handled keeps the process running after a UI fault.
        e.Handled = true;
        // Say something only once per problem, and never stack dialogs: a
        // fault inside a paint callback fires up to sixty times a second, and
        // three hundred stacked modal dialogs had to be closed one by one.
        string message = e.Exception.Message;
        // The same message can show again after a minute. A different one that arrives while a
        // dialog is open is only logged.
        if (_errorDialogOpen || (message == _lastError
            && DateTime.UtcNow - _lastErrorShown < TimeSpan.FromMinutes(1)))
            return;
        _errorDialogOpen = true; _lastError = message; _lastErrorShown = DateTime.UtcNow;
        try
        {
            RalrorexDialog.Show("Something went wrong: " + message
                + "\n\nDetails are in the log (Ralrorex → Data & privacy → Open log).", "Ralrorex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _errorDialogOpen = false; }
    }
}
