using NAudio.Wave;
using Ralrorex.Media.Core;

namespace Ralrorex.Media.App.Services;

/// <summary>How long a saved video really plays: what FFmpeg reads out of the file, else what Windows' own reader
/// says; null when neither can read it.</summary>
internal static class VideoCheck
{
    public static Task<TimeSpan?> DurationAsync(string path) => Task.Run<TimeSpan?>(() =>
    {
        if (Ffmpeg.Find(MediaModule.Settings?.FfmpegPath ?? string.Empty) is { } ffmpeg)
        {
            try
            {
                var start = new System.Diagnostics.ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                foreach (var argument in new[] { "-hide_banner", "-i", path }) start.ArgumentList.Add(argument);
                using var process = System.Diagnostics.Process.Start(start)!;
                _ = process.StandardOutput.ReadToEndAsync();
                // ffmpeg -i without an output prints the file's report and exits with an error, so
                // only the report is read.
                var report = process.StandardError.ReadToEnd();
                process.WaitForExit(10_000);
                if (VideoProbe.Parse(report) is { Duration: var length } && length > TimeSpan.Zero) return length;
            }
            catch (Exception ex) { Shared.Log.Warn("Reading the length of " + path + " with FFmpeg failed", ex); }
        }
        try
        {
            using var reader = new MediaFoundationReader(path);
            return reader.TotalTime;
        }
        catch (Exception ex)
        {
            Shared.Log.Warn("Reading the length of " + path + " failed", ex);
            return null;
        }
    });
}
