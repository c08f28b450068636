using System.Globalization;
using System.Text.RegularExpressions;

namespace Ralrorex.Media.Core;

public static partial class VideoProbe
{
    /// <summary>Width, height and duration read out of ffmpeg's own report on a file —
    /// so the clip studio knows the shape of the video before cutting a frame out of it.</summary>
    public static (int Width, int Height, TimeSpan Duration)? Parse(string ffmpegOutput)
    {
        var stream = VideoStream().Match(ffmpegOutput);
        if (!stream.Success) return null;
        int width = int.Parse(stream.Groups["w"].Value, CultureInfo.InvariantCulture);
        int height = int.Parse(stream.Groups["h"].Value, CultureInfo.InvariantCulture);
        // 1920x1080 with "rotate: 90" plays (and grabs) as 1080x1920,
        // so the sentence-centre would land in the middle of the face.
        var rotate = Rotation().Match(ffmpegOutput);
        // Only quarter turns swap the sides; 90, -90 and 270 all give 90 after abs and % 180.
        if (rotate.Success &&
            Math.Abs(Math.Round(double.Parse(rotate.Groups["deg"].Value, CultureInfo.InvariantCulture))) % 180 == 90)
            (width, height) = (height, width);
        var duration = Duration().Match(ffmpegOutput);
        // Without a Duration line the length comes back as zero, not null.
        return (width, height, duration.Success
            ? TimeSpan.Parse(duration.Groups["t"].Value, CultureInfo.InvariantCulture)
            : TimeSpan.Zero);
    }

    /// <summary>
    /// Takes the first video stream; sizes need 2 to 5 digits so codec tags like 0x31 don't match.
    /// </summary>
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: .*?, (?<w>\d{2,5})x(?<h>\d{2,5})")]
    private static partial Regex VideoStream();

    [GeneratedRegex(@"rotat(?:e|ion of)\s*[:]?\s*(?<deg>-?\d+(?:\.\d+)?)")]
    private static partial Regex Rotation();   // ffmpeg's "displaymatrix: rotation of -90.00", or a "rotate: 90" tag

    [GeneratedRegex(@"Duration: (?<t>\d+:\d\d:\d\d(?:\.\d+)?)")]
    private static partial Regex Duration();
}
