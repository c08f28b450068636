/*
 * Lets the user put a signature image onto one page of a PDF and save a signed copy. The
 * constructor reuses a stored signature PNG; a drawn or loaded signature replaces it and is
 * written back to that file. LoadAsync must run first, because it sets the page count that page
 * navigation clamps against. A click on the preview records a centre point in 96-per-inch units,
 * plus the page and its height in points. OnSave turns that point into a bottom-left-origin PDF
 * rectangle, writes a "(signed)" copy and exposes its path through SavedPath.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Ralrorex.Pdf.App.Services;
using Ralrorex.Pdf.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using UglyToad.PdfPig.Core;

namespace Ralrorex.Pdf.App.UI;

public partial class SignWindow : Window
{
    /// <summary>
    /// Sets only how sharply the page is rasterized; the on-screen size comes from the page size in
    /// points.
    /// </summary>
    private const double PreviewDpi = 110;
    private readonly string _source;
    private int _pageCount;
    /// <summary>
    /// _placedHeightPt keeps the height of the page that was clicked, so OnSave still converts
    /// correctly after the user moves to another page.
    /// </summary>
    private double _widthPt, _heightPt, _placedHeightPt;
    private byte[] _signature;
    private Point? _position;
    private int _placedPage;
    private int _page = 1;

    public SignWindow(string source)
    {
        InitializeComponent();
        _source = source;
        if (File.Exists(PdfModule.SignatureFile))
            SetSignature(File.ReadAllBytes(PdfModule.SignatureFile), save: false);
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromRgb(20, 40, 120),
            Width = 2.6, Height = 2.6, FitToCurve = true
        };
    }

    public string SavedPath { get; private set; }

    public async Task LoadAsync()
    {
        _pageCount = await PdfPages.CountAsync(_source);
        await ShowPageAsync(_page);
    }

    private async Task ShowPageAsync(int number)
    {
        // The clamp lets the Previous and Next buttons step past either end, e.g. page 1 minus 1
        // gives 0, which clamps back to 1.
        _page = Math.Clamp(number, 1, _pageCount);
        var (png, _, _, widthPt, heightPt) = await PdfPages.RenderAsync(_source, _page, PreviewDpi);
        _widthPt = widthPt; _heightPt = heightPt;

        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        PageImage.Source = image;
        // Points are 1/72 inch and WPF units are 1/96 inch, so a 612 pt wide page is shown 816
        // units wide, whatever PreviewDpi is.
        PageImage.Width = widthPt / 72 * 96;
        PageImage.Height = heightPt / 72 * 96;
        PageText.Text = $"Page {_page} of {_pageCount}";
        // Called again here because the marker is visible only on the page where it was placed.
        UpdatePlaced();
    }

    private async void OnPrevious(object sender, RoutedEventArgs e) => await ShowPageAsync(_page - 1);
    private async void OnNext(object sender, RoutedEventArgs e) => await ShowPageAsync(_page + 1);
    private void OnStroke(object sender, InkCanvasStrokeCollectedEventArgs e) => StatusText.Text = string.Empty;
    private void OnClearInk(object sender, RoutedEventArgs e) => Ink.Strokes.Clear();

    private void OnUseDrawing(object sender, RoutedEventArgs e)
    {
        if (Ink.Strokes.Count == 0)
        {
            StatusText.Text = UiText.T("Draw your signature in the white box first.");
            return;
        }
        var bounds = Ink.Strokes.GetBounds();
        // The six-unit margin keeps the edges of the strokes from being clipped.
        bounds.Inflate(6, 6);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The translate runs first, moving the ink bounds to the origin, and the scale then
            // triples them. Bounds of 100×40 give a 300×120 pixel bitmap.
            context.PushTransform(new ScaleTransform(3, 3));
            context.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
            Ink.Strokes.Draw(context);
        }
        var rendered = new RenderTargetBitmap((int)(bounds.Width * 3), (int)(bounds.Height * 3),
            96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rendered));
        using var output = new MemoryStream();
        encoder.Save(output);
        SetSignature(output.ToArray(), save: true);
        Ink.Strokes.Clear();
    }

    private void OnLoadPicture(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("Choose a picture of your signature"),
            Filter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Only the first frame is kept, and it is re-encoded so the stored signature is PNG bytes
        // even when a JPEG was chosen.
        var frame = BitmapDecoder.Create(new Uri(dialog.FileName), BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad).Frames[0];
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var output = new MemoryStream();
        encoder.Save(output);
        SetSignature(output.ToArray(), save: true);
    }

    /// <summary>
    /// At startup save is false, so the file that was just read is not written back. Both previews
    /// share this one image.
    /// </summary>
    private void SetSignature(byte[] png, bool save)
    {
        _signature = png;
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        SignaturePreview.Source = image;
        Placed.Source = image;
        if (save) File.WriteAllBytes(PdfModule.SignatureFile, png);
        UpdatePlaced();
    }

    private void OnPlace(object sender, MouseButtonEventArgs e)
    {
        if (_signature == null)
        {
            StatusText.Text = UiText.T("Draw or load your signature first.");
            return;
        }
        // This point is relative to the page image, in the same units as PageImage.Width, and
        // marks the signature's centre.
        _position = e.GetPosition(PageImage);
        _placedPage = _page;
        _placedHeightPt = _heightPt;
        UpdatePlaced();
    }

    private void OnSize(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdatePlaced();

    private (double width, double height) PlacedSize()
    {
        var source = Placed.Source as BitmapSource;
        if (source == null) return (0, 0);
        double width = SizeSlider.Value;
        // The height keeps the aspect ratio: a slider value of 150 with a 600×200 picture gives
        // 150×50.
        return (width, width * source.PixelHeight / source.PixelWidth);
    }

    private void UpdatePlaced()
    {
        // The marker is hidden when nothing has been placed, when another page is shown, or when
        // there is no image.
        if (Placed == null || _position == null || _placedPage != _page || Placed.Source == null)
        {
            if (Placed != null) Placed.Visibility = Visibility.Collapsed;
            return;
        }
        var (width, height) = PlacedSize();
        Placed.Width = width;
        Placed.Height = height;
        Canvas.SetLeft(Placed, _position.Value.X - width / 2);
        Canvas.SetTop(Placed, _position.Value.Y - height / 2);
        Placed.Visibility = Visibility.Visible;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_signature == null || _position == null)
        {
            StatusText.Text = UiText.T("Click on the page where the signature should go.");
            return;
        }
        try
        {
            SaveButton.IsEnabled = false;
            var (width, height) = PlacedSize();
            // Converts preview units back to points.
            double pdfScale = 72.0 / 96;
            double left = (_position.Value.X - width / 2) * pdfScale;
            double top = (_position.Value.Y - height / 2) * pdfScale;
            // PDF y grows upward from the bottom. For a 792 pt page, a click at (400,300) with a
            // 200×100 size gives left 225 and top 187.5, so the rectangle spans x 225–375 and y
            // 529.5–604.5.
            var area = new PdfRectangle(left, _placedHeightPt - top - height * pdfScale,
                left + width * pdfScale, _placedHeightPt - top);

            byte[] bytes = await File.ReadAllBytesAsync(_source);
            // Stamping runs on the thread pool, so the window stays responsive.
            var stamped = await Task.Run(()
                => PdfTools.Stamp(bytes, _placedPage, _signature, area));
            SavedPath = PdfModule.OutputPath(_source, "(signed)", ".pdf");
            await File.WriteAllBytesAsync(SavedPath, stamped);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error("Signing failed", ex);
            StatusText.Text = "Saving failed: " + ex.Message;
            // The button is re-enabled so the user can retry after the error is shown.
            SaveButton.IsEnabled = true;
        }
    }
}
