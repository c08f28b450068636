/*
 * Makes short clips from a long video in stages that a caller runs in order: PrepareAsync, then
 * FindAsync, then RenderAsync for each chosen moment. PrepareAsync probes the video with FFmpeg,
 * decodes its sound through AudioDecoder and transcribes it through MediaPipeline into timed
 * segments. It caches the result as JSON named by a hash of the path, and reuses it while the
 * file's size and write time still match. FindAsync asks the configured model for moments part by
 * part and falls back to ClipFinder.Lively when it cannot. RenderAsync builds an FFmpeg filter
 * from optional face tracking and ASS captions in a temporary folder, then writes a numbered MP4.
 */
using Ralrorex.Flow.App;
using Ralrorex.Image.Core;
using Ralrorex.Media.Core;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;
using Ralrorex.Write.App.Services;

namespace Ralrorex.Media.App.Services;

/// <summary>What one video needs keeping: its size, its sound turned into words with times on them, and how long it is. Readable speech of an hour-long video is the expensive part of making clips, and it is the same every time you ask for more, so it is kept. The file's date and size are checked too, so a video that changed is read again.</summary>
public sealed class ClipSource
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Size and Modified are compared with the file on disk when the cache is loaded; Modified
    /// holds UTC.
    /// </summary>
    public long Size { get; set; }
    public DateTime Modified { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Holds the probed length, or the transcription's length when the probe gave zero.
    /// </summary>
    public TimeSpan Duration { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// A cached entry with no segments is never reused, so it is read again.
    /// </summary>
    public List<Flow.Core.Speech.TimedSegment> Segments { get; set; } = [];
}

/// <summary>Turning a video into short videos: fetch FFmpeg once, listen, choose, and cut.</summary>
internal static class ClipMaker
{
    public static string ModelFolder => Path.Combine(RalrorexApp.Paths.ModelsDir, "clips");
    /// <summary>
    /// FacesAsync installs the face-finder pack when no file exists here.
    /// </summary>
    private static string FacePath => Path.Combine(ModelFolder, FaceFinder.Model.Name);
    private static string CacheFolder => Path.Combine(RalrorexApp.Paths.MediaDir, "clips");

    /// <summary>FFmpeg, found or fetched. Fetching is 200 MB the first time — said, not hidden behind a spinner.</summary>
    public static async Task<string> FfmpegAsync(Action<string> report, CancellationToken ct)
    {
        var found = Ffmpeg.Find(MediaModule.Settings.FfmpegPath);
        if (found != null) return found;
        report("Downloading FFmpeg (about 200 MB, once)…");
        // After the download, the search runs again; if it still finds nothing, the method throws.
        await Ffmpeg.DownloadAsync(null, ct).ConfigureAwait(false);
        return Ffmpeg.Find(MediaModule.Settings.FfmpegPath) ?? throw new InvalidOperationException("FFmpeg could not be installed.");
    }

    /// <summary>Read what a video says. Kept, so a second Clips run on the same video costs nothing.</summary>
    public static async Task<ClipSource> PrepareAsync(string path, IProgress<(double, string)> progress, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // The path is lowercased before hashing, so the same file named with different casing
        // shares one cache entry.
        string cache = Path.Combine(CacheFolder, Hash(path) + ".json");
        if (File.Exists(cache))
        {
            // An unreadable cache file loads as null and is rebuilt. An entry is reused only when
            // the size, the UTC write time and a non-empty segment list all match.
            var kept = Shared.JsonFile.LoadOrDefault<ClipSource?>(cache, () => null);
            if (kept is not null && kept.Size == info.Length && kept.Modified == info.LastWriteTimeUtc && kept.Segments.Count > 0) return kept;
        }

        string? problem = MediaModule.Problem();
        // Text returned by MediaModule.Problem stops the run before FFmpeg is fetched, and becomes
        // the error message.
        if (problem != null) throw new InvalidOperationException(problem);

        string ffmpeg = await FfmpegAsync(s => progress.Report((0, s)), ct).ConfigureAwait(false);

        // What the video is — the picture size, which cropping to a portrait needs.
        var shown = await RunAsync(ffmpeg, ["-hide_banner", "-i", path], null, ct).ConfigureAwait(false);
        // A null parse is reported as a file without video.
        var probe = VideoProbe.Parse(shown.Text)
            ?? throw new InvalidOperationException("This file has no video.");
        int width = probe.Width;
        int height = probe.Height;
        TimeSpan duration = probe.Duration;

        progress.Report((0.02, "Reading the sound…"));
        // Decoding is synchronous, so it runs on the thread pool. Its progress fills the band from
        // 0.02 to 0.07: halfway, p = 0.5, reports 0.045.
        var samples = await Task.Run(() => AudioDecoder.Decode(path, new Progress<double>(p => progress.Report((0.02 + p * 0.05, "Reading the sound…"))), ct), ct).ConfigureAwait(false);

        var speech = FlowModule.Host.Engines.Transcriber;
        string? hint = string.IsNullOrWhiteSpace(MediaModule.Settings.HintWords) ? null : MediaModule.Settings.HintWords.Trim();
        // Each audio piece is transcribed with its time offset and the trimmed hint words, so
        // segment times count from the start of the video.
        var recognizer = new TimedRecognizer((piece, language, offset, token) =>
            speech.TranscribeTimedAsync(new Flow.Core.Speech.TranscriptionRequest(piece, language, false, hint, null), offset, token));
        // Only the timed transcript is wanted, so subtitles, summary and translation are switched
        // off.
        var settings = new MediaSettings { SpokenLanguage = MediaModule.Settings.SpokenLanguage, MakeSubtitles = false, MakeSummary = false, TranslateTo = "none" };
        // The pipeline's progress fills the band from 0.07 to 1: its halfway point reports 0.535.
        var result = await MediaPipeline.RunAsync(samples, settings, recognizer, null, new Progress<(double, string)>(p => progress.Report((0.07 + p.Item1 * 0.93, p.Item2))), ct).ConfigureAwait(false);
        if (result.Segments.Count == 0) throw new InvalidOperationException("No speech was found in this video.");

        var source = new ClipSource { Path = path, Size = info.Length, Modified = info.LastWriteTimeUtc, Width = width, Height = height,
            Duration = duration > TimeSpan.Zero ? duration : result.Duration, Language = result.Language, Segments = result.Segments };
        // The cache folder is created just before the first save.
        Directory.CreateDirectory(CacheFolder);
        Shared.JsonFile.Save(cache, source);
        return source;
    }

    /// <summary>The moments to make clips of. With an AI model the whole talk is read and the best moments chosen; without one the liveliest moments are, and it says so.</summary>
    public static async Task<(IReadOnlyList<ClipCandidate> Moments, string Report)> FindAsync(ClipSource source, ClipOptions options, string language, IProgress<string> progress, CancellationToken ct)
    {
        var model = MediaModule.Model();
        // Without a model, the liveliest moments are chosen, and the report says so.
        if (model.Processor == null)
        {
            return (ClipFinder.Lively(source.Segments, options),
                "Without an AI model the liveliest parts were chosen. For the best moments, set up a model under Write → Writing tools (or an online model).");
        }

        // The transcript is split with a limit of 9000, and each part gets its own prompt, so a
        // long talk takes several model calls.
        var parts = ClipFinder.TranscriptParts(source.Segments, 9000);
        var all = new List<ClipCandidate>();
        for (int i = 0; i < parts.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(parts.Count > 1 ? $"Looking for the best moments… part {i + 1} of {parts.Count}" : "Looking for the best moments…");
            try
            {
                string? answer = await model.Processor.CompleteAsync(ClipFinder.Prompt(parts[i], options, language), ct).ConfigureAwait(false);
                all.AddRange(ClipFinder.Parse(answer, source.Segments, options));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Shared.Log.Warn("Clips: the model could not judge a part", ex);
            }
        }

        // If the model's answers give nothing usable, the lively choice is used instead.
        var best = ClipFinder.Best(all, options.Count);
        return best.Count > 0 ? (best, "Chosen by " + model.Name + ".")
                               : (ClipFinder.Lively(source.Segments, options), "The AI model gave no usable moments, so the liveliest parts were chosen.");
    }

    /// <summary>Cut one moment out, cropped to portrait when that is asked for and with its words burned on.</summary>
    public static async Task<string> RenderAsync(ClipSource source, ClipCandidate clip, ClipOptions options,
        string folder, int number, IProgress<string> progress, CancellationToken ct)
    {
        string ffmpeg = await FfmpegAsync(progress.Report, ct).ConfigureAwait(false);
        // Captions and fonts are written to a temporary folder, which is deleted in the finally
        // block. An IOException while deleting is ignored, so it cannot hide the clip's result.
        string work = Directory.CreateTempSubdirectory("ralrorex-clip-").FullName;
        try
        {
            var path = new List<(double, double)>();
            bool wide = source.Width > source.Height;
            // Following the speaker means looking at the picture as well, once for the whole clip.
            if (options.Framing == "face" & wide)
            {
                progress.Report("Finding the speaker…");
                // The width of a 9:16 crop as a share of the source width: 1920×1080 gives 1080 ×
                // 9 / 16 / 1920 ≈ 0.316.
                double cropFraction = source.Height * 9.0 / 16.0 / source.Width;
                var samples = await FacesAsync(ffmpeg, source.Path, clip, ct).ConfigureAwait(false);
                path = ClipFraming.Path(samples, cropFraction, 0.35).ToList();
            }

            string? subtitle = null;
            if (options.Captions != "none")
            {
                // Only the words between the clip's start and end are captioned.
                var words = ClipCaptions.Words(source.Segments, clip.Start, clip.End);
                string ass = ClipCaptions.Ass(words, options, "Cairo");
                // The ASS file is written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(Path.Combine(work, "clip.ass"), ass, new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false);
                // The bundled Arabic font, copied in so it is found without installing anything.
                Directory.CreateDirectory(Path.Combine(work, "fonts"));
                // The font is copied into a fonts folder beside the subtitle file.
                using (var font = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Fonts/Cairo.ttf"))!.Stream)
                using (var file = File.Create(Path.Combine(work, "fonts", "Cairo.ttf"))) await font.CopyToAsync(file, ct).ConfigureAwait(false);
                // A bare file name is enough, because FFmpeg runs with the temporary folder as its
                // working directory.
                subtitle = "clip.ass";
            }

            Directory.CreateDirectory(folder);
            string titled = Safe(clip.Title.Length > 0 ? clip.Title : "Clip");
            // Clip 3 titled "Why it works?" becomes "03 Why it works.mp4", because '?' is not
            // allowed in file names.
            string output = Path.Combine(folder, $"{number:00} {titled}.mp4");
            var filter = ClipFraming.Filter(source.Width, source.Height, options.Framing, path, subtitle);
            progress.Report("Cutting and captioning…");
            // Whether this FFmpeg build has x264 is passed on to Command.
            var run = await RunAsync(ffmpeg, ClipFraming.Command(source.Path, clip.Start, clip.Length, filter, Ffmpeg.HasX264(ffmpeg), output), work, ct).ConfigureAwait(false);
            if (run.Exit != 0 || !File.Exists(output))
            {
                // The full stderr goes to the log, and the user sees only its last line.
                Shared.Log.Warn($"Clips: ffmpeg {run.Exit}: {run.Text}", null);
                throw new InvalidOperationException("FFmpeg could not make the clip: " + Last(run.Text));
            }
            return output;
        }
        finally { try { Directory.Delete(work, true); } catch (IOException) { } }
    }

    /// <summary>Where the speaker is, twice a second, the face-finder run over the moment's footage.</summary>
    private static async Task<IReadOnlyList<(double Time, double? CenterX)>> FacesAsync(string ffmpeg, string video, ClipCandidate clip, CancellationToken ct)
    {
        if (!File.Exists(FacePath))
        {
            var pack = new Pack("clips", "Face finder", "Keeps the speaker in a vertical short.", "Apache-2.0", [FaceFinder.Model]);
            // The face model is installed on first use, under the models folder.
            await PackStore.InstallAsync(RalrorexApp.Paths.ModelsDir, pack, null, ct).ConfigureAwait(false);
        }
        using var finder = new FaceFinder(FacePath);
        var samples = new List<(double Time, double? CenterX)>();
        var start = new System.Diagnostics.ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // -ss before -i seeks to the clip's start, and -t limits the read to the clip's length.
        // The invariant culture keeps '.' as the decimal sign, so 12.5 s is written "12.5" in
        // every locale. Frames come at 2 per second as raw 320×240 RGB.
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error",
            "-ss", clip.Start.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            "-t", clip.Length.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            "-i", video, "-vf", "fps=2,scale=320:240", "-f", "rawvideo", "-pix_fmt", "rgb24", "-" })
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("FFmpeg did not start.");
        // Stderr is drained and thrown away, so its pipe never fills and stalls FFmpeg.
        _ = process.StandardError.ReadToEndAsync(ct);
        // One RGB24 frame at 320×240 is 320 × 240 × 3 = 230400 bytes.
        var frame = new byte[320 * 240 * 3];
        var stream = process.StandardOutput.BaseStream;
        for (int i = 0; ; i++)
        {
            int read = 0;
            // A pipe read can return fewer bytes than asked, so reading repeats until a whole
            // frame is in.
            while (read < frame.Length)
            {
                int step = await stream.ReadAsync(frame.AsMemory(read), ct).ConfigureAwait(false);
                if (step == 0) break;
                read += step;
            }
            // A short or empty last read means FFmpeg has finished.
            if (read < frame.Length) break;
            // Frame i is i × 0.5 seconds from the clip's start, matching fps=2. CenterX is null
            // when no face is found.
            samples.Add((i * 0.5, finder.Find(frame)?.X));
        }
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return samples;
    }

    private static async Task<(int Exit, string Text)> RunAsync(string exe, IReadOnlyList<string> args, string? workingDirectory, CancellationToken ct)
    {
        var start = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        if (workingDirectory != null) start.WorkingDirectory = workingDirectory;
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("FFmpeg did not start.");
        // Cancelling kills the whole process tree. If the process has already exited, the
        // InvalidOperationException is ignored.
        using var registration = ct.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        // Both pipes are read without the token, so they drain until the process ends, even after
        // a kill. Stdout is thrown away.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // The process is awaited first, even after a kill, and only then is cancellation raised.
        ct.ThrowIfCancellationRequested();
        // FFmpeg writes both its stream details and its errors to stderr, and that is what Text
        // holds.
        return (process.ExitCode, await errors.ConfigureAwait(false));
    }

    /// <summary>
    /// "a\nb\n" gives "b"; empty text gives "".
    /// </summary>
    private static string Last(string text) => text.Trim().Split('\n').LastOrDefault()?.Trim() ?? "";

    private static string Safe(string text)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        string s = new(text.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray());
        s = s.Trim();
        // Names are capped at 60 characters, and a name left empty by the filtering becomes
        // "Clip".
        return s.Length > 60 ? s[..60].TrimEnd() : s.Length > 0 ? s : "Clip";
    }

    /// <summary>
    /// The key is the first 16 hex characters, which is the first 8 bytes of the SHA-256 of the
    /// lowercased path.
    /// </summary>
    private static string Hash(string path)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..16];
}
