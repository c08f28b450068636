/*
 * Assembles one ffmpeg command line that grabs a desktop rectangle with gdigrab and encodes it to
 * H.264 MP4. When a pipe name is given, it also reads raw stereo 16-bit little-endian PCM at
 * SoundSource.Rate as a second input, mapped as input 1's audio and encoded to AAC. It uses
 * libx264 when available, otherwise h264_mf with a computed bitrate.
 */
using System.Globalization;

namespace Ralrorex.Media.Core;

/// <summary>
/// Builds the ffmpeg command line for a recording. The audio is fed to the muxer as raw PCM
/// through a pipe; the GDI frame is cropped to an even size.
/// </summary>
public static class FfmpegCommand
{
    public static string Build(int x, int y, int width, int height, int fps, bool cursor,
        string? soundPipe, bool hasX264, string output)
    {
        string I(int v) => v.ToString(CultureInfo.InvariantCulture);
        // Clearing the low bit rounds each size down to even, so 1365x767 is grabbed as 1364x766,
        // which yuv420p requires.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-y",
            "-thread_queue_size", "1024",
            "-f", "gdigrab", "-framerate", I(fps), "-draw_mouse", cursor ? "1" : "0",
            "-offset_x", I(x), "-offset_y", I(y), "-video_size", I(width & ~1) + "x" + I(height & ~1),
            "-i", "desktop",
        };
        if (soundPipe is not null)
        {
            args.AddRange(["-thread_queue_size", "1024", "-f", "s16le", "-ar", I(SoundSource.Rate), "-ac", "2",
                "-i", Quote(soundPipe)]);
        }
        args.AddRange(["-map", "0:v"]);
        if (soundPipe is not null) args.AddRange(["-map", "1:a"]);
        if (hasX264) args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-tune", "zerolatency"]);
        else
        {
            // Pixels per second divided by 8, clamped to 2–24 Mbit/s: 1920×1080 at 30 fps gives
            // 7,776,000. The long keeps the product from overflowing, and the clamp keeps the int
            // cast exact.
            var bitrate = Math.Clamp((long)width * height * fps / 8, 2_000_000, 24_000_000);
            args.AddRange(["-c:v", "h264_mf", "-b:v", I((int)bitrate)]);
        }
        args.AddRange(["-pix_fmt", "yuv420p", "-r", I(fps)]);
        if (soundPipe is not null) args.AddRange(["-c:a", "aac", "-b:a", "192k"]);
        args.AddRange(["-movflags", "+faststart", Quote(output)]);
        return string.Join(" ", args);
    }

    /// <summary>
    /// Only values containing a space or double quote are wrapped, with inner quotes
    /// backslash-escaped, because the arguments are joined into a single string.
    /// </summary>
    private static string Quote(string value)
        => value.Contains(' ') || value.Contains('"') ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
