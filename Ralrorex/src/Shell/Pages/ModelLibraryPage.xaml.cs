/*
 * Lists every model the library knows with the running modules that point at each file, and lets
 * the user add a local file or download one by link. Adding a picked file and finishing a download
 * both end in Add, which asks ModelLibrary.Detect for the kind and any projector, records the file
 * and refreshes the list. One CancellationTokenSource in _download lives for a whole download;
 * while it is set, the download button cancels instead of starting another, and the finally block
 * clears it. The list refreshes itself on ModelLibrary.Changed only while the page is loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Shell.Controls;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Flow.App;
using Ralrorex.Snap.App;
using Ralrorex.Write.App;

namespace Ralrorex.Shell.Pages;

/// <summary>
/// Every model file Ralrorex knows about: the ones it downloaded itself and files the user
/// added. <see cref="ModelLibrary"/> sorts them into speech models, AI models and vision
/// models, so a whisper file cannot end up in an AI model list and nothing has to be put
/// where Ralrorex expects it to live.
/// </summary>
public partial class ModelLibraryPage : UserControl, IRefreshable
{
    /// <summary>
    /// Non-null exactly while a download runs; Fetch reads its token, so it must be set before
    /// Fetch is called.
    /// </summary>
    private CancellationTokenSource? _download;

    public ModelLibraryPage()
    {
        InitializeComponent();
        Unloaded += (_, _) => ModelLibrary.Changed -= OnChanged;
        Loaded += (_, _) =>
        {
            // Removing first keeps a single subscription when the page is loaded again, so one
            // change never triggers two refreshes.
            ModelLibrary.Changed -= OnChanged;
            ModelLibrary.Changed += OnChanged;
        };
    }

    public void Refresh()
    {
        var all = RalrorexModels.Library().All();
        // Singular only for exactly one; zero reads "0 models".
        CountText.Text = all.Count == 1 ? "1 model" : $"{all.Count} models";
        ModelList.ItemsSource = all.Select(m => new Item(m, UsedBy(m))).ToList();
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the page's dispatcher, so the controls are updated from their
    /// own thread whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>What already uses the file, so deleting or removing it from the list is obvious.</summary>
    private static string UsedBy(LibraryModel model)
    {
        var used = new List<string>();
        // Only running modules are checked, so a file used by a stopped module shows no "In use"
        // note.
        if (FlowModule.IsRunning)
        {
            var flow = FlowModule.Host.Settings;
            if (IsThisModel(flow.Speech.ModelPath)) used.Add("Talk Flow speech");
            if (flow.Ai.Provider == Ralrorex.Flow.Core.Settings.AiProvider.Local && IsThisModel(flow.Ai.LocalModelPath)) used.Add("Talk Flow AI");
        }
        if (SnapModule.IsRunning && IsThisModel(SnapModule.Host.Settings.Vision.ModelPath)) used.Add("Snap");
        // Write counts only when it uses a custom path; its other model sources are not matched
        // against library files.
        if (WriteModule.IsRunning && WriteModule.Settings.ModelSource == Ralrorex.Write.Core.WriteModelSource.CustomPath
            && IsThisModel(WriteModule.Settings.ModelPath)) used.Add("Write, Letters, Calls");
        return used.Count == 0 ? string.Empty : "In use: " + string.Join(", ", used);

        // GetFullPath throws on an empty path, hence the guard; the setting is normalised, while
        // model.Path is compared as stored, ignoring case.
        bool IsThisModel(string path)
            => !string.IsNullOrEmpty(path)
               && string.Equals(Path.GetFullPath(path), model.Path, StringComparison.OrdinalIgnoreCase);
    }

    private void OnAddFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("Choose a model file"),
            Filter = "AI models (*.gguf;*.bin)|*.gguf;*.bin|All files (*.*)|*.*",
            InitialDirectory = RalrorexApp.Paths.ModelsDir
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) Add(dialog.FileName);
    }

    private bool Add(string path, string? name = null, string? sourceUrl = null, string? projector = null)
    {
        var (kind, projectorPath, problem) = ModelLibrary.Detect(path);
        if (problem != null)
        {
            RalrorexDialog.Show(Window.GetWindow(this), problem, "Model library",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // A projector passed in from a download wins over the one Detect found, and any projector
        // turns the entry into a vision model whatever kind was detected.
        projector ??= projectorPath;
        if (projector != null) kind = LibraryModelKind.Vision;
        try
        {
            var model = RalrorexModels.Library().Add(path, kind, name, projector, sourceUrl);
            // The kind picks which pages the confirmation points the user to.
            var where = kind switch
            {
                LibraryModelKind.Speech => "Talk Flow → Speech model",
                LibraryModelKind.Vision => "Snap → Vision models, or as a text model in Talk Flow → AI model and Write → Writing tools",
                _ => "Talk Flow → AI model or Write → Writing tools (Letters and Calls follow Write)"
            };
            DownloadText.Text = $"Added \"{model.Name}\" ({model.KindText}). Use it under {where}.";
            Refresh();
            return true;
        }
        catch (Exception ex)
        {
            RalrorexDialog.Show(Window.GetWindow(this), "The model could not be added: " + ex.Message,
                "Model library", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // A second click while downloading only cancels; the running call then reaches its
        // OperationCanceledException branch and its finally resets the button.
        if (_download != null)
        {
            _download.Cancel();
            return;
        }

        // DirectUrl returns null for text it does not accept as a model file link, and nothing is
        // downloaded.
        var url = ModelDownload.DirectUrl(UrlBox.Text);
        if (url == null)
        {
            DownloadText.Text = UiText.T("Paste the link of a .gguf or ggml-*.bin file (on Hugging Face: open the file, then copy the address).");
            return;
        }
        string? projectorUrl = null;
        if (!string.IsNullOrWhiteSpace(ProjectorUrlBox.Text))
        {
            projectorUrl = ModelDownload.DirectUrl(ProjectorUrlBox.Text);
            if (projectorUrl == null)
            {
                DownloadText.Text = UiText.T("The projector link is not a .gguf file link.");
                return;
            }
        }

        var library = RalrorexModels.Library();
        // Model and projector go into one folder under CustomDir named after the model file, so a
        // link ending in foo-Q4.gguf downloads into CustomDir/foo-Q4.
        var folder = Path.Combine(library.CustomDir,
            Path.GetFileNameWithoutExtension(ModelDownload.FileName(url)));

        _download = new CancellationTokenSource();
        DownloadButton.Content = UiText.T("Cancel");
        DownloadProgress.Visibility = Visibility.Visible;
        try
        {
            var path = await Fetch(url, folder, "model");
            // The projector is fetched only after the model finished; a failed or cancelled model
            // download skips it.
            var projector = projectorUrl == null ? null : await Fetch(projectorUrl, folder, "projector");
            // The boxes are cleared only when the file was accepted into the library, so a
            // rejected download leaves the links in place to try again.
            if (Add(path, NameBox.Text, url, projector))
            {
                UrlBox.Clear();
                ProjectorUrlBox.Clear();
                NameBox.Clear();
            }
        }
        catch (OperationCanceledException)
        {
            DownloadText.Text = UiText.T("Download stopped. Click Download again to continue where it stopped.");
        }
        catch (Exception ex)
        {
            Log.Error("Model download failed", ex);
            DownloadText.Text = "The download failed: " + ex.Message;
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the button text and progress
            // bar always return to idle.
            _download.Dispose();
            _download = null;
            DownloadButton.Content = UiText.T("Download and add");
            DownloadProgress.Visibility = Visibility.Collapsed;
        }
    }

    private async Task<string> Fetch(string url, string folder, string what)
    {
        var name = ModelDownload.FileName(url);
        // Progress captures the UI thread's context when created here, so this handler runs on
        // that thread although the download itself runs inside Task.Run.
        var progress = new Progress<(long done, long total)>(p =>
        {
            // The value is a fraction from 0 to 1; with an unknown total (0) it stays at 0. For
            // 500,000,000 of 2,000,000,000 bytes it is 0.25 and the text reads "500 of 2,000 MB".
            DownloadProgress.Value = p.total > 0 ? (double)p.done / p.total : 0;
            DownloadText.Text = p.total > 0
                ? $"Downloading the {what} {name}: {p.done / 1e6:N0} of {p.total / 1e6:N0} MB"
                : $"Downloading the {what} {name}: {p.done / 1e6:N0} MB";
        });
        return await Task.Run(() => ModelDownload.DownloadAsync(url, folder, progress, _download!.Token));
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's LibraryModel; removing it only drops the entry, not
        // the file.
        if ((sender as Button)?.Tag is not LibraryModel model) return;
        if (RalrorexDialog.Show(Window.GetWindow(this),
                "Remove \"" + model.Name + "\" from the list?\nThe file stays on your computer.",
                "Model library", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            RalrorexModels.Library().Remove(model);
    }

    private void OnShow(object sender, RoutedEventArgs e)
    {
        // explorer.exe with /select opens the containing folder with the file highlighted; nothing
        // happens when the file is gone.
        if ((sender as Button)?.Tag is LibraryModel model && File.Exists(model.Path))
            Process.Start("explorer.exe", "/select,\"" + model.Path + "\"");
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(RalrorexApp.Paths.ModelsDir);
        Process.Start(new ProcessStartInfo(RalrorexApp.Paths.ModelsDir) { UseShellExecute = true });
    }

    /// <summary>What a row shows.</summary>
    private sealed class Item
    {
        public Item(LibraryModel model, string usedBy) { Model = model; UsedBy = usedBy; }
        public LibraryModel Model { get; }
        public string UsedBy { get; }
        /// <summary>
        /// Only files the user added can be removed from the list; Ralrorex's own downloads show no
        /// Remove button.
        /// </summary>
        public System.Windows.Visibility RemoveVisibility
            => Model.UserAdded ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Parts are appended only when they apply, for example "1.2 GB · added by you · projector:
        /// mmproj.gguf · the file is missing".
        /// </summary>
        public string Details
            => Model.SizeText + " · " + (Model.UserAdded ? "added by you" : "downloaded in Ralrorex")
               + (Model.Kind == LibraryModelKind.Vision && Model.ProjectorPath != null
                   ? " · projector: " + Path.GetFileName(Model.ProjectorPath) : string.Empty)
               + (Model.Exists ? string.Empty : " · the file is missing");
    }
}
