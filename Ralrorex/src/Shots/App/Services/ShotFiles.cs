using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;
using Ralrorex.Shared;
using Ralrorex.Shots.Core.Infrastructure;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.Services;

/// <summary>The pictures and thumbnails of shots on disk.</summary>
internal static class ShotFiles
{
    /// <summary>Thumbnails are this wide (the cards are about 260 wide).</summary>
    private const int ThumbWidth = 400;

    /// <summary>The shot's thumbnail, made from its picture the first time; null without a picture.</summary>
    public static BitmapSource? Thumb(ShotPaths paths, Shot shot)
    {
        var path = paths.ThumbFor(shot.Id);
        if (Load(path) is { } thumb) return thumb;
        var picture = Load(shot.FilePath, ThumbWidth);
        if (picture is not null) SaveThumb(paths, shot, picture);
        return picture;
    }

    /// <summary>Writes the JPEG thumbnail of a picture that is already at thumbnail size or larger.</summary>
    public static void SaveThumb(ShotPaths paths, Shot shot, BitmapSource picture)
    {
        try
        {
            BitmapSource small = picture.PixelWidth <= ThumbWidth ? picture
                : new TransformedBitmap(picture, new System.Windows.Media.ScaleTransform(
                    ThumbWidth / (double)picture.PixelWidth, ThumbWidth / (double)picture.PixelWidth));
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(small));
            Directory.CreateDirectory(paths.ThumbsDir);
            using var file = File.Create(paths.ThumbFor(shot.Id));
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Shot: could not write a thumbnail", ex);
        }
    }

    /// <summary>A picture read whole into memory, so the file stays free to delete; null when it
    /// is missing or unreadable. A decode width above zero scales it down while it is read.</summary>
    public static BitmapSource? Load(string path, int decodeWidth = 0)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Warn("Shot: could not read " + path, ex);
            return null;
        }
    }

    public static void DeleteToRecycleBin(string path)
    {
        try
        {
            if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Log.Warn("Shot: could not delete " + path, ex);
        }
    }

    public static void DeleteThumb(ShotPaths paths, Shot shot)
    {
        try { File.Delete(paths.ThumbFor(shot.Id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Shot: could not delete a thumbnail", ex); }
    }
}
