/*
 * Lists catalog speech models as ModelCard items, dictation engines as DictationChoice items and a
 * library of remembered model files, and stores whichever one the user picks in the speech
 * settings. A ModelCard keeps one model's download state. Its button either starts a download or
 * cancels the running one through its CancellationTokenSource. It exposes progress, state text and
 * button label as bindable properties. SpeechPage.Refresh pushes the active model path into every
 * card and the library. Use is reached from downloads, browsing and the library; it saves a path
 * and refreshes.
 */
using System.IO;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Models;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Engines;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;
using Ralrorex.Shared.Models;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>One catalog model plus its download state.</summary>
public sealed class ModelCard : ObservableObject
{
    private double _progress;
    private string _state = string.Empty;
    private bool _busy, _isActive;
    /// <summary>
    /// Non-null only while a download runs; a click on the busy card cancels through it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ModelCard(CatalogModel model)
    {
        Model = model;
        UpdateState();
    }

    public CatalogModel Model { get; }
    public string Name => Model.Name + (Model.Recommended ? "  ★ recommended" : string.Empty);
    public string Details => Model.SizeText + " · " + Model.Description;
    /// <summary>
    /// Path and IsDownloaded are computed by ModelDownloader on every read; nothing is cached here.
    /// </summary>
    public string Path => ModelDownloader.TargetPath(Model, AppHost.Current.Paths);
    public bool IsDownloaded => ModelDownloader.IsDownloaded(Model, AppHost.Current.Paths);
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string State { get => _state; private set => Set(ref _state, value); }
    public bool Busy { get => _busy; private set => Set(ref _busy, value); }
    public bool IsActive
    {
        get { return _isActive; }
        // UpdateState runs only when the value actually changes, which is why Refresh also calls
        // it directly.
        set { if (Set(ref _isActive, value)) UpdateState(); }
    }
    /// <summary>
    /// Busy wins, then a missing file, then active; e.g. a downloaded card that is not active shows
    /// "Use".
    /// </summary>
    public string ActionText => Busy ? "Cancel" : !IsDownloaded ? "Download" : IsActive ? "In use" : "Use";

    /// <summary>Downloads the file, resuming where a previous attempt stopped. Returns the ready path.</summary>
    public async Task<string?> DownloadAsync()
    {
        // A click while busy only signals cancellation to the running call and returns null
        // itself.
        if (Busy)
        {
            _cts?.Cancel();
            return null;
        }
        // A file already on disk is returned without downloading, which is how "Use" works for a
        // downloaded card.
        if (IsDownloaded)
        {
            return Path;
        }

        _cts = new CancellationTokenSource();
        Busy = true;
        // ActionText has no setter, so its change is announced by hand to turn the button into
        // Cancel.
        OnPropertyChanged(nameof(ActionText));
        try
        {
            var progress = new Progress<DownloadProgress>(p =>
            {
                // The fraction becomes a 0–100 percentage, and byte counts show as whole megabytes
                // of 1,000,000 bytes; e.g. 512,400,000 of 1,624,000,000 reads "512 / 1624 MB".
                Progress = p.Fraction * 100;
                State = $"Downloading… {p.Received / 1_000_000.0:0} / {p.Total / 1_000_000.0:0} MB";
            });
            return await ModelDownloader.DownloadAsync(Model, AppHost.Current.Paths, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            State = "Paused — click Download to resume";
            return null;
        }
        catch (Exception ex)
        {
            // Failures are logged and shown on the card; returning null keeps the caller from
            // switching models.
            Log.Error("Model download failed", ex);
            State = "Download failed: " + ex.Message;
            return null;
        }
        finally
        {
            Busy = false;
            _cts.Dispose();
            _cts = null;
            // State is reset only for a complete file, so the paused or failed text set in a catch
            // stays visible.
            if (IsDownloaded)
            {
                UpdateState();
            }
            OnPropertyChanged(nameof(ActionText));
        }
    }

    public void UpdateState()
    {
        // State checks active, then downloaded, then a ".part" file beside the target, else empty;
        // progress is only ever full or zero here.
        State = IsActive ? "In use" : IsDownloaded ? "Downloaded" : File.Exists(Path + ".part") ? "Partly downloaded" : string.Empty;
        Progress = IsDownloaded ? 100 : 0;
        OnPropertyChanged(nameof(ActionText));
    }
}

/// <summary>The Speech page: download speech models, or import a Whisper file.</summary>
public partial class SpeechPage : UserControl, IRefreshable
{
    private readonly List<ModelCard> _cards;
    private readonly List<DictationChoice> _engines;

    public SpeechPage()
    {
        InitializeComponent();
        Options.DataContext = AppHost.Current.Settings;

        // Cards and choices are built once from the catalogs; Refresh only updates their state.
        _cards = ModelCatalog.Whisper.Select(m => new ModelCard(m)).ToList();
        Catalog.ItemsSource = _cards;

        _engines = DictationModels.All.Select(m => new DictationChoice(m)).ToList();
        Engines.ItemsSource = _engines;

        // A library pick goes through the same Use path as downloads and browsing.
        Library.Use += model => Use(model.Path);
    }

    public void Refresh()
    {
        string active = AppHost.Current.Settings.Speech.ModelPath;
        PathBox.Text = string.IsNullOrEmpty(active) ? "No model selected" : active;
        StatusText.Text = AppHost.Current.Dictation.Status;
        foreach (DictationChoice choice in _engines)
        {
            choice.UpdateState();
        }
        Library.ActivePath = active;
        Library.Refresh();
        foreach (ModelCard card in _cards)
        {
            // The comparison ignores case, and a card counts as active only while the file still
            // exists.
            card.IsActive = string.Equals(card.Path, active, StringComparison.OrdinalIgnoreCase) && File.Exists(active);
            // Called again because the IsActive setter refreshes state only on a change, and files
            // on disk may have changed since.
            card.UpdateState();
        }
    }

    private async void OnModelAction(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ModelCard card)
        {
            return;
        }
        string? path = await card.DownloadAsync();
        // Null covers a cancel click, a cancelled or failed download, so only a finished path
        // becomes the active model.
        if (path is not null)
        {
            Use(path);
        }
    }

    private async void OnEngineAction(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not DictationChoice choice)
        {
            return;
        }
        if (await choice.ChooseAsync())
        {
            // Switching engine forces the next dictation to load it.
            AppHost host = AppHost.Current;
            // The loaded engine is unloaded only when the choice differs from the stored one,
            // before the new id is saved.
            if (host.Settings.Speech.DictationModel != choice.Model.Id)
            {
                host.Dictation.Unload();
                host.Settings.Speech.DictationModel = choice.Model.Id;
            }
            Refresh();
        }
    }

    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("Choose a Whisper model (ggml .bin)"),
            Filter = "Whisper models (*.bin)|*.bin|All files (*.*)|*.*",
            InitialDirectory = AppHost.Current.Paths.WhisperModelsDir,
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) is true)
        {
            // The imported file is remembered for the library before it becomes the active model.
            RalrorexModels.Remember(dialog.FileName, LibraryModelKind.Speech);
            Use(dialog.FileName);
        }
    }

    private void Use(string path)
    {
        // Storing the path makes it the active model; Refresh then updates the cards, library and
        // path box to match.
        AppHost.Current.Settings.Speech.ModelPath = path;
        Refresh();
    }
}
