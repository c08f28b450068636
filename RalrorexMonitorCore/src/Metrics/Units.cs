/*
 * Turns raw metric values into invariant-culture display strings; FormatRate reuses FormatBytes,
 * and every formatter clamps negative input to zero.
 */
using System.Globalization;

namespace Ralrorex.Monitor.Core.Metrics;

/// <summary>Culture-invariant display formatting for metric values.</summary>
public static class Units
{
    private static readonly string[] ByteSuffixes = { "B", "KB", "MB", "GB", "TB" };

    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
            bytes = 0;

        double value = bytes;
        int suffixIndex = 0;
        // Divides by 1024 per step and stops at TB, so 5 × 1024^5 bytes prints as 5120 TB.
        while (value >= 1024 && suffixIndex < ByteSuffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        // Plain bytes get no decimals, and scaled values keep about three significant digits: 1536
        // bytes is 1.50 KB and 15360 is 15.0 KB.
        string format = suffixIndex == 0 ? "0" : value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00";
        return value.ToString(format, CultureInfo.InvariantCulture) + " " + ByteSuffixes[suffixIndex];
    }

    /// <summary>Formats a bytes-per-second rate — the <c>/s</c> suffix on top of <see cref="FormatBytes"/>.</summary>
    public static string FormatRate(double bytesPerSecond) =>
        FormatBytes((long)Math.Round(Math.Max(0, bytesPerSecond))) + "/s";

    /// <summary>"—" when the framerate is NaN.</summary>
    public static string FormatFps(double fps) => double.IsNaN(fps)
        ? "—"
        : Math.Round(Math.Max(0, fps)).ToString("0", CultureInfo.InvariantCulture) + " FPS";

    /// <summary>
    /// Always shows one decimal, so 12.345 prints as 12.3%.
    /// </summary>
    public static string FormatPercent(double percent) =>
        Math.Max(0, percent).ToString("0.0", CultureInfo.InvariantCulture) + "%";
}
