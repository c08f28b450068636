using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralrorex.Letters.Core;
using Ralrorex.Snap.App;
using Ralrorex.Snap.App.Services;

namespace Ralrorex.Letters.App.Services;

/// <summary>
/// Turns a letter on disk into text: a <c>.txt</c> file passes through, a PDF yields its embedded
/// text or — when it is a scan — what we can read of its page images, and an image is read with
/// the vision model when one is answering or with Windows OCR otherwise.
/// </summary>
internal static class LetterReader
{
    /// <summary>How many pages of a scanned PDF we read.</summary>
    private const int MaxOcrPages = 6;

    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp"];

    /// <summary>Whether the letter's text could be loaded at all.</summary>
    public static bool IsSupported(string path)
    {
        // Lowercased so ".PDF" and ".Pdf" match too. This list should stay in step with ReadAsync,
        // which treats every extension other than text and PDF as an image.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".pdf" or ".txt" or ".text" or
            ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".gif" or ".webp";
    }

    /// <summary>
    /// The letter's text and what produced it. The vision model when one is set up and we were told
    /// to use it (and for a PDF, on each scanned page), OCR otherwise, a plain read for a text file.
    /// </summary>
    /// <param name="ui">The dispatcher the images are prepared on.</param>
    public static async Task<(string Text, string Source)> ReadAsync(
        string path, System.Windows.Threading.Dispatcher ui, IProgress<string> progress, CancellationToken ct)
    {
        // Any extension other than .txt, .text or .pdf falls through to the image path, so callers
        // should check IsSupported first.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".txt" or ".text")
            return (await File.ReadAllTextAsync(path, ct), "Text file");

        if (extension == ".pdf")
        {
            progress.Report("Reading the PDF…");

            // Off the UI thread so a long letter does not freeze the screen.
            var embedded = await Task.Run(() => LetterPdf.ExtractText(path, 12), ct);
            // The page count is needed both to decide whether OCR is needed and to bound how many
            // pages are rendered.
            var pages = await Task.Run(() => LetterPdf.PageCount(path), ct);
            if (!LetterPdf.NeedsOcr(embedded, pages))
                return (embedded, "PDF text");

            // At most MaxOcrPages are rendered, so a 20-page scan reads only pages 1 to 6.
            var images = await RenderPdfAsync(path, Math.Min(pages, MaxOcrPages));
            var parts = new List<string>();
            var source = string.Empty;
            for (var i = 0; i < images.Count; i++)
            {
                progress.Report($"Reading scanned page {i + 1} of {images.Count}…");
                var (text, pageSource) = await OcrAsync(images[i], ui, ct);
                parts.Add(text);
                // The label comes from whichever reader handled the last page. If no page renders,
                // the text comes back empty.
                source = pageSource;
            }
            // Pages are separated by a blank line, and Trim drops the outer whitespace, including
            // that left by blank pages at either end.
            return (string.Join("\n\n", parts).Trim(), $"{source} (scanned PDF)");
        }

        progress.Report("Reading the image…");
        // The turn runs on the dispatcher because the WPF imaging objects it builds are bound to
        // that thread.
        var bytes = await File.ReadAllBytesAsync(path, ct);

        // A photo comes out of the camera carrying how the phone was held; the image is turned
        // upright first so a letter lying on its side still reads.
        bytes = await ui.InvokeAsync(() => Upright(bytes));
        return await OcrAsync(bytes, ui, ct);
    }

    /// <summary>The same image, turned the way its camera was held.</summary>
    internal static byte[] Upright(byte[] image)
    {
        try
        {
            using var source = new MemoryStream(image);
            // OnLoad decodes everything now, before the memory stream is disposed at the end of
            // the block.
            var frame = BitmapFrame.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Missing metadata, or an orientation that is not a ushort, counts as 1, which means
            // no turn.
            var orientation = (frame.Metadata as BitmapMetadata)?
                .GetQuery("System.Photo.Orientation") is ushort carried ? carried : (ushort)1;
            // Only the plain rotations are handled. Mirrored orientations (2, 4, 5 and 7) and
            // unknown values leave the image as it is.
            var rotation = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
            if (rotation == 0)
                return image;

            var turned = new TransformedBitmap(frame, new RotateTransform(rotation));
            // The turned image is always re-encoded as PNG, whatever the input format was. Its
            // pixels are now upright.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(turned));
            using MemoryStream stream = new();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            Ralrorex.Shared.Log.Warn("Could not read the photo orientation", ex);
            return image;
        }
    }

    /// <summary>
    /// Reads the text in one image: with the vision model when it is preferred and answering,
    /// with Windows OCR otherwise. Returns the text and the name of what read it.
    /// </summary>
    public static async Task<(string, string Source)> OcrAsync(byte[] image, System.Windows.Threading.Dispatcher ui, CancellationToken ct)
    {
        // All three conditions must hold; if any one fails, Windows OCR is used instead.
        if (LettersModule.Settings.PreferVisionOcr && SnapModule.IsRunning && SnapModule.Host.Vision.CanAnswer)
        {
            var vision = SnapModule.Host.Settings.Vision;
            var sent = await ui.InvokeAsync(() =>
                ImageTools.ResizeForModel(image, Math.Max(vision.MaxImageSide, 1800)));
            var prompt = Ralrorex.Snap.Core.Prompts.VisionPrompts.Build(
                Ralrorex.Snap.Core.Jobs.SnapAction.ExtractText, SnapModule.Host.Prompts,
                vision.PromptStyle, 1000, 1400, true);
            var text = await SnapModule.Host.Vision.DescribeAsync(sent, prompt, ct);
            // The model's "(no text)" reply becomes an empty string, the same result OCR gives for
            // an image with no text.
            return (text == "(no text)" ? string.Empty : text,
                SnapModule.Host.Vision.ModelName);
        }

        var scaled = await ui.InvokeAsync(() =>
            ImageTools.ResizeForModel(image, (int)Math.Min(2400, WindowsOcr.MaxImageDimension)));
        var recognized = await WindowsOcr.RecognizeAsync(scaled);
        return (recognized, "Windows OCR");
    }

    /// <summary>Renders the given PDF pages to PNG with the Windows PDF renderer.</summary>
    private static async Task<List<byte[]>> RenderPdfAsync(string path, int pages)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        var images = new List<byte[]>();
        // The loop is also bounded by the document's real page count, so asking for more pages
        // than exist is harmless.
        for (uint i = 0; i < Math.Min(pages, document.PageCount); i++)
        {
            using var page = document.GetPage(i);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();

            // 1700px wide reads small text without making huge images.
            var options = new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = 1700 };
            await page.RenderToStreamAsync(stream, options);

            // Rendering leaves the stream at its end, so the bytes are read from a new input
            // stream at position 0.
            var bytes = new byte[stream.Size];
            using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            images.Add(bytes);
        }
        return images;
    }
}
