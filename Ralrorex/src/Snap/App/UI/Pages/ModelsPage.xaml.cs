/*
 * Lists the catalogue's vision models as cards that download, cancel, delete and activate their
 * files, and lets the user pick a browsed file, a library entry or an online model instead. Each
 * ModelCard wraps one catalogue entry and derives its button label and state text from Busy,
 * IsDownloaded and IsActive. Choosing any source writes OnlineModel, ModelPath or ProjectorPath
 * into the shared vision settings and then calls Refresh. Refresh rereads those settings to mark
 * the active card and update the status, the path text and the library. The page switches settings
 * to a catalogue model only after its card's DownloadAsync returns true.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Models;
using Ralrorex.Snap.Engines;
using DownloadProgress = Ralrorex.Flow.Core.Models.DownloadProgress;

namespace Ralrorex.Snap.App.UI.Pages;

/// <summary>
/// One downloadable vision model, as the page shows it: size, progress, Download/Use.
/// </summary>
public sealed class ModelCard : ObservableObject
{
    private string _state = string.Empty;
    private double _progress;
    private bool _busy;
    /// <summary>
    /// Exists only while a download runs, so a second DownloadAsync call while Busy can cancel the
    /// running download.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ModelCard(VisionModel model)
    {
        Model = model;
        UpdateState();
    }

    public VisionModel Model { get; }
    public string Name => Model.Name + (Model.Recommended ? "  ★ recommended for 8 GB GPUs" : string.Empty);
    public string Details => $"{Model.SizeText} · {Model.Description} · Licence: {Model.License}";
    /// <summary>
    /// Asks ModelDownloader on every read rather than caching a flag, so a deletion shows up at the
    /// next refresh.
    /// </summary>
    public bool IsDownloaded => ModelDownloader.IsDownloaded(Model, AppHost.Current.Paths);

    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string State { get => _state; private set => Set(ref _state, value); }
    public bool Busy
    {
        get => _busy;
        private set => Set(ref _busy, value);
    }

    public bool CanDelete => IsDownloaded && !Busy;

    private bool _isActive;
    /// <summary>
    /// Set returns true only when the value changes, so assigning the same value skips UpdateState.
    /// </summary>
    public bool IsActive { get => _isActive; set { if (Set(ref _isActive, value)) UpdateState(); } }

    /// <summary>
    /// While Busy the button cancels; otherwise a downloaded card reads "In use" or "Use", and a
    /// missing one reads "Download". For example, an idle card that is downloaded but not active
    /// shows "Use".
    /// </summary>
    public string ActionText => !Busy ? IsDownloaded ? IsActive ? "In use" : "Use" : "Download" : "Cancel";

    /// <summary>
    /// The same button starts and cancels. The result is true only when the files were already
    /// present or the download completed, which tells the caller to switch settings; it is false on
    /// cancel, on failure, or when this call only cancelled.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        if (Busy)
        {
            _cts?.Cancel();
            return false;
        }

        if (IsDownloaded)
            return true;

        _cts = new CancellationTokenSource();
        Busy = true;
        // ActionText and CanDelete are computed, and the Busy setter does not raise them, so
        // Changed makes the button flip to Cancel.
        Changed();

        try
        {
            var progress = new Progress<DownloadProgress>(p =>
            {
                // Fraction is scaled by 100 for the bar, so a Fraction of 0.25 shows 25.
                Progress = p.Fraction * 100;
                // Dividing by 1e9 gives decimal gigabytes: 1,500,000,000 of 4,000,000,000 bytes
                // shows "1.50 / 4.00 GB".
                State = $"Downloading… {p.Received / 1e9:0.00} / {p.Total / 1e9:0.00} GB";
            });
            await ModelDownloader.DownloadAsync(Model, AppHost.Current.Paths, progress, _cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            State = "Paused — click Download to resume";
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Model download failed", ex);
            State = "Download failed: " + ex.Message;
            return false;
        }
        finally
        {
            Busy = false;
            _cts.Dispose();
            _cts = null;
            // Only a completed download resets the state text; after a cancel or failure the
            // message set in the catch stays visible.
            if (IsDownloaded)
                UpdateState();

            Changed();
        }
    }

    public void UpdateState()
    {
        // Precedence runs active, then downloaded, then partial files, else blank, and Progress
        // snaps to 100 or 0.
        State = IsActive ? "In use"
            : IsDownloaded ? "Downloaded"
            : ModelDownloader.HasPartialDownload(Model, AppHost.Current.Paths) ? "Partly downloaded"
            : string.Empty;
        Progress = IsDownloaded ? 100 : 0;
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(CanDelete));
    }
}

/// <summary>
/// Text reading (AI or Windows) and where the AI answers on screen-shaped questions comes from:
/// the built-in catalogue, an online model, or a model already on this computer.
/// </summary>
public partial class ModelsPage : UserControl, IRefreshable
{
    private readonly List<ModelCard> _cards;

    public ModelsPage()
    {
        InitializeComponent();
        Root.DataContext = AppHost.Current.Settings;

        OnlineBox.Chosen += reference =>
        {
            AppHost.Current.Settings.Vision.OnlineModel = reference;
            Refresh();
        };

        // Cards are built once per page and updated in place by Refresh.
        _cards = ModelCatalog.Vision.Select(m => new ModelCard(m)).ToList();
        Catalog.ItemsSource = _cards;

        Library.Use += model =>
        {
            AppHost.Current.Settings.Vision.ModelPath = model.Path;
            // A library model without a projector stores an empty path, not null.
            AppHost.Current.Settings.Vision.ProjectorPath = model.ProjectorPath ?? string.Empty;
            Refresh();
        };
    }

    private void OnLocal(object sender, RoutedEventArgs e)
    {
        AppHost.Current.Settings.Vision.OnlineModel = string.Empty;
        Refresh();
    }

    public void Refresh()
    {
        var vision = AppHost.Current.Settings.Vision;
        StatusText.Text = AppHost.Current.Vision.Status;

        // An empty OnlineModel means none is chosen and reaches the box as null.
        OnlineBox.Reference = vision.OnlineModel.Length > 0 ? vision.OnlineModel : null;
        Library.ActivePath = vision.ModelPath;
        Library.Refresh();

        PathsText.Text = vision.IsReady
            ? vision.ModelPath + "\n" + vision.ProjectorPath
            : "Models folder: " + AppHost.Current.Paths.VisionModelsDir;

        foreach (var card in _cards)
        {
            // A card is active only when settings are ready and its main path matches, ignoring
            // case, so "C:\..." and "c:\..." count as the same file.
            card.IsActive = vision.IsReady && string.Equals(vision.ModelPath,
                ModelDownloader.MainPath(card.Model, AppHost.Current.Paths),
                StringComparison.OrdinalIgnoreCase);
            card.UpdateState();
        }
    }

    private async void OnModelAction(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ModelCard card)
            return;

        // Settings change only for a model whose files are present.
        if (!await card.DownloadAsync())
            return;

        var paths = AppHost.Current.Paths;
        AppHost.Current.Settings.Vision.ModelPath = ModelDownloader.MainPath(card.Model, paths);
        AppHost.Current.Settings.Vision.ProjectorPath = ModelDownloader.ProjectorPath(card.Model, paths);
        Refresh();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ModelCard card)
            return;

        if (RalrorexDialog.Show(Window.GetWindow(this),
                $"Delete {card.Model.Name} ({card.Model.SizeText}) from this computer?\nOther Ralrorex apps using it would need to download it again.",
                "Ralrorex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The active model is unloaded and its paths cleared before deleting, so settings never
        // point at removed files.
        if (card.IsActive)
        {
            AppHost.Current.Vision.Unload();
            AppHost.Current.Settings.Vision.ModelPath = string.Empty;
            AppHost.Current.Settings.Vision.ProjectorPath = string.Empty;
        }

        try
        {
            ModelDownloader.Delete(card.Model, AppHost.Current.Paths);
        }
        catch (IOException ex)
        {
            RalrorexDialog.Show(Window.GetWindow(this), "Could not delete the files: " + ex.Message,
                "Ralrorex", MessageBoxButton.OK, MessageBoxImage.None);
        }

        // This also runs after an IOException was reported, so the cards show what is left on
        // disk.
        Refresh();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var model = new OpenFileDialog
        {
            Title = "1/2 — Choose the vision model (.gguf)",
            Filter = "GGUF model (*.gguf)|*.gguf",
        };
        if (model.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // Opens in the model's folder; cancelling either dialog leaves settings unchanged.
        var projector = new OpenFileDialog
        {
            Title = "2/2 — Choose its projector (mmproj-*.gguf)",
            Filter = "Projector (mmproj*.gguf)|mmproj*.gguf|GGUF (*.gguf)|*.gguf",
            InitialDirectory = Path.GetDirectoryName(model.FileName),
        };
        if (projector.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // Both paths are written only once both files have been chosen.
        AppHost.Current.Settings.Vision.ModelPath = model.FileName;
        AppHost.Current.Settings.Vision.ProjectorPath = projector.FileName;

        // Remember the chosen weights so the model library lists them too.
        RalrorexModels.Remember(model.FileName, Ralrorex.Shared.Models.LibraryModelKind.Vision, projector.FileName);
        Refresh();
    }
}
