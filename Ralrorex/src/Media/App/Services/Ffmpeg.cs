/*
 * Finds an FFmpeg executable, checks whether it can encode with libx264, and installs one when
 * there is none. HasX264 runs the executable once per path and caches the answer for the life of
 * the process. DownloadAsync unpacks ffmpeg.exe into the folder of OwnPath, so OwnPath must
 * already be a full file path. Once installed there, Find returns it ahead of anything on the
 * PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;

namespace Ralrorex.Media.App.Services;

/// <summary>Where FFmpeg is, and getting a copy when there is none.</summary>
internal static class Ffmpeg
{
    /// <summary>A build of FFmpeg for Windows which keeps updating itself.</summary>
    public const string DownloadUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>Ralrorex's own copy.</summary>
    public static string OwnPath { get; set; } = string.Empty;

    /// <summary>The FFmpeg to use: the one chosen in the settings, else Ralrorex's own copy, else one on the PATH or in a usual folder.</summary>
    public static string? Find(string chosen)
    {
        if (!string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen)) return chosen;
        if (File.Exists(OwnPath)) return OwnPath;
        string[] candidates =
        [
            ..(Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(dir => Path.Combine(dir, "ffmpeg.exe")),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe"),
            @"C:\ffmpeg\bin\ffmpeg.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin", "ffmpeg.exe"),
        ];
        // PATH directories come first, in their order, so the first ffmpeg.exe on the PATH wins
        // over the fixed folders; an exception from one check only skips that candidate.
        foreach (var candidate in candidates)
        {
            try { if (File.Exists(candidate)) return candidate; } catch { }
        }
        return null;
    }

    /// <summary>Whether FFmpeg has the H.264 encoder, which makes the much smaller recordings.</summary>
    public static bool HasX264(string ffmpeg)
    {
        // The cache is keyed by path, compared without case; the probe runs outside the lock, so
        // two first callers may both start FFmpeg for the same path.
        lock (X264) if (X264.TryGetValue(ffmpeg, out bool value)) return value;
        bool has = false;
        try
        {
            var start = new ProcessStartInfo(ffmpeg, "-hide_banner -encoders") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start)!;
            // Standard output is read while the process runs, so FFmpeg cannot stall on a full
            // pipe before WaitForExit returns.
            var output = process.StandardOutput.ReadToEndAsync();
            process.WaitForExit(10_000);
            has = output.Wait(1_000) && output.Result.Contains("libx264", StringComparison.Ordinal);
        }
        catch (Exception ex) { Log.Warn("Asking " + ffmpeg + " for its encoders failed", ex); }
        // A failed or timed-out probe is stored as false too, so it is not retried for this path.
        lock (X264) X264[ffmpeg] = has;
        return has;
    }

    private static readonly Dictionary<string, bool> X264 = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Downloads FFmpeg into Ralrorex's own folder — there is no way to record without it.</summary>
    public static async Task DownloadAsync(IProgress<(long received, long total)>? progress, CancellationToken ct)
    {
        string folder = Path.GetDirectoryName(OwnPath)!;
        string downloaded = await ModelDownload.DownloadAsync(DownloadUrl, folder, progress, ct).ConfigureAwait(false);
        try
        {
            using var archive = ZipFile.OpenRead(downloaded);
            // Zip entry names use forward slashes, so this takes the first ffmpeg.exe found in any
            // bin folder of the archive.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("The download has no ffmpeg.exe.");
            // Extracting to a side file and then moving it means an interrupted extraction never
            // leaves a partial ffmpeg.exe at OwnPath, which Find would accept because it only
            // checks that the file exists.
            string temp = OwnPath + ".part";
            entry.ExtractToFile(temp, overwrite: true);
            File.Move(temp, OwnPath, overwrite: true);
            var license = archive.Entries.FirstOrDefault(e => e.Name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase));
            license?.ExtractToFile(Path.Combine(folder, "LICENSE.txt"), overwrite: true);
        }
        finally { File.Delete(downloaded); }
        Log.Info("FFmpeg installed: " + OwnPath);
    }
}
