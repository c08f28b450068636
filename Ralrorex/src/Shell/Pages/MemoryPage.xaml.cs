using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Ai;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Music.Core;
using Ralrorex.Image.App;
using Ralrorex.Chat.App;
using Ralrorex.Chat.Core;
using Ralrorex.Calls.Core;
using Ralrorex.Letters.Core;
using Ralrorex.Notebook.Core;
using Ralrorex.Media.Core;
using Ralrorex.Monitor.Core;
using Ralrorex.Pdf.Core;
using Ralrorex.Shell.Controls;
using Ralrorex.Shots.Core;
using Ralrorex.Snap.App;
using Ralrorex.Snap.Core;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Write.App;
using Ralrorex.Write.Core;

namespace Ralrorex.Shell.Pages;

/// <summary>
/// What is in memory: every AI model in Ralrorex, what it is using, and when it lets go of it.
/// </summary>
public partial class MemoryPage : UserControl, IRefreshable
{
    public MemoryPage()
    {
        InitializeComponent();
        // The registry can raise Changed off the UI thread, so the refresh is marshalled to the
        // dispatcher. A hidden page skips the work and rebuilds when it is next refreshed.
        ModelRegistry.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible) Refresh();
        });
    }

    public void Refresh()
    {
        // UsedBy is de-duplicated so a module holding the same model twice is named once, as in
        // "4.1 GB · used by Snap and Chat".
        var loaded = ModelRegistry.Snapshot()
            .Select(m => new
            {
                Name = m.Name,
                Text = $"{Gb(m.FileBytes)} · used by " + string.Join(" and ", m.UsedBy.Distinct()),
                Where = m.OnGpu ? "GPU" : "CPU"
            })
            .ToList();

        // Talk Flow keeps its Whisper model loaded on its own engine, separate from the AI
        // models its cleanup and translation share. Ralrorex tells the user it has it there.
        if (FlowModule.IsRunning && FlowModule.Host.Engines.Transcriber.IsLoaded)
        {
            // The size is read from disk each time, and a missing file shows as 0 MB rather than
            // failing the page.
            var speechModel = FlowModule.Host.Settings.Speech.ModelPath;
            loaded.Add(new
            {
                Name = Path.GetFileNameWithoutExtension(speechModel),
                Text = $"{Gb(SizeOf(speechModel))} · Whisper speech model · used by Talk Flow",
                Where = FlowModule.Host.Settings.Speech.UseGpu ? "GPU" : "CPU"
            });
        }

        // The list is rebuilt on every refresh, and "nothing loaded" is judged after the Whisper
        // row is added, so a lone speech model still counts as loaded.
        LoadedList.ItemsSource = loaded;
        RefreshIdle();
        NothingLoaded.Visibility = loaded.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshSharing();
        RefreshDisk();
    }

    /// <summary>
    /// Talk Flow and Snap each open their own copy when they need the model, so running both
    /// was holding the same file in memory twice. Ralrorex says so, and offers one copy that both use.
    /// </summary>
    private void RefreshSharing()
    {
        // Sharing only means something while both modules run, because each reads the other's
        // settings through its Host.
        if (!FlowModule.IsRunning || !SnapModule.IsRunning)
        {
            ShareCard.Visibility = Visibility.Collapsed;
            return;
        }
        ShareCard.Visibility = Visibility.Visible;

        var flow = FlowModule.Host.Settings.Ai;
        var vision = SnapModule.Host.Settings.Vision;

        // Talk Flow's local model, if it has one, is the model Snap would otherwise load a second time.
        var flowModel = flow.Provider == AiProvider.Local && File.Exists(flow.LocalModelPath) ? flow.LocalModelPath : null;
        // Paths are compared in full form and without case, so "C:\Models\x.gguf" and
        // "c:\models\..\models\x.gguf" count as the same file.
        var shared = flowModel != null && vision.IsReady
            && string.Equals(Path.GetFullPath(flowModel), Path.GetFullPath(vision.ModelPath), StringComparison.OrdinalIgnoreCase);

        // Offer it when Snap has a model and Talk Flow does not already use that one.
        ShareButton.Visibility = vision.IsReady && !shared ? Visibility.Visible : Visibility.Collapsed;

        // The order of checks decides the message: already shared, then Snap without a model, then
        // Talk Flow without one, then two different models.
        ShareText.Text = shared
            ? "Talk Flow and Snap both use " + Path.GetFileNameWithoutExtension(vision.ModelPath) + ". It is loaded once and shared."
                + (flow.UseGpu != vision.UseGpu ? " Note: one module uses the GPU and the other the CPU, so it is loaded twice — turn GPU on for both to share it." : string.Empty)
            : !vision.IsReady
                ? "Snap has no vision model yet. Download one under Snap → Vision models to be able to share it."
                : flowModel == null
                    ? "Talk Flow has no local AI model. It can use Snap's " + Path.GetFileNameWithoutExtension(vision.ModelPath) + ", so translation and cleanup work without a second download."
                    : "Talk Flow uses " + Path.GetFileNameWithoutExtension(flowModel) + " and Snap uses "
                        + Path.GetFileNameWithoutExtension(vision.ModelPath)
                        + ". If you use both at the same time, both are in memory.";
    }

    /// <summary>
    /// The models Ralrorex downloads once and then shares between its feature pages — the speech
    /// model Talk Flow uses for dictation, and Snap's vision model that also does cleanup, so
    /// Calls, Letters and Media only ask for a model once. Ralrorex says where they are and what
    /// they take. What the user downloads on a page is theirs to keep — that page says where.
    /// </summary>
    private void RefreshDisk()
    {
        var folder = RalrorexApp.Paths.ModelsDir;
        var files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList()
            : new List<string>();
        // A file that vanishes or cannot be read during the count adds 0 rather than aborting the
        // total.
        long total = files.Sum(SizeOf);
        DiskText.Text = $"{folder}\n{files.Count} files · {Gb(total)}. Models chosen with Browse… elsewhere on your disk are not counted.";
    }

    private void OnShare(object sender, RoutedEventArgs e)
    {
        var vision = SnapModule.Host.Settings.Vision;
        var ai = FlowModule.Host.Settings.Ai;

        if (RalrorexDialog.Show(Window.GetWindow(this),
                "Talk Flow will use " + Path.GetFileNameWithoutExtension(vision.ModelPath) + " for cleanup and translation."
                + "\n\nYour current Talk Flow model stays on disk; you can switch back under Talk Flow → AI model.",
                "Ralrorex", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // Provider must be Local for RefreshSharing to treat LocalModelPath as Talk Flow's model.
        // GPU use and layers are copied so both modules load the file the same way.
        ai.Provider = AiProvider.Local;
        ai.LocalModelPath = vision.ModelPath;
        ai.UseGpu = vision.UseGpu;
        ai.GpuLayers = vision.GpuLayers;
        Refresh();
    }

    /// <summary>
    /// async void is needed to await from a click handler. The list is refreshed only after every
    /// model has been let go.
    /// </summary>
    private async void OnFreeAll(object sender, RoutedEventArgs e)
    {
        // An exception here ends the handler before Refresh.
        await IdleUnloader.FreeAllAsync();
        Refresh();
    }

    /// <summary>What Ralrorex lets go of after the same stretch with nothing to do, per page or all together.</summary>
    private void RefreshIdle()
    {
        var settings = RalrorexApp.Settings;
        SameBox.IsChecked = settings.SameUnloadTime;
        SamePanel.Visibility = settings.SameUnloadTime ? Visibility.Visible : Visibility.Collapsed;
        // The invariant culture keeps the number free of locale grouping, so it parses back
        // through int.TryParse.
        SameMinutes.Text = settings.UnloadAfterMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // While one time applies to everything, the rows are read-only and show their own stored
        // values.
        var editable = !settings.SameUnloadTime;

        // The ones with a model you can get rid of. The rest — speech recognition,
        // translation, voices and tagging — keep what they have been using until
        // you close that page.
        var rows = new List<IdleRow>();
        if (FlowModule.IsRunning)
        {
            var flow = FlowModule.Host.Settings.General;
            rows.Add(new IdleRow(
                "Talk Flow",
                "Whisper speech model and AI model (also used by Media and Calls)",
                () => flow.UnloadModelsAfterMinutes, v => flow.UnloadModelsAfterMinutes = v, editable));
        }
        if (SnapModule.IsRunning)
        {
            var vision = SnapModule.Host.Settings.Vision;
            rows.Add(new IdleRow("Snap", "Vision model", () => vision.UnloadAfterMinutes,
                m => vision.UnloadAfterMinutes = m, editable));
        }
        if (WriteModule.IsRunning)
        {
            var write = WriteModule.Settings;
            rows.Add(new IdleRow("Write", "Writing model — also for Letters, Calls summaries and Media",
                () => write.UnloadAfterMinutes, m => write.UnloadAfterMinutes = m, editable));
        }
        else
        {
            // With Write off, these pages fall back to the app-wide unload time, which is the same
            // setting SameMinutes edits.
            rows.Add(new IdleRow("Letters, Calls and Media", "Their writing model while Write is off",
                () => settings.UnloadAfterMinutes, m => settings.UnloadAfterMinutes = m, editable));
        }
        if (ChatModule.IsRunning)
        {
            var chat = ChatModule.Settings;
            rows.Add(new IdleRow("Chat", "The model chosen for Chat (text and pictures)",
                () => chat.UnloadAfterMinutes, m => chat.UnloadAfterMinutes = m, editable));
        }
        if (ImageModule.IsRunning)
        {
            var image = ImageModule.Settings;
            rows.Add(new IdleRow("Image AI", "Upscaling and background models (also graphics memory)",
                () => image.UnloadAfterMinutes, m => image.UnloadAfterMinutes = m, editable));
        }
        IdleRows.ItemsSource = rows;
    }

    private void OnSame(object sender, RoutedEventArgs e)
    {
        RalrorexApp.Settings.SameUnloadTime = SameBox.IsChecked == true;
        RefreshIdle();
    }

    private void OnSameMinutes(object sender, RoutedEventArgs e)
    {
        // Text that is not a number is ignored, and the box is reset to the stored value. Unlike a
        // row, this value is neither clamped nor checked for sign.
        if (int.TryParse(SameMinutes.Text, out var minutes)) RalrorexApp.Settings.UnloadAfterMinutes = minutes;
        RefreshIdle();
    }

    /// <summary>
    /// Each row reads and writes its minutes through delegates, so one type serves settings that
    /// live in different modules.
    /// </summary>
    private sealed class IdleRow
    {
        public IdleRow(string name, string note, Func<int> get, Action<int> set, bool editable)
        {
            Name = name; Note = note; _get = get; _set = set; Editable = editable;
        }
        private readonly Func<int> _get;
        private readonly Action<int> _set;
        public string Name { get; }
        public string Note { get; }
        public bool Editable { get; }
        public string Minutes
        {
            get => _get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Negative or non-numeric input is dropped. Values above 1440, one day in minutes, are
            // capped, so "5000" is stored as 1440.
            set { if (int.TryParse(value, out var m) && m >= 0) _set(Math.Min(m, 1440)); }
        }
    }

    private void OnOpenModels(object sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell has something to open on a fresh install.
        Directory.CreateDirectory(RalrorexApp.Paths.ModelsDir);
        Process.Start(new ProcessStartInfo(RalrorexApp.Paths.ModelsDir) { UseShellExecute = true });
    }

    private static long SizeOf(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception) { return 0; }
    }

    private static string Gb(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1048576.0:0} MB";
}
