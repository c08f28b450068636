using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Image.Core;

public static class SdSizes
{
    public static IReadOnlyList<(string Id, string Name, int W, int H)> All { get; } = new[]
    {
        ("square", "Square 1:1", 1024, 1024), ("portrait", "Portrait 3:4", 864, 1152),
        ("story", "Story / Reel 9:16", 720, 1280), ("landscape", "Landscape 4:3", 1152, 864),
        ("wide", "Wide 16:9", 1280, 720),
    };

    public static (int W, int H) Of(string id)
    {
        var s = All.FirstOrDefault(s => s.Id == id);
        // An unknown id finds the default tuple, whose Id is null, and falls back to 1024 by 1024.
        return s.Id is null ? (1024, 1024) : (s.W, s.H);
    }

    /// <summary>The picture's own size within a pixel budget, in multiples of sixteen, never
    /// enlarged — so an edit keeps the original framing, and keeps its resolution when it already fits.</summary>
    public static (int W, int H) ForEdit(int width, int height, int maxSide = 1024)
    {
        // Rounded to the nearest multiple of sixteen, and never below 256 on either side.
        int Snap(double v) => Math.Max(256, (int)Math.Round(v / 16d) * 16);
        // Scale is capped at 1 so a picture is never enlarged, and limited both by the longest
        // side and by an area of about a megapixel. For example 4000 by 3000 gives min(0.256,
        // 0.296), so 0.256, and 1024 by 768.
        var scale = Math.Min(1, Math.Min(maxSide / (double)Math.Max(width, height), Math.Sqrt(1024 * 1024 / ((double)width * height))));
        return (Snap(width * scale), Snap(height * scale));
    }
}
