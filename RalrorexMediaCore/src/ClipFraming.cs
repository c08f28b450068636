using System.Globalization;

namespace Ralrorex.Media.Core;

/// <summary>
/// Where the face is, over time — and the ffmpeg filter that keeps it in the
/// crop. Following means moving the crop window, not zooming: the same picture
/// from a different place, so it stays sharp.
/// </summary>
public static class ClipFraming
{
    /// <summary>Where the face is (0–1, centre of the crop), one point a second.
    /// Missing detections hold the last place, then the middle; the path is
    /// eased so three faces darting around do not shake the frame.</summary>
    public static IReadOnlyList<(double Time, double X)> Path(
        IReadOnlyList<(double Time, double? X)> samples, double cropFraction, double smoothing = 0.35)
    {
        var half = cropFraction / 2;
        var path = new List<(double, double)>();
        double? current = null;
        foreach (var (time, x) in samples)
        {
            // A missing detection holds the last eased place, and before any face is seen it uses
            // the middle.
            var target = x ?? current ?? 0.5;
            // The first point is taken as is; after that each step moves 35% of the way, so 0.5
            // towards 0.9 gives 0.64.
            current = current is null ? target : current + (target - current.Value) * smoothing;
            if (current is not null && Math.Abs(current.Value - target) < 0.02)
                current = target;   // close the gap exactly, so a held face becomes a plateau
            // Clamping by half the crop keeps the window inside the frame, e.g. crop 0.3 limits X
            // to 0.15..0.85.
            path.Add((time, Math.Clamp(current!.Value, half, 1 - half)));
        }
        return path;
    }

    /// <summary>The video chain for one clip: the whole sentence when the source
    /// is taller than it is wide, a window that follows the face otherwise, and
    /// the captions burned on top as an .ass file.</summary>
    public static string Filter(int width, int height, string framing,
        IReadOnlyList<(double Time, double X)> path, string? subtitles)
    {
        string N(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        var burn = subtitles is null ? string.Empty : ",subtitles=" + subtitles + ":fontsdir=fonts";

        // Fill forces a crop even on portrait sources; fit forces the blurred letterbox on
        // landscape ones.
        var fit = framing == "fit" || (height >= width && framing != "fill");
        if (fit)   // the sentence over a blurred copy of itself — never cut, never stretched
            return
                "[0:v]split[a][b];" +
                "[a]scale=1080:1920:force_original_aspect_ratio=increase,crop=1080:1920,boxblur=24:2[bg];" +
                "[b]scale=1080:1920:force_original_aspect_ratio=decrease[fg];" +
                "[bg][fg]overlay=(W-w)/2:(H-h)/2,setsar=1" + burn + "[v]";

        // Crop width for 9:16 at full height, rounded to even: 1080 high gives 608 wide, never
        // more than the source.
        var cropW = Math.Min(width, (int)Math.Round(height * 9.0 / 16.0 / 2.0) * 2);
        var free = width - cropW;
        string expr;
        if (framing != "face" || path.Count == 0 || free <= 0)
        {
            expr = N(free / 2.0);   // no faces — still the middle
        }
        else
        {
            // Converts the centre fraction to the crop's left edge in pixels, kept between 0 and
            // the free width.
            var pixels = path.Select(p => (p.Time, X: Math.Clamp(p.X * width - cropW / 2.0, 0, free))).ToList();
            var sb = new System.Text.StringBuilder();
            var opened = 0;
            for (var i = 0; i < pixels.Count - 1; i++)
            {
                var (t, x) = pixels[i];
                var (t1, x1) = pixels[i + 1];
                // Points with a time not after the previous one are skipped so no segment divides
                // by zero.
                if (t1 <= t) continue;
                // Nested ffmpeg if() interpolating linearly between points; commas are escaped so
                // the filter parser keeps them in the expression.
                sb.Append("if(lt(t\\," + N(t1) + ")\\," + N(x) + "+(" + N(x1 - x) + ")*(t-" + N(t) + ")/" +
                          N(t1 - t) + "\\,");
                opened++;
            }
            // After the last point the window holds still; one closing parenthesis per opened if.
            sb.Append(N(pixels[^1].X)).Append(')', opened);
            expr = sb.ToString();
        }
        return "[0:v]crop=" + cropW + ":" + height + ":" + expr + ":0,scale=1080:1920,setsar=1" + burn + "[v]";
    }

    /// <summary>The whole command. One pass: the clip's audio is re-encoded together
    /// with the video, so the subtitles and the framing line up with the voice.</summary>
    public static List<string> Command(string input, TimeSpan start, TimeSpan length, string filter,
        bool hasX264, string output)
    {
        string S(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-ss", S(start), "-t", S(length), "-i", input,
            "-filter_complex", filter,
            "-map", "[v]", "-map", "0:a?",
        };
        args.AddRange(hasX264
            ? ["-c:v", "libx264", "-preset", "medium", "-crf", "20"]
            : ["-c:v", "h264_mf", "-b:v", "8M"]);  // Windows' own encoder — every GPU brand
        args.AddRange(["-pix_fmt", "yuv420p", "-r", "30", "-c:a", "aac", "-b:a", "160k",
            "-movflags", "+faststart", output]);
        return args;
    }
}
