using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Ralrorex.Ai;
using Ralrorex.Flow.App;
using Ralrorex.Image.App;
using Ralrorex.Letters.App;
using Ralrorex.Media.App;
using Ralrorex.Monitor;
using Ralrorex.Monitor.App;
using Ralrorex.Music.App;
using Ralrorex.Chat.App;
using Ralrorex.Calls.App;
using Ralrorex.Note.App;
using Ralrorex.Notebook.App;
using Ralrorex.Pdf.App;
using Ralrorex.Shots.App;
using Ralrorex.Shell.Native;
using System.Windows.Threading;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Snap.App;
using Ralrorex.Write.App;
using Ralrorex.X.App;

namespace Ralrorex.Shell.Pages;

/// <summary>
/// The first page — what's running now, and the controls that act on it.
/// </summary>
public partial class GeneralPage : UserControl, IRefreshable
{
    private readonly DispatcherTimer _activityTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    public GeneralPage()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against the shared settings object; OnModuleChanged relies
        // on that DataContext to identify its checkboxes.
        Root.DataContext = RalrorexApp.Settings;

        _activityTimer.Tick += (_, _) => ShowActivity();
        // The timer ticks only while the page is in the visual tree, so a closed page samples
        // nothing.
        Loaded += (_, _) => _activityTimer.Start();
        Unloaded += (_, _) => _activityTimer.Stop();
    }

    /// <summary>One row of the live "what's running" list.</summary>
    private sealed record ActivityRow(string Name, string Value);

    // CPU is cumulative, so the percentage needs the previous sample.
    private TimeSpan _lastCpu;
    private DateTime _lastSample;

    /// <summary>
    /// What is running right now — shown live while the page is open.
    /// Keyboard watching is one hook serving every hotkey module, which is
    /// why it gets its own row rather than hiding among the modules.
    /// </summary>
    private void ShowActivity()
    {
        var rows = new List<ActivityRow>();

        using (var process = Process.GetCurrentProcess())
        {
            var now = DateTime.UtcNow;
            var cpu = process.TotalProcessorTime;

            // CPU is cumulative, so we take the difference between two
            // samples and divide by the time that passed.
            var cpuPercent = _lastSample == default
                ? 0
                : (cpu - _lastCpu).TotalMilliseconds / (now - _lastSample).TotalMilliseconds
                    / Environment.ProcessorCount * 100;
            // Stored after every sample, so each tick measures only the last interval, about 2 s.
            _lastCpu = cpu;
            _lastSample = now;

            // Integer division by 1,048,576 bytes truncates, so 1.9 MB shows as 1 MB.
            rows.Add(new ActivityRow("Ralrorex itself",
                $"{process.PrivateMemorySize64 / 1_048_576} MB memory · {cpuPercent:0.0}% CPU"));
        }

        var watching = new List<string>();
        if (FlowModule.IsRunning) watching.Add("Talk Flow (push-to-talk)");
        if (SnapModule.IsRunning && SnapModule.Hotkey.UsingHook) watching.Add("Snap (Print Screen)");
        rows.Add(new ActivityRow("Keyboard watching",
            KeyboardHookHost.IsInstalled ? "on — " + string.Join(", ", watching) : "off"));

        // Every hotkey in one place — modules, snap zones, the monitor window.
        rows.Add(new ActivityRow("Global shortcuts",
            $"{ShortcutsOverviewPage.Collect().Count} (see All shortcuts)"));

        // The shared AI services behind several modules.
        var models = ModelRegistry.Snapshot();
        // The transcriber is counted apart from ModelRegistry.Snapshot and added by hand. It only
        // counts while Flow runs.
        var transcriberLoaded = FlowModule.IsRunning && FlowModule.Host.Engines.Transcriber.IsLoaded;
        // Count and names must agree: models plus one when Whisper is appended below.
        var modelCount = models.Count + (transcriberLoaded ? 1 : 0);
        rows.Add(new ActivityRow("AI models in memory",
            modelCount == 0
                ? "none"
                : $"{modelCount}: " + string.Join(", ", models.Select(m => m.Name)
                    .Concat(transcriberLoaded ? ["Whisper"] : [])
                    .ToArray())));

        if (MonitorModule.IsRunning)
        {
            var detail = new List<string>
            {
                MonitorModule.Engine.IsRunning
                    ? "measuring " + MonitorModule.Main.TargetTitle
                    : "idle (measures nothing)"
            };
            if (MonitorModule.IsOverlayVisible) detail.Add("overlay shown");
            if (MonitorModule.Engine.Fps.IsRunning) detail.Add("FPS helper running");
            if (MonitorModule.Engine.Network.IsRunning) detail.Add("network helper running");
            rows.Add(new ActivityRow("Monitor", string.Join(" · ", detail)));
        }

        if (XModule.IsRunning)
        {
            var panels = XModule.Connected;
            rows.Add(new ActivityRow("Ralrorex X",
                panels != 0
                    ? $"{panels} browser panel{(panels == 1 ? "" : "s")} open"
                    : "waiting (no browser panel open)"));
        }

        if (MediaModule.IsRunning && MediaModule.IsRecording)
            rows.Add(new ActivityRow("Screen recording", "recording now"));

        rows.Add(new ActivityRow("Online models",
            Online.OnlineAi.Settings.Enabled ? "on (only used where you chose one)" : "off"));

        // A new list each tick replaces the items, so the rows always reflect the latest sample.
        ActivityList.ItemsSource = rows;
    }

    /// <summary>
    /// Lets go of everything held in memory and gives the freed pages back to
    /// the OS — the task manager then shows what Ralrorex is not using.
    /// </summary>
    private async void OnTrim(object sender, RoutedEventArgs e)
    {
        // Unloading models first means the trim below can hand their pages back too.
        await IdleUnloader.FreeAllAsync();
        // The trim runs off the UI thread so the window stays responsive.
        await Task.Run(MemoryTrim.Now);
        ShowActivity();
    }

    public void Refresh()
    {
        ShowActivity();
        UpdateRestart();
        ShowDownloads();
        ShowStartupState();

        var running = StartupEntries.StandaloneAppsInUse();

        // The text is set even when the card is hidden; with nothing running it is never seen.
        StandaloneCard.Visibility = running.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Names are joined with " and ", e.g. "A and B is running…".
        StandaloneText.Text =
            string.Join(" and ", running) +
            " is running or starts with Windows. Ralrorex does the same work; running both makes them compete for the same shortcuts. They stay installed.";
    }

    private void OnStartupChanged(object sender, RoutedEventArgs e)
    {
        StartupEntries.SetStartWithWindows(RalrorexApp.Settings.StartWithWindows);
        ShowStartupState();
    }

    private void ShowStartupState()
    {
        StartupBlocked.Visibility = RalrorexApp.Settings.StartWithWindows && StartupEntries.IsDisabledInTaskManager()
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Turning a module off keeps what it downloaded — a switch must be
    /// reversible. Space is freed by hand, with the size on the button.
    /// </summary>
    private void OnModuleChanged(object sender, RoutedEventArgs e)
    {
        var settings = RalrorexApp.Settings;
        foreach (var (module, on, running) in DownloadModules(settings))
        {
            if (on)
            {
                // Back on — anything removed for a restart stays.
                ModuleDownloads.Keep(module);
                continue;
            }

            // Deletion is already scheduled for restart, so asking again would be redundant.
            if (ModuleDownloads.Pending(module)) continue;

            var size = ModuleDownloads.Size(module);
            // Size at or below zero means there is nothing to offer; no dialog is shown.
            if (size <= 0) continue;

            var changed = sender as CheckBox;
            // Any other sender is skipped: no CheckBox, or a DataContext other than the settings.
            // Only the module boxes under Root, which inherit RalrorexApp.Settings, go on to the
            // binding check.
            if (changed?.DataContext != settings) continue;

            // Only the box whose IsChecked binds to this module's setting asks about deleting.
            // Unchecking Flow must not prompt for Media's downloads, even though the loop visits
            // all three modules.
            var bound = changed.GetBindingExpression(ToggleButton.IsCheckedProperty)?.ParentBinding.Path.Path;
            // Key maps "Image AI" to "Image" because the setting is ImageEnabled. A new download
            // module whose label differs from its property name needs a case here too.
            if (bound != Key(module) + "Enabled") continue;

            if (RalrorexDialog.Show(
                    Window.GetWindow(this),
                    $"{module} keeps {PackStore.FormatSize(size)} of downloaded engines and models." +
                    "\n\nDelete them too? (You can download them again later.)",
                    "Ralrorex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // running is passed along so Delete knows the module may still hold the files; the
                // pending state shown afterwards comes from ModuleDownloads.Pending.
                ModuleDownloads.Delete(module, running);
            }
        }

        ShowDownloads();
        UpdateRestart();
    }

    private static string Key(string module) => module == "Image AI" ? "Image" : module;

    private static IEnumerable<(string Module, bool On, bool Running)> DownloadModules(RalrorexSettings settings) =>
    [
        ("Image AI", settings.ImageEnabled, ImageModule.IsRunning),
        ("Media", settings.MediaEnabled, MediaModule.IsRunning),
        ("Music", settings.MusicEnabled, MusicModule.IsRunning)
    ];

    /// <summary>
    /// Shows what each module downloaded, with a button to give the space
    /// back — only while the module is off, because a running module still
    /// holds the files open.
    /// </summary>
    private void ShowDownloads()
    {
        // Keys must match the names returned by DownloadModules, or the lookup below throws.
        var boxes = new Dictionary<string, StackPanel>
        {
            ["Image AI"] = ImageDownloads,
            ["Media"] = MediaDownloads,
            ["Music"] = MusicDownloads
        };

        foreach (var (module, on, running) in DownloadModules(RalrorexApp.Settings))
        {
            var box = boxes[module];
            box.Children.Clear();
            var size = ModuleDownloads.Size(module);

            // A pending deletion takes precedence over the size, whatever remains on disk.
            if (ModuleDownloads.Pending(module))
            {
                box.Children.Add(new TextBlock
                {
                    Text = "Downloads are deleted when Ralrorex restarts.",
                    Style = (Style)FindResource("Hint")
                });
                continue;
            }

            // Only exactly zero reads as nothing downloaded. A negative size would fall through to
            // the size label.
            if (size == 0)
            {
                box.Children.Add(new TextBlock
                {
                    Text = "Nothing downloaded — engines and models come when you first use them.",
                    Style = (Style)FindResource("Hint")
                });
                continue;
            }

            box.Children.Add(new TextBlock
            {
                Text = "Downloads: " + PackStore.FormatSize(size),
                Style = (Style)FindResource("Hint"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // A module that is on still has the files open — hence the flag.
            if (!on)
            {
                var delete = new Button
                {
                    Content = "Delete downloads",
                    Style = (Style)FindResource("PlainButton"),
                    Padding = new Thickness(8, 2, 8, 2)
                };
                // size and running are captured when the button is built. The page is redrawn
                // after a delete so the next click sees fresh values.
                delete.Click += (_, _) =>
                {
                    if (RalrorexDialog.Show(Window.GetWindow(this), $"Delete the {PackStore.FormatSize(size)} of {module}'s downloads?",
                            "Ralrorex", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        ModuleDownloads.Delete(module, running);
                        ShowDownloads();
                    }
                };
                box.Children.Add(delete);
            }
        }
    }

    private void UpdateRestart()
    {
        var settings = RalrorexApp.Settings;
        // The card shows when any setting disagrees with what is running, a deletion awaits
        // restart, or the resolved language differs from the one in use.
        var changed = settings.FlowEnabled != FlowModule.IsRunning
                      || settings.SnapEnabled != SnapModule.IsRunning
                      || settings.WriteEnabled != WriteModule.IsRunning
                      || settings.NoteEnabled != NoteModule.IsRunning
                      || settings.LettersEnabled != LettersModule.IsRunning
                      || settings.CallsEnabled != CallsModule.IsRunning
                      || settings.MediaEnabled != MediaModule.IsRunning
                      || settings.PdfEnabled != PdfModule.IsRunning
                      || settings.ImageEnabled != ImageModule.IsRunning
                      || settings.ChatEnabled != ChatModule.IsRunning
                      || settings.MonitorEnabled != MonitorModule.IsRunning
                      || settings.XEnabled != XModule.IsRunning
                      || settings.MusicEnabled != MusicModule.IsRunning
                      || settings.NotebookEnabled != NotebookModule.IsRunning
                      || settings.ShotsEnabled != ShotsModule.IsRunning
                      || settings.PendingDeletes.Count > 0
                      || UiText.Resolve(settings.Language, System.Globalization.CultureInfo.InstalledUICulture) != UiText.Code;

        RestartCard.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRestart(object sender, RoutedEventArgs e) => RalrorexApp.Restart();

    /// <summary>
    /// The chosen language only shows after a restart, so a change has to
    /// reveal the restart card — nothing else about the window changes.
    /// </summary>
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the initial binding sets the value before the page is
        // loaded; the restart check waits until then.
        if (IsLoaded) UpdateRestart();
    }

    private void OnRetire(object sender, RoutedEventArgs e)
    {
        StartupEntries.RetireStandaloneApps();

        // They were holding the shortcuts this app was about to take.
        RalrorexApp.RetryShotsHotkeys();

        // Refresh redraws the standalone card and everything else on the page in one pass.
        Refresh();
    }
}
