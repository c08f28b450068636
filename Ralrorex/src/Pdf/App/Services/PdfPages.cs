using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Ralrorex.Pdf.Core;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using OcrWordInfo = Ralrorex.Pdf.Core.OcrWord;

namespace Ralrorex.Pdf.App.Services;

/// <summary>
/// Page rendering, image re-encoding and local OCR.
///
/// Rendering is Windows' own PDF rasteriser (Windows.Data.Pdf). It hands out
/// PNG bytes that can be re-exported as the image-only flavours.
///
/// OCR is the Windows.Media.Ocr engine, offline and shipped with the OS.
/// </summary>
internal static class PdfPages
{
    public static async Task<int> CountAsync(string path) =>
        (int)(await Open(path)).PageCount;

    /// <summary>
    /// Renders one page at the given resolution (dots per inch) and returns
    /// PNG bytes together with the render size in pixels.
    /// </summary>
    public static async Task<(byte[] Png, int Width, int Height, double WidthPt, double HeightPt)>
        RenderAsync(string path, int pageNumber, double dpi)
    {
        var doc = await Open(path);
        // Page numbers are 1-based; GetPage takes a 0-based index, so page 1 maps to index 0.
        using var page = doc.GetPage((uint)(pageNumber - 1));

        // Page size in points (1/72 inch) — what the PDF widget space is in,
        // so an image behind the text must be placed at exactly this size.
        double widthPt = page.Size.Width * 72d / 96d;   // page.Size is in DIP (96/inch)
        double heightPt = page.Size.Height * 72d / 96d;

        // Only the width is set and the renderer keeps the aspect ratio; at least 1 pixel. A 612
        // pt wide page at 150 dpi gives 612 / 72 × 150 = 1275 pixels.
        uint width = (uint)Math.Max(1, Math.Round(widthPt / 72d * dpi));
        using var memory = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(memory, new PdfPageRenderOptions { DestinationWidth = width });

        // Size is read after rendering, so the buffer holds the whole PNG; the stream is rewound
        // before reading because rendering leaves the position at the end.
        var png = new byte[memory.Size];
        memory.Seek(0);
        await memory.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);

        // The bitmap is decoded again because the renderer may round the height; the returned
        // pixel size is read from the actual PNG, not computed.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new MemoryStream(png), System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        return (png, frame.PixelWidth, frame.PixelHeight, widthPt, heightPt);
    }

    /// <summary>
    /// Renders the page and returns it as a <see cref="PageImage"/>, optionally
    /// OCRed into positioned words. Each call opens its own document, so pages
    /// can run in parallel.
    /// </summary>
    public static async Task<PageImage> PageImageAsync(
        string path, int pageNumber, double dpi, int jpegQuality, OcrChoice? ocr)
    {
        var (png, width, height, widthPt, heightPt) = await RenderAsync(path, pageNumber, dpi);
        IReadOnlyList<OcrWordInfo>? words = ocr is { } choice
            ? await OcrWordsAsync(png, choice)
            : null;
        return new PageImage(ToJpeg(png, jpegQuality), true, width, height, widthPt, heightPt, words);
    }

    /// <summary>
    /// Raster image bytes to JPEG at the given quality (clamped to 10–100).
    /// </summary>
    public static byte[] ToJpeg(byte[] image, int quality)
    {
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new MemoryStream(image), System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];

        System.Windows.Media.Imaging.BitmapSource source = frame;
        // Bgr24 and Bgr32 carry no alpha and encode as they are; every other format goes through
        // Flatten and conversion to Bgr24.
        if (frame.Format != System.Windows.Media.PixelFormats.Bgr24 &&
            frame.Format != System.Windows.Media.PixelFormats.Bgr32)
        {
            // JPEG has no alpha; flatten onto a WHITE background, not black.
            source = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                Flatten(frame), System.Windows.Media.PixelFormats.Bgr24, null, 0);
        }

        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder
        {
            QualityLevel = Math.Clamp(quality, 10, 100)
        };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Pixel width and height of raster image bytes.
    /// </summary>
    public static (int Width, int Height) ImageSize(byte[] image)
    {
        // Only the header is needed here, so frame creation is delayed and nothing is cached.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new MemoryStream(image), System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// OCRs an image with the chosen engine and returns positioned words in
    /// image pixel coordinates.
    ///
    /// Every recogniser the choice allows runs, and the one whose words best
    /// match the script it expects wins.
    /// </summary>
    public static async Task<IReadOnlyList<OcrWordInfo>> OcrWordsAsync(byte[] png, OcrChoice choice)
    {
        using var memory = new InMemoryRandomAccessStream();
        await memory.WriteAsync(png.AsBuffer());
        memory.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(memory);
        // Bgra8 premultiplied is the pixel layout requested from the decoder for the OCR engine.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        var best = new List<OcrWordInfo>();
        // Starting below zero lets the first engine win even with a score of 0, so a page with no
        // text still returns that engine's (possibly empty) word list.
        int bestScore = -1;

        foreach (var (engine, arabic) in Engines(choice))
        {
            var result = await engine.RecognizeAsync(bitmap);
            var words = result.Lines
                .SelectMany(l => l.Words)
                .Select(w => new OcrWordInfo(w.Text, w.BoundingRect.X, w.BoundingRect.Y,
                                             w.BoundingRect.Width, w.BoundingRect.Height))
                .ToList();

            // Quality: how many characters look like the script we expect.
            // Nonsense cross-script reads score near zero and lose.
            int score = string.Concat(words.Select(w => w.Text))
                .Count(c => arabic
                    ? c >= '\u0600' && c <= '\u06FF'
                    : char.IsLetter(c) && c < '\u0600');

            // Strictly greater means ties keep the earlier engine, in the order Arabic, German,
            // English.
            if (score > bestScore)
            {
                bestScore = score;
                best = words;
            }
        }

        return best;
    }

    /// <summary>Whether any recogniser for the chosen language is installed.</summary>
    public static bool OcrAvailable(OcrChoice choice) => Engines(choice).Count > 0;

    private static List<(OcrEngine Engine, bool Arabic)> Engines(OcrChoice choice)
    {
        var list = new List<(OcrEngine, bool)>();
        // Each language adds at most one engine, and only when a recogniser for it is installed;
        // an empty list makes OcrAvailable false and OcrWordsAsync return no words.
        if (choice is OcrChoice.Arabic or OcrChoice.Automatic) Add("ar", arabic: true);
        if (choice is OcrChoice.Automatic or OcrChoice.German) Add("de", arabic: false);
        if (choice is OcrChoice.Automatic or OcrChoice.English) Add("en", arabic: false);

        // Auto with nothing matched: fall back to the user's installed languages.
        if (list.Count == 0 && choice == OcrChoice.Automatic)
        {
            // The profile fallback is marked non-Arabic, so its result is scored as Latin letters;
            // with a single engine the score does not matter.
            var any = OcrEngine.TryCreateFromUserProfileLanguages();
            if (any is not null) list.Add((any, false));
        }
        return list;

        void Add(string prefix, bool arabic)
        {
            // FIRST installed recogniser whose tag starts with the language
            // code, so regional tags such as «ar-SY» match as well.
            var language = OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(l => l.LanguageTag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (language is null) return;
            var engine = OcrEngine.TryCreateFromLanguage(new Language(language.LanguageTag));
            if (engine is not null) list.Add((engine, arabic));
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource Flatten(System.Windows.Media.Imaging.BitmapSource source)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var rect = new System.Windows.Rect(0, 0, source.PixelWidth, source.PixelHeight);
            // White is painted first, so transparent pixels come out white once the alpha is
            // dropped.
            ctx.DrawRectangle(System.Windows.Media.Brushes.White, null, rect);
            ctx.DrawImage(source, rect);
        }
        // The render target uses 96 dpi so that one DIP equals one pixel and the image keeps its
        // pixel size.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            source.PixelWidth, source.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    private static async Task<PdfDocument> Open(string path)
    {
        // The path is made absolute first because StorageFile rejects relative paths.
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        return await PdfDocument.LoadFromFileAsync(file);
    }
}
