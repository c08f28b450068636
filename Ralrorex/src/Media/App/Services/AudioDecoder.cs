/*
 * Turns a media file's sound into one array of mono float samples at the transcriber's rate.
 * Decode first tries NAudio's Media Foundation reader, which resamples block by block and reports
 * progress by playback position. Any failure other than cancellation is logged, and the file then
 * goes to an FFmpeg process that does the downmix and resampling itself, with no progress reports.
 * If no FFmpeg is found, it cannot start, or it fails, Decode throws a message telling the user to
 * get it.
 */
using NAudio.Wave;
using Ralrorex.Calls.Core;
using Ralrorex.Media.Core;

namespace Ralrorex.Media.App.Services;

/// <summary>Decodes audio and video sound into the 16 kHz mono floats the transcriber wants — Media Foundation first, FFmpeg when it cannot (Ogg, Matroska, odd AAC/MP2 are things Windows is poor at).</summary>
internal static class AudioDecoder
{
    public static readonly string[] Extensions =
    [
        ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac", ".ogg", ".opus",
        ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm", ".3gp", ".amr",
    ];

    /// <summary>
    /// Lowercasing makes the check case-blind: "Talk.MP4" matches ".mp4". A path with no extension
    /// gives "" and is never media.
    /// </summary>
    public static bool IsMedia(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static float[] Decode(string path, IProgress<double> progress, CancellationToken ct)
    {
        try { return WithMediaFoundation(path, progress, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Shared.Log.Info($"Media Foundation cannot read {Path.GetFileName(path)} ({ex.Message}); trying FFmpeg");
            return WithFfmpeg(path, ct) ?? throw new InvalidOperationException(
                "Windows cannot read this file's sound. Get FFmpeg (it is free) under Media → Screen recording, then try again.");
        }
    }

    private static float[] WithMediaFoundation(string path, IProgress<double> progress, CancellationToken ct)
    {
        using var reader = new MediaFoundationReader(path);
        var source = reader.ToSampleProvider();
        var format = source.WaveFormat;
        var resampler = new Resampler(format.SampleRate, format.Channels, AudioChunker.SampleRate);
        double length = reader.TotalTime.TotalSeconds;
        // The list is pre-sized from the reported length, so 60 s gives room for 60 seconds of
        // output. An unknown or zero length counts as one second, and the cap keeps the int cast
        // from overflowing on very long files.
        var output = new List<float>((int)Math.Min(1_073_741_823, Math.Max(1, length) * AudioChunker.SampleRate));
        // Each block holds one second of interleaved input, so 44100 Hz stereo gives 88200 floats.
        var block = new float[format.SampleRate * format.Channels];
        int read;
        while ((read = source.Read(block, 0, block.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Only the part that was read is passed on, because the last read is usually short.
            output.AddRange(resampler.Process(block.AsSpan(0, read)));
            if (length > 0) progress?.Report(Math.Min(1, reader.CurrentTime.TotalSeconds / length));
        }
        return [.. output];
    }

    /// <summary>ffmpeg writes raw 16 kHz mono floats to its stdout — no temp file, and no resampling code of our own for the formats that make trouble.</summary>
    private static float[]? WithFfmpeg(string path, CancellationToken ct)
    {
        try
        {
            // The FFmpeg the Record page downloads or chooses, else one on the PATH.
            if (Ffmpeg.Find(MediaModule.Settings?.FfmpegPath ?? string.Empty) is not { } ffmpeg) return null;
            // -vn drops the picture, -ac 1 and -ar 16000 make 16 kHz mono, f32le gives
            // little-endian 32-bit floats, and "-" sends them to stdout.
            var start = new System.Diagnostics.ProcessStartInfo(ffmpeg,
                ["-v", "error", "-i", path, "-vn", "-ac", "1", "-ar", "16000", "-f", "f32le", "-"])
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(start);
            if (process == null) return null;
            using var memory = new MemoryStream();
            // Both pipes are drained at once, so FFmpeg never blocks on a full stderr while stdout
            // is being read.
            var copying = process.StandardOutput.BaseStream.CopyToAsync(memory, ct);
            var errors = process.StandardError.ReadToEndAsync(ct);
            copying.Wait(ct);
            process.WaitForExit();
            if (process.ExitCode != 0 || memory.Length == 0)
            {
                Shared.Log.Warn("FFmpeg could not read " + Path.GetFileName(path) + ": " + errors.Result, null);
                return null;
            }
            // Each float is four bytes, and any trailing partial float is dropped. GetBuffer can
            // be longer than the data, so the count comes from Length: 64000 bytes give 16000
            // floats.
            var floats = new float[memory.Length / 4];
            Buffer.BlockCopy(memory.GetBuffer(), 0, floats, 0, floats.Length * 4);
            return floats;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }
}
