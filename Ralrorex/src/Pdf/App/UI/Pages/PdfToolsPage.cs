/*
 * Lets the user run PDF and picture tools over one shared file list: merge, split, page edits,
 * pictures to PDF, searchable scans, compression and signing. The checked tool button decides
 * Current, and UpdateTool relabels the page and prunes the list to the files that tool takes. Run
 * and the page-action buttons hand a per-tool async method to RunAsync, which owns the busy state,
 * error display and the result path kept in _result for the open and show buttons. Settings are
 * read from PdfModule.Settings both through Root's data context and directly in the tool methods.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Pdf.App.Services;
using Ralrorex.Pdf.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;

namespace Ralrorex.Pdf.App.UI.Pages;

/// <summary>The PDF tools, and the ones that work on pictures and scans too: merge, split, pages, pictures,
/// make a scan searchable, compress, and sign.</summary>
public partial class PdfToolsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Path of the file the last run produced, or null when that run saved nothing or was
    /// cancelled; the open and show handlers also check that it still exists.
    /// </summary>
    private string? _result;

    public PdfToolsPage()
    {
        InitializeComponent();
        Root.DataContext = PdfModule.Settings;
        // _files is a field initializer, so it is already set here even though it is declared
        // below the constructor.
        FileList.ItemsSource = _files;
        UpdateTool();
    }

    private readonly ObservableCollection<FileItem> _files = [];

    /// <summary>Picture types the PDF tools take instead of a PDF.</summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic"];

    /// <summary>
    /// The first checked button in this order wins, and Merge is the fallback, so MergeTool's own
    /// state is never read.
    /// </summary>
    private Tool Current => SplitTool.IsChecked == true ? Tool.Split
        : PagesTool.IsChecked == true ? Tool.Pages
        : ImagesTool.IsChecked == true ? Tool.Images
        : OcrTool.IsChecked == true ? Tool.Ocr
        : CompressTool.IsChecked == true ? Tool.Compress
        : SignTool.IsChecked == true ? Tool.Sign
        : Tool.Merge;

    /// <summary>
    /// Only these two tools use the whole list; every other tool works on _files[0].
    /// </summary>
    private bool ManyFiles => Current is Tool.Merge or Tool.Images;

    /// <summary>
    /// Pictures are taken by Images and OCR only, so Split, Pages, Compress and Sign stay PDF-only.
    /// </summary>
    private bool AcceptsImages => Current is Tool.Images or Tool.Ocr;

    public void Refresh() { }

    private void OnTool(object sender, RoutedEventArgs e)
    {
        // Before the page has loaded, only MergeTool's event updates the page; UpdateTool also
        // returns early while ToolTitle is unset.
        if (IsLoaded || sender == MergeTool)
        {
            UpdateTool();
        }
    }

    private void UpdateTool()
    {
        // While the XAML is still loading, the named controls may not be assigned yet, so nothing
        // is touched.
        if (ToolTitle is null)
        {
            return;
        }

        // Pages has an empty run label because it uses its own action buttons; the run button is
        // collapsed for it below.
        var (title, hint, run) = Current switch
        {
            Tool.Split => ("Split a PDF", "Every page as its own file, or the page ranges you type. The files are saved next to the original.", "Split"),
            Tool.Pages => ("Keep, delete or rotate pages", "Type the pages, then choose what to do. A new file is saved next to the original; the original stays as it is.", string.Empty),
            Tool.Images => ("Pictures → PDF", "Photos, scans and screenshots, one per page, in the order of the list.", "Make the PDF…"),
            Tool.Ocr => ("Make a scan searchable", "Text in scanned pages and photos becomes searchable and copyable; the pages look exactly the same. Also works with pictures.", "Make searchable"),
            Tool.Compress => ("Compress", "Makes scanned and photo-heavy PDFs much smaller, for e-mail and upload forms with a size limit.", "Compress"),
            Tool.Sign => ("Sign", "Put your signature on a page and save a signed copy.", "Open and sign…"),
            _ => ("Merge PDFs", "Joins the PDFs in the order of the list. Use Up and Down to change the order.", "Merge…"),
        };
        ToolTitle.Text = title;
        ToolHint.Text = hint;
        RunButton.Content = run;
        RunButton.Visibility = run.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpButton.Visibility = DownButton.Visibility = ManyFiles ? Visibility.Visible : Visibility.Collapsed;
        SplitOptions.Visibility = Show(Tool.Split);
        PagesOptions.Visibility = Show(Tool.Pages);
        ImagesOptions.Visibility = Show(Tool.Images);
        OcrOptions.Visibility = Show(Tool.Ocr);
        CompressOptions.Visibility = Show(Tool.Compress);
        SignOptions.Visibility = Show(Tool.Sign);

        // Files of the wrong kind for the chosen tool are left out, so each tool only ever sees what it can use.
        foreach (var file in _files.Where(f => !Accepts(f.Path)).ToList())
        {
            _files.Remove(file);
        }

        // A single-file tool keeps only the first file: three PDFs in Merge become just the first
        // one after switching to Split.
        while (!ManyFiles && _files.Count > 1)
        {
            _files.RemoveAt(_files.Count - 1);
        }

        StatusText.Text = string.Empty;
        ResultButtons.Visibility = Visibility.Collapsed;
        UpdateDropHint();
    }

    private Visibility Show(Tool tool) => Current == tool ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the chosen tool takes this file.</summary>
    private bool Accepts(string path)
    {
        // Lowercasing lets ".PDF" match; a path with no extension gives an empty string and is
        // rejected.
        var extension = Path.GetExtension(path).ToLowerInvariant();

        // Images takes pictures but not PDFs; the other tools always take PDFs and take pictures
        // only when AcceptsImages is true.
        return Current == Tool.Images
            ? ImageExtensions.Contains(extension)
            : extension == ".pdf" || (AcceptsImages && ImageExtensions.Contains(extension));
    }

    private void UpdateDropHint()
    {
        DropHint.Text = _files.Count > 0 ? string.Empty
            : Current == Tool.Images ? "Drop pictures here or click Add."
            : ManyFiles ? "Drop PDF files here or click Add."
            : "Drop a PDF here or click Add.";
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        // Missing files and files of the wrong kind are skipped without a message.
        foreach (var path in paths.Where(File.Exists).Where(Accepts))
        {
            // For a single-file tool each accepted path replaces the one before, so the last
            // accepted path is the one kept.
            if (!ManyFiles)
            {
                _files.Clear();
            }

            _files.Add(new FileItem(path));
        }

        UpdateDropHint();
        StatusText.Text = string.Empty;
        ResultButtons.Visibility = Visibility.Collapsed;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // Builds a pattern such as "*.jpg;*.jpeg;*.png…" that is used for both the label and the
        // match part of the filter.
        var pictures = string.Join(";", ImageExtensions.Select(x => "*" + x));

        // The dialog allows several files only for the multi-file tools, and its filter follows
        // the same rules as Accepts.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.T("Add files"),
            Multiselect = ManyFiles,
            Filter = Current == Tool.Images ? "Pictures (" + pictures + ")|" + pictures
                : AcceptsImages ? "PDF and pictures (*.pdf;" + pictures + ")|*.pdf;" + pictures
                : "PDF (*.pdf)|*.pdf",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            AddFiles(dialog.FileNames);
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is FileItem file)
        {
            _files.Remove(file);
            UpdateDropHint();
        }
    }

    private void OnUp(object sender, RoutedEventArgs e) => Move(-1);

    private void OnDown(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int by)
    {
        var index = FileList.SelectedIndex;

        // Returns when nothing is selected (index -1) or the move would leave the list, for
        // example moving the top item up.
        if (index < 0 || index + by < 0 || index + by >= _files.Count)
        {
            return;
        }

        _files.Move(index, index + by);
        // Keeping the moved item selected lets repeated clicks carry it further.
        FileList.SelectedIndex = index + by;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; other data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // All is true for an empty array, so an empty drop also counts as all pictures.
            var allPictures = files.All(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));

            if (allPictures && !AcceptsImages)
            {
                // Checking ImagesTool runs OnTool and UpdateTool, which prunes the list for Images
                // before the dropped files are added.
                ImagesTool.IsChecked = true;
            }

            AddFiles(files);
        }
    }

    /// <summary>Typing page ranges means the ranges option — saves the extra click.</summary>
    private void OnRangesFocus(object sender, RoutedEventArgs e) => SplitRanges.IsChecked = true;

    private async void OnRun(object sender, RoutedEventArgs e)
    {
        // Merge needs at least two files; every other tool needs one.
        if (_files.Count == 0 || (Current == Tool.Merge && _files.Count < 2))
        {
            StatusText.Text = Current == Tool.Merge ? "Add at least two PDFs." : "Add a file first.";
            return;
        }

        // Pages falls to the default, which returns null, so no result buttons appear; its run
        // button is hidden anyway.
        Func<Task<string?>> work = Current switch
        {
            Tool.Merge => MergeAsync,
            Tool.Split => SplitAsync,
            Tool.Images => ImagesAsync,
            Tool.Ocr => OcrAsync,
            Tool.Compress => CompressAsync,
            Tool.Sign => SignAsync,
            _ => () => Task.FromResult<string?>(null),
        };

        await RunAsync(work);
    }

    private async void OnPagesAction(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            StatusText.Text = UiText.T("Add a PDF first.");
            return;
        }

        // The button's Tag is "keep", "delete" or a rotation angle; any other Tag goes to
        // int.Parse, and a parse failure is caught and shown by RunAsync.
        var action = (string)((Button)sender).Tag;

        await RunAsync(async () =>
        {
            var source = _files[0].Path;
            var bytes = await File.ReadAllBytesAsync(source);
            var count = PdfTools.PageCount(bytes);
            // ParseSet returns null for input it cannot read; the thrown message reaches the user
            // through Friendly's fallback to ex.Message.
            var pages = PageRanges.ParseSet(PagesBox.Text, count)
                ?? throw new InvalidOperationException($"Type pages between 1 and {count}, like 1-3, 5 or 8-.");

            var (output, tag) = action switch
            {
                "keep" => (PdfTools.Split(bytes, [[.. pages.Order()]])[0], "(pages " + PagesBox.Text.Trim() + ")"),
                "delete" => (PdfTools.DeletePages(bytes, pages), "(edited)"),
                _ => (PdfTools.Rotate(bytes, int.Parse(action), pages), "(rotated)"),
            };

            var target = PdfModule.OutputPath(source, tag);
            await File.WriteAllBytesAsync(target, output);
            return target;
        });
    }

    /// <summary>
    /// Disables Run and shows indeterminate progress, then awaits the work; a null result means
    /// nothing was saved, so no result buttons appear.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> work)
    {
        RunButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        ResultButtons.Visibility = Visibility.Collapsed;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("RfText");
        StatusText.Text = UiText.T("Working…");

        try
        {
            _result = await work();

            if (_result is not null)
            {
                // Tools that wrote their own status (Split, OCR, Compress) keep it; only when the
                // text is still "Working…" is the generic saved line shown.
                if (StatusText.Text == UiText.T("Working…"))
                {
                    StatusText.Text = $"Saved: {Path.GetFileName(_result)} ({Size(_result)})";
                }

                ResultButtons.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged, then shown in the warning brush as a message the user can
            // act on.
            Log.Error("PDF tool failed", ex);
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("RfWarning");
            StatusText.Text = Friendly(ex);
        }
        finally
        {
            RunButton.IsEnabled = true;
            // Progress can end up determinate after Pages, and the next run switches it back to
            // indeterminate.
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The error in words the user can act on.</summary>
    private static string Friendly(Exception ex) => ex switch
    {
        UglyToad.PdfPig.Core.PdfDocumentFormatException => "This PDF could not be read (it may be damaged).",
        _ when ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase)
            => "This PDF is password-protected. Remove the password first (e.g. print it to PDF), then try again.",
        IOException io => "The file could not be written: " + io.Message + " (is it open in another program?)",
        _ => ex.Message,
    };

    /// <summary>
    /// Files are read in list order after the save dialog, so the list order is the page order; a
    /// cancelled dialog returns null with no status change.
    /// </summary>
    private async Task<string?> MergeAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.T("Save the merged PDF"),
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(_files[0].Path) + " (merged).pdf",
            InitialDirectory = Path.GetDirectoryName(_files[0].Path),
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return null;
        }

        var files = new List<byte[]>();

        foreach (var file in _files)
        {
            files.Add(await File.ReadAllBytesAsync(file.Path));
        }

        // The merge runs on the thread pool so the window stays responsive.
        var output = await Task.Run(() => PdfTools.Merge(files));
        await File.WriteAllBytesAsync(dialog.FileName, output);
        return dialog.FileName;
    }

    private async Task<string?> SplitAsync()
    {
        var source = _files[0].Path;
        var bytes = await File.ReadAllBytesAsync(source);
        var count = PdfTools.PageCount(bytes);

        // Either one group per page or the typed ranges; unreadable ranges throw with a hint that
        // RunAsync shows.
        var groups = SplitEvery.IsChecked == true
            ? PdfTools.EveryPage(count)
            : PageRanges.Parse(SplitRangesBox.Text, count)
              ?? throw new InvalidOperationException($"Type page ranges between 1 and {count}, like 1-3, 4-9.");

        var parts = await Task.Run(() => PdfTools.Split(bytes, groups));
        string? first = null;

        for (var i = 0; i < parts.Count; i++)
        {
            // A group of pages 4 to 9 gives "(pages 4-9)" and a single page 3 gives "(page 3)";
            // only the first and last page numbers are used.
            var tag = groups[i].Count != 1 ? $"(pages {groups[i][0]}-{groups[i][^1]})" : $"(page {groups[i][0]})";
            var target = PdfModule.OutputPath(source, tag);
            await File.WriteAllBytesAsync(target, parts[i]);
            // The first saved part becomes the result that Open and Show use.
            first ??= target;
        }

        StatusText.Text = $"Saved {parts.Count} files next to the original.";
        return first;
    }

    private async Task<string?> ImagesAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.T("Save the PDF"),
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(_files[0].Path) + ".pdf",
            InitialDirectory = Path.GetDirectoryName(_files[0].Path),
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return null;
        }

        var pages = new List<PageImage>();

        foreach (var file in _files)
        {
            // Each picture is re-encoded as JPEG at quality 88 and becomes one page, in list
            // order.
            pages.Add(await PictureAsync(file.Path, 88));
        }

        var output = await Task.Run(() => PdfTools.ImagesToPdf(pages,
            PdfModule.Settings.ImagesOnA4 ? PageFit.A4 : PageFit.PerImage));

        await File.WriteAllBytesAsync(dialog.FileName, output);
        return dialog.FileName;
    }

    private async Task<string?> OcrAsync()
    {
        var source = _files[0].Path;
        var language = PdfModule.Settings.OcrLanguage;

        // Checked before any page is rendered, so a missing language fails fast.
        if (!PdfPages.OcrAvailable(language))
        {
            throw new InvalidOperationException(
                "Windows has no OCR for this language. Add the language in Windows Settings → Time & language → Language (with its OCR feature).");
        }

        // OCR pages are rendered at 300 dpi with JPEG quality 85.
        var pages = await Pages(source, 300, 85, language);
        var output = await Task.Run(() => PdfTools.FromPageImages(pages, PdfModule.Font));
        var target = PdfModule.OutputPath(source, tag: "(searchable)");
        await File.WriteAllBytesAsync(target, output);

        // Pages without a word list count as zero words.
        var words = pages.Sum(p => p.Words?.Count ?? 0);
        StatusText.Text = words == 0
            ? "Saved " + Path.GetFileName(target) + ", but no text was found — check the language of the text."
            : $"Saved {Path.GetFileName(target)}: {words} words can now be searched and copied.";
        return target;
    }

    private async Task<string?> CompressAsync()
    {
        var source = _files[0].Path;

        // The setting says how small to get; searchable text is kept only when asked.
        var (dpi, quality) = PdfModule.Settings.Compression switch
        {
            0 => (200, 80),
            2 => (110, 55),
            _ => (150, 70),
        };
        // OCR runs only when the setting asks for it and the language is available; otherwise no
        // words are read and no font is embedded.
        var ocr = PdfModule.Settings.CompressKeepsText && PdfPages.OcrAvailable(PdfModule.Settings.OcrLanguage)
            ? PdfModule.Settings.OcrLanguage
            : (OcrChoice?)null;

        var pages = await Pages(source, dpi, quality, ocr);
        var pdf = await Task.Run(() => PdfTools.FromPageImages(pages, ocr is null ? null : PdfModule.Font));

        var before = new FileInfo(source).Length;

        // The result must be under 95% of the source: for a 10 MB source, an output of 9.5 MB or
        // more is discarded.
        if (pdf.Length >= before * 0.95)
        {
            StatusText.Text = "This PDF is already small (" + Size(source) + "); compressing would not make it smaller, so nothing was saved.";
            return null;
        }

        var target = PdfModule.OutputPath(source, tag: "(compressed)");
        await File.WriteAllBytesAsync(target, pdf);
        // 10,000,000 bytes before and 3,000,000 after gives 100 - 30 = 70% smaller; the long
        // multiplication avoids int overflow.
        StatusText.Text = $"Saved {Path.GetFileName(target)}: {Size(source)} → {Size(target)} ({100 - pdf.Length * 100L / before}% smaller).";
        return target;
    }

    private async Task<string?> SignAsync()
    {
        var path = _files[0].Path;
        // The window loads its file before being shown modally, and SavedPath counts as the result
        // only when the dialog returns true.
        var window = new SignWindow(path) { Owner = Window.GetWindow(this) };
        await window.LoadAsync();
        return window.ShowDialog() == true ? window.SavedPath : null;
    }

    /// <summary>The pages as pictures, PDFs page by page and pictures as they are.</summary>
    private async Task<List<PageImage>> Pages(string source, int dpi, int quality, OcrChoice? ocr)
    {
        var pages = new List<PageImage>();

        // A picture becomes a single page; dpi is not used here, and OCR reads a PNG made from the
        // original bytes rather than from the re-encoded JPEG.
        if (!source.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var picture = await PictureAsync(source, quality);
            var bytes = File.ReadAllBytes(source);
            var words = ocr is null ? null : await PdfPages.OcrWordsAsync(ToPng(bytes), ocr.Value);
            pages.Add(picture with { Words = words });
            return pages;
        }

        var count = await PdfPages.CountAsync(source);
        // For PDFs the page count is known, so the progress bar is switched to determinate.
        Progress.IsIndeterminate = false;

        for (var i = 1; i <= count; i++)
        {
            StatusText.Text = $"Page {i} of {count}…";
            // The value is the share of pages already done: with four pages it is 0, 0.25, 0.5 and
            // 0.75.
            Progress.Value = (double)(i - 1) / count;
            pages.Add(await PdfPages.PageImageAsync(source, i, dpi, quality, ocr));
        }

        return pages;
    }

    /// <summary>A picture file as the picture the PDF tools work with.</summary>
    private static Task<PageImage> PictureAsync(string path, int quality)
    {
        var jpeg = PdfPages.ToJpeg(File.ReadAllBytes(path), quality);
        var (width, height) = PdfPages.ImageSize(jpeg);

        // The page size in points assumes 150 pixels per inch: 1500 by 2100 pixels gives 720 by
        // 1008 points.
        return Task.FromResult(new PageImage(jpeg, true, width, height, width * 72d / 150, height * 72d / 150));
    }

    /// <summary>Whatever the picture decoder reads, as PNG for the OCR page.</summary>
    private static byte[] ToPng(byte[] image)
    {
        // Only the first frame is used, and OnLoad decodes it at once, so the stream is not needed
        // later.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new MemoryStream(image),
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static string Size(string path)
    {
        var info = new FileInfo(path);
        // Uses decimal units: 2,345,678 bytes gives "2.3 MB", and 400 bytes gives "1 KB" because
        // of the Math.Max.
        return info.Length >= 1_000_000 ? $"{info.Length / 1e6:0.0} MB" : $"{Math.Max(1, info.Length / 1000)} KB";
    }

    private void OnOpenResult(object sender, RoutedEventArgs e)
    {
        if (_result is not null && File.Exists(_result))
        {
            // UseShellExecute opens the file in its default program instead of trying to run it as
            // an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_result) { UseShellExecute = true });
        }
    }

    private void OnShowResult(object sender, RoutedEventArgs e)
    {
        if (_result is not null && File.Exists(_result))
        {
            // The quotes keep paths with spaces together for Explorer's select switch.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _result + "\"");
        }
    }

    /// <summary>One file in the tool, shown by name and size.</summary>
    private sealed class FileItem(string path)
    {
        public string Path { get; } = path;

        /// <summary>
        /// Read again on every get, so the size shown is the file's size at the time the list
        /// displays it.
        /// </summary>
        public string Display
        {
            get
            {
                var info = new System.IO.FileInfo(path);
                var size = info.Length >= 1_000_000 ? $"{info.Length / 1e6:0.0} MB" : $"{Math.Max(1, info.Length / 1000)} KB";
                return $"{info.Name}   ·   {size}   ·   {info.DirectoryName}";
            }
        }
    }

    private enum Tool { Merge, Split, Pages, Images, Ocr, Compress, Sign }
}
