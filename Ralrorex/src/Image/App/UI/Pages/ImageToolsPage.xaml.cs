/*
 * Lets the user bring in a picture by file dialog, clipboard, drag and drop or a hand-off from
 * another section, run an upscaling or background-removal model on it, and save or copy the
 * result. Pictures are held as Bgra pixel buffers and converted to and from WPF bitmaps by Decode,
 * FromBitmap and ToBitmap. Both tools go through RunAsync, which requires a source, downloads the
 * model through its ModelRow if it is not installed, runs the work on a worker thread inside
 * ImageModule.Busy(), and then makes the result the new source so tools can be chained. The
 * PendingChanged subscription follows the page's Loaded and Unloaded events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Ralrorex.Image.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Brushes = System.Windows.Media.Brushes;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Ralrorex.Image.App.UI.Pages;

/// <summary>
/// The hub: drop a picture, then make it larger or cut its background out.
/// </summary>
public partial class ImageToolsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Kept lowercase because IsPicture lowercases the extension before matching, so "Photo.JPG" is
    /// accepted; OnOpen also builds its dialog filter from this list.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic"];

    private readonly List<ModelRow> _models;
    /// <summary>
    /// _source is what the next tool reads and is replaced by each result; _result is what Save and
    /// Copy write out.
    /// </summary>
    private Bgra? _source, _result;
    /// <summary>
    /// Null for pasted or handed-off pictures, which decides both the folder and the file name
    /// OnSave suggests.
    /// </summary>
    private string? _sourcePath;
    /// <summary>
    /// Appended to the suggested file name, such as "(4x)" or "(no background)".
    /// </summary>
    private string _resultSuffix = string.Empty;
    /// <summary>
    /// Replaced on every run; OnCancel cancels whichever run started last.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ImageToolsPage()
    {
        InitializeComponent();
        Root.DataContext = ImageModule.Settings;
        // RunAsync finds a model's row with First, so every model it runs needs a row in this
        // list.
        _models = ImageModels.All.Select(m => new ModelRow(m)).ToList();
        ModelList.ItemsSource = _models;
        // Attached on every Loaded, since the shell shows the same page again after Unloaded.
        Loaded += (_, _) =>
        {
            // Removing first keeps the handler from being attached twice if Loaded fires again
            // without an Unloaded in between.
            ImageModule.PendingChanged -= OnPending;
            ImageModule.PendingChanged += OnPending;
        };
        Unloaded += (_, _) => ImageModule.PendingChanged -= OnPending;
    }

    public void Refresh()
    {
        foreach (var row in _models) row.Update();
        // Also takes a hand-off that was raised while the page was unloaded and therefore not
        // subscribed.
        TakePending();
    }

    /// <summary>An image another section handed off. The event may be raised off the UI thread.</summary>
    private void OnPending() => Dispatcher.BeginInvoke(TakePending);

    private void TakePending()
    {
        if (ImageModule.Pending is not { } pending) return;
        // Cleared before decoding, so a hand-off is taken once even when both the event and
        // Refresh reach it.
        ImageModule.Pending = null;
        SetSource(Decode(pending), null);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Produces "*.png;*.jpg;…", used for both the label and the pattern of the filter.
        var filter = string.Join(";", Extensions.Select(x => "*" + x));
        var dialog = new OpenFileDialog { Title = UiText.T("Choose a picture"), Filter = $"Pictures ({filter})|{filter}" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) Load(dialog.FileName);
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        try
        {
            // A bitmap on the clipboard wins; otherwise the first copied file with a picture
            // extension is loaded and the other files are ignored.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image) SetSource(FromBitmap(image), null);
            else if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsPicture) is { } path) Load(path);
            else StatusText.Text = UiText.T("There is no picture in the clipboard.");
        }
        catch (Exception ex) { StatusText.Text = "Pasting failed: " + ex.Message; }
    }

    // Files can be dropped onto the whole page — a small target is awkward in a window.
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered for any file drop; OnDrop then filters by extension, so a drop without a
        // picture does nothing.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.FirstOrDefault(IsPicture) is { } path) Load(path);
    }

    /// <summary>
    /// GetExtension includes the dot, which matches the form of the Extensions entries.
    /// </summary>
    private static bool IsPicture(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private void Load(string path)
    {
        // The path is kept so saving later defaults to the same folder and name.
        try { SetSource(Decode(File.ReadAllBytes(path)), path); }
        catch (Exception ex) { StatusText.Text = "This picture could not be opened: " + ex.Message; }
    }

    private void SetSource(Bgra image, string? path)
    {
        _source = image;
        _sourcePath = path;
        SourceImage.Source = ToBitmap(image);
        DropText.Visibility = Visibility.Collapsed;
        // Reads for example "1920 × 1080  ·  cat.png", or just the size when there is no path.
        SourceInfo.Text = $"{image.Width} × {image.Height}" + (path is null ? string.Empty : "  ·  " + Path.GetFileName(path));
        StatusText.Text = string.Empty;
    }

    private async void OnUpscale(object? sender, RoutedEventArgs e)
    {
        var info = ImageModule.Settings.BestQuality ? ImageModels.UpscaleBest : ImageModels.UpscaleFast;
        var factor = ImageModule.Settings.Factor;
        // The long cast keeps the pixel count from overflowing int. 4000×3000 at 4× is 192 million
        // pixels and passes; 8000×6000 at 4× is 768 million and is refused. Without a source the
        // check is skipped and RunAsync reports it.
        if (_source is { } source && (long)source.Width * source.Height * factor * factor > 400_000_000L)
        {
            StatusText.Text = $"The result would be {source.Width * factor} × {source.Height * factor} pixels — too big. Choose 2× or a smaller picture.";
            return;
        }
        await RunAsync(info, $"({factor}x)", (source, model, progress, ct) =>
            Upscaler.Upscale(source, model, info.Tile, factor, progress, ct));
    }

    private async void OnRemoveBackground(object? sender, RoutedEventArgs e)
    {
        // Read on the UI thread before the work moves to a worker thread.
        var white = ImageModule.Settings.WhiteBackground;
        await RunAsync(ImageModels.Background, "(no background)", (source, model, _, _) =>
        {
            var cut = BackgroundRemover.Remove(source, model);
            if (!white) return cut;

            // Composite onto white.
            for (var i = 0; i < cut.Pixels.Length; i += 4)
            {
                var alpha = cut.Pixels[i + 3] / 255.0;
                // Blends each colour channel over white as c·a + 255·(1−a); a channel of 100 at
                // alpha 128 gives about 50.2 + 127.0, rounded to 177, and alpha 0 gives pure
                // white.
                for (var channel = 0; channel < 3; channel++)
                    cut.Pixels[i + channel] = (byte)Math.Round(cut.Pixels[i + channel] * alpha + 255 * (1 - alpha));
                // Every pixel is opaque once blended.
                cut.Pixels[i + 3] = 255;
            }
            return cut;
        });
    }

    private async Task RunAsync(ImageModelInfo info, string suffix, Func<Bgra, IImageModel, IProgress<double>, CancellationToken, Bgra> work)
    {
        if (_source is not { } source)
        {
            StatusText.Text = UiText.T("Open, drop or paste a picture first.");
            return;
        }

        if (!ImageModule.IsInstalled(info))
        {
            // Downloaded the first time it is actually needed.
            var row = _models.First(m => m.Info == info);
            StatusText.Text = $"Downloading {info.Name} first ({row.SizeText})…";
            // Returns false if that row is already downloading or the download fails; the row's
            // Error then holds the reason.
            if (!await row.DownloadAsync())
            {
                StatusText.Text = "The model is needed for this. " + row.Error;
                return;
            }
        }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        // Created on the UI thread, so reports from the worker are posted back there; the first
        // report ends the indeterminate animation.
        var progress = new Progress<double>(p => { Progress.IsIndeterminate = false; Progress.Value = p; });
        // Started after any download, so the reported time covers only the model's work.
        var sw = Stopwatch.StartNew();

        try
        {
            StatusText.Text = "Working with " + info.Name + "…";
            // Runs off the UI thread; the model is fetched and used inside the Busy() scope, and
            // its Device is returned with the result for the status line.
            var (result, device) = await Task.Run(() =>
            {
                using var _ = ImageModule.Busy();
                var model = ImageModule.Model(info);
                return (work(source, model, progress, _cts.Token), model.Device);
            });

            _result = result;
            _resultSuffix = suffix;
            ResultImage.Source = ToBitmap(result);
            ResultInfo.Text = $"{result.Width} × {result.Height}";
            // This is how long the AI part took.
            StatusText.Text = $"Done in {sw.Elapsed.TotalSeconds:0.0} s on the {device}.";
            SaveButton.IsEnabled = CopyButton.IsEnabled = true;

            // The result can be processed again — cutting a background off an upscaled picture.
            _source = result;
            SourceImage.Source = ResultImage.Source;
            SourceInfo.Text = $"{result.Width} × {result.Height}  ·  result";
        }
        catch (OperationCanceledException) { StatusText.Text = "Cancelled."; }
        catch (Exception ex)
        {
            Log.Error("Image AI failed", ex);
            StatusText.Text = "It did not work: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        UpscaleButton.IsEnabled = BackgroundButton.IsEnabled = !busy;
        Progress.Visibility = CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Indeterminate until the work reports its first progress value.
        Progress.IsIndeterminate = busy;
    }

    /// <summary>
    /// Does nothing before the first run has started.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        // Saved next to the opened file when there is one, otherwise under Pictures\Ralrorex; pasted
        // and handed-off pictures have no path.
        var folder = _sourcePath is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ralrorex")
            : Path.GetDirectoryName(_sourcePath)!;
        try
        {
            Directory.CreateDirectory(folder);

            // Uses the source name, or a time-stamped name for pictures without a path, plus the
            // suffix, for example "cat (4x).png".
            var name = (_sourcePath is null ? $"Ralrorex {DateTime.Now:yyyy-MM-dd HH-mm-ss}" : Path.GetFileNameWithoutExtension(_sourcePath)) + " " + _resultSuffix + ".png";
            var dialog = new SaveFileDialog { Title = UiText.T("Save the picture"), Filter = "PNG (*.png)|*.png", FileName = name, InitialDirectory = folder };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ToBitmap(_result)));
            // PNG keeps the alpha channel, unlike many clipboard targets.
            using (var stream = File.Create(dialog.FileName)) encoder.Save(stream);
            StatusText.Text = "Saved: " + dialog.FileName;
        }
        catch (Exception ex) { StatusText.Text = "Saving failed: " + ex.Message; }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        // Some apps drop the alpha channel when pasting; say so rather than silently losing it.
        try { Clipboard.SetImage(ToBitmap(_result)); StatusText.Text = UiText.T("Copied. (Some apps lose transparency when pasting; save as PNG to keep it.)"); }
        catch (Exception ex) { StatusText.Text = "Copying failed: " + ex.Message; }
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // Each Download button in the model list carries its row in Tag.
        if (sender is Button { Tag: ModelRow row }) await row.DownloadAsync();
    }

    private static Bgra Decode(byte[] bytes)
    {
        // OnLoad reads all pixels now, so the stream is not needed afterwards; only the first
        // frame of multi-frame files is used.
        var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        return FromBitmap(frame);
    }

    private static Bgra FromBitmap(System.Windows.Media.Imaging.BitmapSource source)
    {
        // Converts any source format to Bgra32, four bytes per pixel with alpha last, which the
        // background loop's i + 3 indexing relies on.
        var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var raw = new Bgra(converted.PixelWidth, converted.PixelHeight);
        converted.CopyPixels(raw.Pixels, raw.Stride, 0);
        return raw;
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmap(Bgra image)
    {
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, image.Pixels, image.Stride);
        // Frozen bitmaps are immutable and can be used from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>One downloadable model, for the advanced list.</summary>
    private sealed class ModelRow(ImageModelInfo info) : ObservableObject
    {
        public ImageModelInfo Info { get; } = info;
        /// <summary>
        /// Decimal units with integer division: 2,500,000 bytes shows "2 MB" and 850,000 shows "850
        /// KB".
        /// </summary>
        public string SizeText => info.ApproxBytes < 1_000_000 ? $"{info.ApproxBytes / 1_000} KB" : $"{info.ApproxBytes / 1_000_000} MB";
        public string Details => $"{SizeText} · {info.Description} Licence: {info.License}.";
        public string? Error { get; private set; }

        private bool _busy;
        public bool Busy { get => _busy; private set => Set(ref _busy, value); }

        private double _progress;
        public double Progress { get => _progress; private set => Set(ref _progress, value); }

        private string _action = string.Empty;
        public string Action { get => _action; private set => Set(ref _action, value); }

        /// <summary>
        /// Recomputed only when Update raises its change notice.
        /// </summary>
        public bool CanDownload => !Busy && !ImageModule.IsInstalled(info);

        public void Update()
        {
            Action = Busy ? "Downloading…" : ImageModule.IsInstalled(info) ? "Installed" : "Download";
            OnPropertyChanged(nameof(CanDownload));
        }

        public async Task<bool> DownloadAsync()
        {
            // Blocks a second concurrent download of the same model from the list button and
            // RunAsync.
            if (Busy) return false;
            Busy = true;
            Error = null;
            Update();
            try
            {
                // Fraction of bytes done, or 0 while the total is unknown.
                var progress = new Progress<(long Done, long Total)>(p => Progress = p.Total > 0 ? (double)p.Done / p.Total : 0);
                // Task.Run starts the download away from the UI thread; progress still reaches the
                // UI through the Progress created here.
                await Task.Run(() => ImageModule.DownloadAsync(info, progress));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Downloading " + info.Name + " failed", ex);
                Error = "The download failed: " + ex.Message;
                return false;
            }
            finally
            {
                // In finally so a failed download leaves the row usable and shows Download again.
                Busy = false;
                Update();
            }
        }
    }
}
