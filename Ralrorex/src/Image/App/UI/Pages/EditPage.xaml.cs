/*
 * A WPF page that holds one picture and lets the user paint over parts of it with a translucent
 * ink brush. The painted parts can then be erased by an eraser model, or the whole picture can be
 * rewritten from a typed instruction by an image model. Pictures come in from a file dialog, the
 * clipboard, drag and drop, or a PNG left in ImageModule.PendingEdit. They leave by saving,
 * copying, or being handed to ImageModule.Open. Each new picture passes through SetPicture, which
 * keeps a bounded undo stack, and then Show, which sizes the layers to the picture's pixels and
 * clears the ink. Erase and Change run on background tasks, and only Change can be cancelled,
 * through the shared _cts.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralrorex.Image.Core;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared;
using Ralrorex.Shell;

namespace Ralrorex.Image.App.UI.Pages;

/// <summary>Paint over what should go and what should be there instead of it.</summary>
public partial class EditPage : UserControl, IRefreshable
{
    /// <summary>
    /// The current picture, null until one is loaded; every action checks it before use.
    /// </summary>
    private Bgra? _picture;
    /// <summary>
    /// The three setup rows are refreshed together in Refresh; _eraser gates Erase, while _engine
    /// and _editModel gate Change.
    /// </summary>
    private readonly SetupRow _engine = ImageUi.EngineRow();
    private readonly SetupRow _editModel = ImageUi.ModelRow(SdModels.Flux2Klein);
    private readonly SetupRow _eraser = ImageUi.EraserRow();
    /// <summary>
    /// Whole earlier pictures, newest on top; SetPicture trims it to ten and Undo pops from it.
    /// </summary>
    private readonly Stack<Bgra> _undo = [];
    /// <summary>
    /// Non-null only while a Change run is in progress; it is both the guard against a second run
    /// and the handle OnCancel cancels.
    /// </summary>
    private CancellationTokenSource? _cts;

    public EditPage()
    {
        InitializeComponent();
        Root.DataContext = ImageModule.Settings;
        SetupList.ItemsSource = new[] { _eraser, _engine, _editModel };

        // A transparent brush, so the user can tell what is painted over.
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromArgb(150, 255, 60, 90),
            FitToCurve = true,
            IgnorePressure = true,
            StylusTip = StylusTip.Ellipse,
        };

        // A picture sent here from the Upscale page arrives once; it is taken
        // when the page comes in, not only the next time it is opened. Attached on every Loaded,
        // since the shell shows the same page again after Unloaded.
        Loaded += (_, _) =>
        {
            // Removing before adding keeps the handler from being attached twice when Loaded fires
            // again without an Unloaded in between.
            ImageModule.PendingEditChanged -= OnPending;
            ImageModule.PendingEditChanged += OnPending;
        };
        Unloaded += (_, _) => ImageModule.PendingEditChanged -= OnPending;
    }

    /// <summary>
    /// Besides updating the rows, this picks up a picture that was handed over while the page was
    /// not listening.
    /// </summary>
    public void Refresh()
    {
        _engine.Update();
        _editModel.Update();
        _eraser.Update();
        TakePending();
    }

    /// <summary>
    /// Queues the work on the page's dispatcher, so TakePending touches controls on the UI thread
    /// whichever thread raised the event.
    /// </summary>
    private void OnPending() => Dispatcher.BeginInvoke(TakePending);

    private void TakePending()
    {
        if (ImageModule.PendingEdit is not { } png)
        {
            return;
        }

        // Clearing before decoding means a handed-over PNG is taken only once, even when both
        // Refresh and the event reach this method.
        ImageModule.PendingEdit = null;
        // A handed-over picture starts a fresh history, so the undo stack is emptied.
        SetPicture(ImageUi.Decode(png), keepUndo: false);
    }

    /// <summary>Shows a picture.</summary>
    private void SetPicture(Bgra picture, bool keepUndo)
    {
        // There are three cases. keepUndo with a picture pushes the old one. keepUndo with no
        // picture leaves the stack alone. No keepUndo clears the stack.
        if (keepUndo && _picture is not null)
        {
            // Only the most recent ten steps stay — each is a picture.
            _undo.Push(_picture);
            if (_undo.Count > 10)
            {
                // Enumerating a stack yields newest first, so Take(10) keeps the newest ten and
                // Reverse puts the oldest first for re-pushing. With 11 entries, the oldest one is
                // dropped and the order is unchanged.
                var kept = _undo.Take(10).Reverse().ToList();
                _undo.Clear();
                kept.ForEach(_undo.Push);
            }
        }
        else if (!keepUndo)
        {
            _undo.Clear();
        }

        // Show is the shared step for new pictures and for Undo; only SetPicture changes the
        // history.
        Show(picture);
        StatusText.Text = UiText.T("Paint over what should go and click Erase — or write what to change.");
    }

    private void Show(Bgra picture)
    {
        _picture = picture;
        Picture.Source = ImageUi.ToBitmap(picture);
        // The layers are sized in units equal to the pixel count, so one ink unit is one picture
        // pixel, which Mask relies on when it renders at 96 dpi.
        Surface.Width = Picture.Width = Ink.Width = picture.Width;
        Surface.Height = Picture.Height = Ink.Height = picture.Height;
        // Strokes belong to the previous picture, so they are dropped whenever a picture is shown.
        Ink.Strokes.Clear();
        UpdateBrush();

        Canvas.Visibility = Visibility.Visible;
        DropText.Visibility = Visibility.Collapsed;
        PictureInfo.Text = $"{picture.Width} × {picture.Height}";
        UndoButton.IsEnabled = _undo.Count > 0;
        SaveButton.IsEnabled = CopyButton.IsEnabled = UpscaleButton.IsEnabled = true;
    }

    private void OnBrushChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateBrush();

    private void UpdateBrush()
    {
        // Without a picture there is no size to scale the brush to.
        if (Ink is null || _picture is null)
        {
            return;
        }

        // The slider gives the brush width as a percentage of the picture's longer side, with a
        // floor of 4. For example, 5 on a 2000×1500 picture gives a width of 100.
        var width = Math.Max(4, BrushSize.Value / 100 * Math.Max(_picture.Width, _picture.Height));
        Ink.DefaultDrawingAttributes.Width = Ink.DefaultDrawingAttributes.Height = width;
    }

    private void OnClearInk(object sender, RoutedEventArgs e) => Ink.Strokes.Clear();

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0)
        {
            return;
        }

        // Show rather than SetPicture, so the popped picture does not push the current one back;
        // there is no redo.
        Show(_undo.Pop());
        StatusText.Text = "Undone.";
    }

    /// <summary>The painted areas, as white on black at the picture's size.</summary>
    private byte[] Mask()
    {
        // Callers reach this only after checking that a picture is loaded.
        var (width, height) = (_picture!.Width, _picture.Height);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
            foreach (var stroke in Ink.Strokes)
            {
                // The clone is recoloured white so the user's visible stroke keeps its red brush
                // colour.
                var copy = stroke.Clone();
                copy.DrawingAttributes.Color = Colors.White;
                copy.Draw(context);
            }
        }

        // At 96 dpi each rendered unit maps to one pixel, so the mask lines up with the picture.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);

        var pixels = new byte[width * height * 4];
        // Pbgra32 has four bytes per pixel, hence a stride of width × 4.
        target.CopyPixels(pixels, width * 4, 0);

        var mask = new byte[width * height];
        // White strokes on black give equal channels, so the green byte at offset 1 alone decides,
        // using a threshold of 100 out of 255.
        for (var i = 0; i < mask.Length; i++)
        {
            // Anti-aliased edges count as painted.
            mask[i] = pixels[i * 4 + 1] > 100 ? (byte)255 : (byte)0;
        }

        return mask;
    }

    private async void OnErase(object sender, RoutedEventArgs e)
    {
        if (_picture is not { } picture)
        {
            StatusText.Text = UiText.T("Open a picture first.");
            return;
        }

        if (Ink.Strokes.Count == 0)
        {
            StatusText.Text = UiText.T("Paint over what should be removed first.");
            return;
        }

        // If the eraser is not ready, EnsureAsync reports through the status callback and nothing
        // runs.
        if (!await ImageUi.EnsureAsync([_eraser], this, text => StatusText.Text = text))
        {
            return;
        }

        // The mask is built here on the UI thread because it reads the ink strokes and renders a
        // visual; only plain data goes into the background task.
        var mask = Mask();
        // Erasing cannot be cancelled, so no Cancel button is shown.
        SetBusy(true, false);
        var sw = Stopwatch.StartNew();
        try
        {
            StatusText.Text = "Erasing…";
            var (erased, device) = await Task.Run(() =>
            {
                // ImageModule.Busy is held for the whole run and released when the task ends, even
                // on failure.
                using var _ = ImageModule.Busy();
                var model = ImageModule.Model(ImageModels.Eraser);
                return (Eraser.Erase(picture, mask, model), model.Device);
            });

            // keepUndo is true, so Undo brings back the picture as it was before erasing.
            SetPicture(erased, keepUndo: true);
            StatusText.Text = $"Erased in {sw.Elapsed.TotalSeconds:0.0} s on the {device}. " +
                              "Paint again to remove more, or Undo.";
        }
        catch (Exception ex)
        {
            Log.Error("Image: erasing failed", ex);
            StatusText.Text = "Erasing did not work: " + ex.Message;
        }
        finally
        {
            SetBusy(false, false);
        }
    }

    private async void OnChange(object sender, RoutedEventArgs e)
    {
        if (_picture is not { } picture)
        {
            StatusText.Text = UiText.T("Open a picture first.");
            return;
        }

        var words = InstructionBox.Text.Trim();
        if (words.Length == 0)
        {
            StatusText.Text = UiText.T("Write what to change first.");
            InstructionBox.Focus();
            return;
        }

        // _cts is checked again after the await, because another click could have started a run
        // while EnsureAsync was waiting.
        if (_cts is not null || !await ImageUi.EnsureAsync([_engine, _editModel], this, text => StatusText.Text = text) || _cts is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true, true);

        // The file name includes the process id; the _cts guard keeps one run at a time within the
        // process.
        var input = Path.Combine(Path.GetTempPath(), $"ralrorex-edit-{Environment.ProcessId}.png");
        var sw = Stopwatch.StartNew();
        try
        {
            var instruction = words;
            if (ImageModule.Settings.ImprovePrompt)
            {
                StatusText.Text = UiText.T("Writing the instruction…");
                try
                {
                    // A failed rewrite falls back to the user's own words, but a cancel still
                    // propagates to the outer handler.
                    instruction = await ImageStudio.ImprovePromptAsync(words, editing: true, _cts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warn("Image: improving the instruction failed", ex);
                }
            }

            // SdSizes.ForEdit picks the size sent to the model; when it is smaller than the
            // picture, the status line suggests upscaling.
            var (width, height) = SdSizes.ForEdit(picture.Width, picture.Height);
            await File.WriteAllBytesAsync(input, ImageUi.Png(ImageUi.ToBitmap(picture.Resize(width, height))), _cts.Token);

            var request = new SdRequest(instruction, width, height, Seed: -1, Count: 1, [input],
                UseGpu: ImageModule.Settings.UseGpu);
            // Progress arrives on the dispatcher, and a negative fraction switches the bar to
            // indeterminate.
            var outcome = await ImageStudio.RunAsync(SdModels.Flux2Klein, request, "edit", progress: (fraction, step) =>
                Dispatcher.BeginInvoke(() =>
                {
                    Progress.IsIndeterminate = fraction < 0;
                    if (fraction >= 0)
                    {
                        Progress.Value = fraction;
                    }

                    StatusText.Text = step;
                }), token: _cts.Token);

            // Only the first output is used, and reading it ignores the token so a finished result
            // is not lost to a late cancel.
            SetPicture(ImageUi.Decode(await File.ReadAllBytesAsync(outcome[0].Path, default)), keepUndo: true);
            // The rewritten instruction is shown only when it differs from what the user typed.
            StatusText.Text = $"Changed in {sw.Elapsed.TotalSeconds:0} s" +
                              $"{(instruction != words ? " — instruction: " + instruction : ".")}" +
                              (width < picture.Width ? " The result is about one megapixel; Upscale makes it bigger again." : string.Empty);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            Log.Error("Image: changing failed", ex);
            StatusText.Text = ex.Message;
        }
        finally
        {
            // File.Delete does not throw when the file was never written, so this is reached even
            // after an early failure.
            File.Delete(input);
            _cts.Dispose();
            _cts = null;
            SetBusy(false, true);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy, bool cancellable)
    {
        EraseButton.IsEnabled = ChangeButton.IsEnabled = !busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = busy && cancellable ? Visibility.Visible : Visibility.Collapsed;
        // The bar starts indeterminate; the Change progress callback switches it once real
        // fractions arrive.
        Progress.IsIndeterminate = busy;
        Progress.Value = 0;
    }

    private void OnInstructionChanged(object sender, TextChangedEventArgs e) =>
        InstructionBox.FlowDirection = ImageUi.DirectionOf(InstructionBox.Text);

    /// <summary>
    /// The dialog filter and IsPicture both use this list, so they accept the same extensions.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var filter = string.Join(";", Extensions.Select(x => "*" + x));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.T("Choose a picture"),
            Filter = $"Pictures ({filter})|{filter}",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            Load(dialog.FileName);
        }
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        try
        {
            // An image on the clipboard takes precedence over a copied file list.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                SetPicture(ImageUi.FromBitmap(image), keepUndo: false);
                return;
            }

            // The first file whose extension is in the list is opened, and the others are ignored.
            if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsPicture) is { } file)
            {
                Load(file);
                return;
            }

            StatusText.Text = UiText.T("There is no picture in the clipboard.");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Pasting failed: " + ex.Message;
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.FirstOrDefault(IsPicture) is { } file)
        {
            Load(file);
        }
    }

    /// <summary>
    /// Lowercasing makes the extension check case-insensitive.
    /// </summary>
    private static bool IsPicture(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private void Load(string path)
    {
        try
        {
            SetPicture(ImageUi.Decode(File.ReadAllBytes(path)), keepUndo: false);
        }
        catch (Exception ex)
        {
            StatusText.Text = "This picture could not be opened: " + ex.Message;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_picture is null)
        {
            return;
        }

        // Pictures\Ralrorex is created if needed so the dialog can open in it.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ralrorex");
        Directory.CreateDirectory(folder);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.T("Save the picture"),
            Filter = "PNG (*.png)|*.png",
            FileName = $"Ralrorex edit {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png",
            InitialDirectory = folder,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) is true)
        {
            try
            {
                File.WriteAllBytes(dialog.FileName, ImageUi.Png(ImageUi.ToBitmap(_picture)));
                StatusText.Text = "Saved: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Saving failed: " + ex.Message;
            }
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_picture is null)
        {
            return;
        }

        try
        {
            Clipboard.SetImage(ImageUi.ToBitmap(_picture));
            StatusText.Text = UiText.T("Copied.");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Copying failed: " + ex.Message;
        }
    }

    /// <summary>Works on the same picture again, now at four times the size.</summary>
    private void OnUpscale(object sender, RoutedEventArgs e)
    {
        if (_picture is not null)
        {
            // The current picture is encoded as PNG and passed to ImageModule.Open.
            ImageModule.Open(ImageUi.Png(ImageUi.ToBitmap(_picture)));
        }
    }

    private async void OnSetupAction(object sender, RoutedEventArgs e)
    {
        // Each setup row's button carries its row in Tag, and a failed install shows the row's
        // error text.
        if (sender is Button { Tag: SetupRow row } && !await row.InstallAsync())
        {
            StatusText.Text = row.Error ?? string.Empty;
        }
    }
}
