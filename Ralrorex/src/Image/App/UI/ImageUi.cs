using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Ralrorex.Image.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;

namespace Ralrorex.Image.App.UI;

/// <summary>What the picture pages share: the setup rows, and the picture conversions into the form
/// both pages show.</summary>
internal static class ImageUi
{
    /// <summary>The single engine installation — the one row the whole module shares.</summary>
    public static SetupRow EngineRow() => new("Picture engine (stable-diffusion.cpp)",
        "Runs the picture models on the graphics card (Vulkan) or the processor. MIT licence.", 60_000_000,
        () => ImageStudio.EngineInstalled,
        (progress, ct) => ImageStudio.InstallEngineAsync(progress, ct));

    /// <summary>One model's row: its weights.</summary>
    public static SetupRow ModelRow(SdModel model) => new(model.Name,
        model.Pack.Description + " Licence: " + model.Pack.License + ".", model.Pack.ApproxBytes,
        () => ImageStudio.IsInstalled(model),
        (progress, ct) => ImageStudio.InstallAsync(model, progress, ct));

    /// <summary>The Eraser's row — not an SD model, but installed the same way.</summary>
    public static SetupRow EraserRow() => new(ImageModels.Eraser.Name, ImageModels.Eraser.Description + " Licence: " + ImageModels.Eraser.License + ".",
        ImageModels.Eraser.ApproxBytes,
        () => ImageModule.IsInstalled(ImageModels.Eraser),
        (progress, ct) => ImageModule.DownloadAsync(ImageModels.Eraser, progress, ct));

    /// <summary>Shows what is missing and how big it is — and fetches it, one row after the other, after
    /// the person has been asked once. Returns true when every row is installed.</summary>
    public static async Task<bool> EnsureAsync(IReadOnlyList<SetupRow> rows, DependencyObject owner, Action<string> status)
    {
        // Rows already installed are dropped here, so a call with nothing missing returns true
        // without asking the person anything.
        var missing = rows.Where(r => !r.Installed).ToList();
        if (missing.Count == 0) return true;

        // The prompt shows one sum for every missing row. For example, the engine's 60_000_000
        // bytes plus one model's ApproxBytes.
        var total = missing.Sum(r => r.Bytes);
        // Any answer other than OK, closing the dialog included, returns false and downloads
        // nothing.
        if (RalrorexDialog.Show(Window.GetWindow(owner),
                $"This needs a one-time download of {PackStore.FormatSize(total)}:\n\n"
                + string.Join("\n", missing.Select(r => "• " + r.Name)) + "\n\nDownload now? You can keep using Ralrorex meanwhile.",
                "Ralrorex — Image AI", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.OK)
            return false;

        // Rows install one at a time in list order, and the first failure stops the rest. Rows
        // fetched before that failure stay installed, so the next call asks only for what is left.
        foreach (var row in missing)
        {
            status($"Downloading {row.Name} ({PackStore.FormatSize(row.Bytes)})… " + "you can follow it under Engine and models.");
            // When the row gives no error text, a generic message is shown instead, so the status
            // line is never left empty.
            if (!await row.InstallAsync()) { status(row.Error ?? "The download failed."); return false; }
        }

        return true;
    }

    /// <summary>Loads a picture: cached, decoded, frozen so another thread may use it too. Returns null
    /// (and logs it) when the file cannot be shown.</summary>
    public static BitmapImage? Load(string path, int decodeWidth = 0)
    {
        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads the whole file during EndInit, so the stream can be disposed as soon as
            // this method returns.
            source.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache makes a file that was rewritten at the same path show its new
            // pixels rather than an older cached copy.
            source.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Zero or a negative width keeps the full size. A positive width decodes a smaller
            // picture and keeps the aspect ratio.
            if (decodeWidth > 0) source.DecodePixelWidth = decodeWidth;

            using var stream = File.OpenRead(path);
            source.StreamSource = stream;
            source.EndInit();

            // A frozen bitmap can be used on other threads and is read-only from here on.
            source.Freeze();
            return source;
        }
        catch (Exception e) when (e is IOException or FileFormatException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warn("Showing " + path + " failed", e);
            return null;
        }
    }

    /// <summary>The picture's pixels as the engine wants them: in memory, in one format.</summary>
    public static Bgra Decode(byte[] bytes)
    {
        var stream = new MemoryStream(bytes);
        // Only the first frame is used, so a picture file that holds several frames gives just its
        // first one.
        return FromBitmap(BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0]);
    }

    /// <summary>The pixels of a bitmap, converted to the engine's format.</summary>
    public static Bgra FromBitmap(BitmapSource source)
    {
        // Whatever pixel format the source has, it is converted to Bgra32, so the engine always
        // receives 4 bytes per pixel.
        var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var picture = new Bgra(converted.PixelWidth, converted.PixelHeight);
        converted.CopyPixels(picture.Pixels, picture.Stride, 0);
        return picture;
    }

    /// <summary>Back from the engine's pixels into a picture WPF can show.</summary>
    public static BitmapSource ToBitmap(Bgra image)
    {
        // The picture is stamped at 96 DPI, so one pixel of the picture is one device-independent
        // unit in WPF.
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, image.Pixels, image.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The bytes of a picture as PNG, whatever the source was.</summary>
    public static byte[] Png(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // ToArray still works after the stream has been disposed, but here it runs first anyway.
        return stream.ToArray();
    }

    /// <summary>The reading order of a text follows its first letter — a Hebrew or Arabic prompt reads
    /// RTL, any other LTR.</summary>
    public static FlowDirection DirectionOf(string text)
    {
        // Only the first letter decides the direction. Digits and punctuation are skipped, and a
        // text with no letter reads left to right.
        var first = text.FirstOrDefault(char.IsLetter);
        // The range U+0590 to U+08FF covers Hebrew, Arabic, Syriac, Thaana and the other scripts
        // that lie between them.
        return first is >= '\u0590' and <= '\u08FF' ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
