using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralrorex.Snap.App.Services;

/// <summary>Decoding, shrinking and thumbnailing of snap images.</summary>
public static class ImageTools
{
    /// <summary>The PNG as a frozen bitmap.</summary>
    public static BitmapSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    /// <summary>The PNG shrunk so its longer side is at most <paramref name="maxSide"/> pixels; a smaller image comes back as it is.</summary>
    public static byte[] ResizeForModel(byte[] png, int maxSide)
    {
        var image = Decode(png);
        var longer = Math.Max(image.PixelWidth, image.PixelHeight);
        if (maxSide <= 0 || longer <= maxSide) return png;
        var scale = (double)maxSide / longer;
        var resized = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(resized));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A small picture of the image file, <paramref name="width"/> pixels wide, or null when it is missing or unreadable.</summary>
    public static BitmapSource? LoadThumbnail(string path, int width)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = width;
            // OnLoad reads the file now and lets go of it, so the history can still delete it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
