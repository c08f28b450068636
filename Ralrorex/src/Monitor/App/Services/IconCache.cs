using System;
using System.Collections.Concurrent;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralrorex.Monitor.Core.Platform;

namespace Ralrorex.Monitor.App.Services;

// Real application icons for the tiles, instead of the generic glyphs.
//
// Extracted once per path and frozen, so they cross threads and repeated
// tile rendering does not re-extract.
public static class IconCache
{
    /// <summary>
    /// Windows paths are case-insensitive, so one icon covers each path however it is cased.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;

        // GetOrAdd can run the factory more than once under contention; only one result is stored,
        // and the handle is destroyed in each run.
        return Cache.GetOrAdd(path, p =>
        {
            try
            {
                // Any failure to extract is cached as "no icon".
                if (NativeMethods.ExtractIconEx(p, 0, 0, out IntPtr icon, 1) == 0 || icon == IntPtr.Zero) return null;

                try
                {
                    // The native handle is destroyed after this copy, so the bitmap must not
                    // depend on it.
                    var source = Imaging.CreateBitmapSourceFromHIcon(icon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frozen so tiles on any thread can share one instance.
                    source.Freeze();
                    return source;
                }
                finally
                {
                    NativeMethods.DestroyIcon(icon);
                }
            }
            catch
            {
                // Any other failure is also cached as null, so a broken path is not retried.
                return null;
            }
        });
    }
}
