using Ralrorex.Shared;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.App.UI;
using Ralrorex.Snap.Core.Infrastructure;
using Ralrorex.Snap.Core.Jobs;

namespace Ralrorex.Snap.App;

/// <summary>
/// Snap's half of the application: a start that registers its hotkey and handlers, and a stop that shuts
/// it down. <see cref="Host"/> stays for the settings window.
/// </summary>
internal static class SnapModule
{
    private static AppHost? _host;
    private static ResultCard? _card;

    public static bool IsRunning => _host is not null;

    /// <summary>Snap's host. Throws when Snap is off — read it only while running.</summary>
    public static AppHost Host => _host ?? throw new InvalidOperationException("Snap is turned off.");

    internal static HotkeyService? Hotkey { get; private set; }
    internal static CaptureController? Capture { get; private set; }

    public static Action<byte[]>? ImageAiHandler { get; set; }

    public static Func<System.Drawing.Rectangle, string?>? RecordHandler { get; set; }

    public static Action<byte[]>? ChatHandler { get; set; }

    /// <summary>How many jobs are waiting, fired on the UI thread.</summary>
    public static event Action<int>? BusyChanged;

    /// <remarks>
    /// Kind is "history", so this module does not have to know the shell's own enum.
    /// </remarks>
    public static event Action<string>? OpenRequested;

    /// <summary>Turn Snap on: build its host, capture pipeline, result card and hotkey, and register the hotkey.</summary>
    /// <returns>A note when the hotkey could not be registered.</returns>
    /// <exception cref="InvalidOperationException">When Capture or Hotkey could not be built — the host is closed instead.</exception>
    public static string Start(RalrorexPaths paths)
    {
        // Start must run on the UI thread: queue events are marshalled back to the dispatcher
        // captured here.
        var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        AppHost host = new(new AppPaths(paths.SnapDir, paths.ModelsDir, paths.LogsDir));

        AppHost.Current = host;

        try
        {
            Capture = new CaptureController(host);
            Hotkey = new HotkeyService();
        }
        catch
        {
            // Close this attempt so it cannot outlive the failure, and unpublish it.
            host.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
            AppHost.Current = null;
            Capture = null;
            throw;
        }

        // The host is published only once Capture and Hotkey exist, so IsRunning stays false after
        // a failed start.
        _host = host;

        Hotkey.Pressed += () => Capture.Start();

        // A shortcut that cannot be registered is returned as a warning; Snap still runs without
        // it.
        var hotkeyWarning = Hotkey.Register(host.Settings.General.Hotkey);

        _card = new ResultCard();
        _card.OpenHistoryRequested += () => OpenRequested?.Invoke("history");

        Capture.Notice += (title, detail, file, error) => _card.ShowNotice(title, detail, file, error);

        // Queue events can come from other threads, so BusyChanged and OnJobFinished are posted to
        // the UI thread.
        host.Queue.PendingChanged += pending => ui.BeginInvoke(() => BusyChanged?.Invoke(pending));
        host.Queue.JobFinished += job => ui.BeginInvoke(() => OnJobFinished(job));

        return hotkeyWarning;
    }

    /// <summary>
    /// Empty while Snap is off.
    /// </summary>
    public static string HotkeyText => _host?.Settings.General.Hotkey.ToString() ?? string.Empty;

    /// <summary>Same as the shortcut.</summary>
    public static void SnapNow() => Capture?.Start();

    /// <summary>Save Snap's settings now.</summary>
    public static void SaveNow() => _host?.SaveNow();

    /// <summary>
    /// Turn Snap off.
    /// </summary>
    public static void Stop()
    {
        if (_host is null)
        {
            return;
        }

        // The hotkey goes first, so no new capture can start while the host shuts down.
        Hotkey?.Dispose();
        _card?.Close();

        // Bounded: a hung server cannot keep the app open forever.
        _host.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        _host = null;
        AppHost.Current = null;
        Hotkey = null;
        Capture = null;
    }

    private static void OnJobFinished(SnapJob job)
    {
        // Read once, because Stop can clear _host between posting and running; a job that finishes
        // after Stop is dropped.
        AppHost? host = _host;

        if (host is null)
        {
            return;
        }

        // Copy before the result card shows, so Ctrl+V right after the capture does not paste the old clipboard.
        var copied = job.Status == JobStatus.Done
                     && host.Settings.General.AutoCopy
                     && Services.ClipboardHelper.TrySetText(job.Result);

        // Every job goes to history, whether it succeeded or failed.
        host.History.Add(job, host.Settings.General.KeepImagesInHistory, host.Settings.General.HistoryLimit);

        // Failures always show the card, even when the result card is turned off.
        if (host.Settings.General.ShowResultCard || job.Status != JobStatus.Done)
        {
            _card?.ShowJob(job, copied);
        }
    }
}
