using Ralrorex.Calls.App;
using Ralrorex.Chat.App;
using Ralrorex.Flow.App;
using Ralrorex.Image.App;
using Ralrorex.Letters.App.Services;
using Ralrorex.Media.App;
using Ralrorex.Music.App;
using Ralrorex.Notebook.App;
using Ralrorex.Shared;
using Ralrorex.Snap.App;
using Ralrorex.Write.App;
using Ralrorex.X.App;
using System.Windows.Threading;

namespace Ralrorex.Shell;
/// <summary>
/// Puts the time a loaded model sits unused in one place, and frees what has hit it - once, rather than every module
/// polling on its own. A feature nobody is using holds the memory of one they still are, until it has all been freed.
/// </summary>
internal static class IdleUnloader
{
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Holds 1 while a sweep runs, so a slow sweep is not overlapped by the next tick. It is reset
    /// on a pool thread, hence Interlocked.
    /// </summary>
    private static int _sweeping;
    public static void Start()
    {
        // Applied once now and again whenever either setting changes.
        ApplySameTime();
        RalrorexApp.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RalrorexSettings.SameUnloadTime) or nameof(RalrorexSettings.UnloadAfterMinutes))
                ApplySameTime();
        };
        // Ticks once a minute, so a model is freed up to about a minute after its timeout passes.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += (_, _) => Sweep();
        _timer.Start();
    }
    /// <summary>The timeout the sweep uses - Write's while it runs, otherwise the shared one.</summary>
    public static int WriteMinutes =>
        WriteModule.IsRunning ? WriteModule.Settings.UnloadAfterMinutes : RalrorexApp.Settings.UnloadAfterMinutes;
    /// <summary>Copied onto every running module; turning it off leaves what it becomes alone.</summary>
    public static void ApplySameTime()
    {
        var settings = RalrorexApp.Settings;
        // With the shared time off, each module's own setting is left as it is.
        if (!settings.SameUnloadTime) return;
        var minutes = settings.UnloadAfterMinutes;
        if (FlowModule.IsRunning) FlowModule.Host.Settings.General.UnloadModelsAfterMinutes = minutes;
        if (SnapModule.IsRunning) SnapModule.Host.Settings.Vision.UnloadAfterMinutes = minutes;
        if (WriteModule.IsRunning) WriteModule.Settings.UnloadAfterMinutes = minutes;
        if (ChatModule.IsRunning) ChatModule.Settings.UnloadAfterMinutes = minutes;
        if (ImageModule.IsRunning) ImageModule.Settings.UnloadAfterMinutes = minutes;
        if (XModule.IsRunning) XModule.Settings.UnloadAfterMinutes = minutes;
    }
    /// <summary>Every model of every kind - for putting memory back without taking the settings away.</summary>
    public static Task FreeAllAsync() => Task.Run(() =>
    {
        // Runs off the UI thread. Each call is guarded on its own, so one failure does not skip
        // the rest.
        Try(() => FlowModule.IsRunning, () => FlowModule.Host.Engines.UnloadAll());
        Try(() => FlowModule.IsRunning, () => FlowModule.Host.Dictation.Unload());
        Try(() => SnapModule.IsRunning, () => SnapModule.Host.Vision.Unload());
        Try(() => WriteModule.IsRunning, () => WriteModule.Engine.Unload());
        Try(() => ChatModule.IsRunning, ChatModule.Unload);
        Try(() => XModule.IsRunning, XModule.Unload);
        Try(() => ImageModule.IsRunning, ImageModule.Unload);
        Try(() => ImageModule.IsRunning, ImageStudio.UnloadTextModel);
        Try(() => MusicModule.IsRunning, MusicModule.UnloadAll);
        Try(() => NotebookModule.IsRunning, NotebookModule.Unload);
        // These three are called with no running check.
        Try(() => true, LetterAssistant.Unload);
        Try(() => true, CallsModule.UnloadModel);
        Try(() => true, MediaModule.UnloadModel);
    });
    private static void Sweep()
    {
        // Runs on the UI thread before the guard, so modules started since the last change still
        // pick up the shared time.
        ApplySameTime();
        if (Interlocked.Exchange(ref _sweeping, 1) == 1) return;
        // Read once on the UI thread, and the same value goes to every module here. Image's own
        // check takes none.
        var minutes = WriteMinutes;
        _ = Task.Run(() =>
        {
            try
            {
                // Flow, Snap and Write are not swept here.
                Try(() => ChatModule.IsRunning, () => ChatModule.UnloadIfIdle(minutes));
                Try(() => XModule.IsRunning, () => XModule.UnloadIfIdle(minutes));
                Try(() => ImageModule.IsRunning, ImageModule.UnloadIfIdle);
                Try(() => ImageModule.IsRunning, () => ImageStudio.UnloadTextModelIfIdle(minutes));
                Try(() => MusicModule.IsRunning, () => MusicModule.StopIfIdle(minutes));
                Try(() => NotebookModule.IsRunning, () => NotebookModule.UnloadIfIdle(minutes));
                Try(() => true, () => LetterAssistant.UnloadIfIdle(minutes));
                Try(() => true, () => CallsModule.UnloadIfIdle(minutes));
                Try(() => true, () => MediaModule.UnloadIfIdle(minutes));
            }
            finally { Interlocked.Exchange(ref _sweeping, 0); }
        });
    }
    private static void Try(Func<bool> when, Action action)
    {
        // The condition runs inside the try too, so a throwing check is logged rather than ending
        // the sweep.
        try { if (when()) action(); }
        catch (Exception ex)
        {
            // Logged so a failure is findable, but it does not stop the other features.
            Log.Warn("Freeing a model failed", ex);
        }
    }
}
