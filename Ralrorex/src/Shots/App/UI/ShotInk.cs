/*
 * Bakes a finished set of ink strokes into a captured PNG. The image is decoded, redrawn with the
 * strokes on top through a transform from screen coordinates to the shot's pixels, and encoded
 * again. The strokes and scales are fixed at construction.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysRect = System.Drawing.Rectangle;

namespace Ralrorex.Shots.App.UI;

internal sealed class ShotInk(IReadOnlyList<InkStroke> strokes,
                              double scaleX, double scaleY)
{
    public IReadOnlyList<InkStroke> Strokes { get; } = strokes;

    /// Screen → physical-pixel scale applied to the strokes.
    public double ScaleX { get; } = scaleX;
    public double ScaleY { get; } = scaleY;

    /// Draws the marks onto the shot itself, in the shot's own pixels.
    public byte[] Burn(byte[] png, SysRect region)
    {
        if (Strokes.Count == 0) return png;

        BitmapSource background;
        using (var stream = new MemoryStream(png))
            background = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(background,
                new Rect(0, 0, region.Width, region.Height));
            // Each stroke point maps to (x·ScaleX − region.X, y·ScaleY − region.Y). With ScaleX
            // 1.5 and region.X 100, a point at x 200 lands at pixel 200. Pen widths are scaled by
            // the same transform.
            context.PushTransform(new MatrixTransform(
                ScaleX, 0, 0, ScaleY, -region.X, -region.Y));
            foreach (var stroke in Strokes)
                context.DrawGeometry(null, stroke.Pen, stroke.Geometry());
            context.Pop();
        }

        // At 96 DPI one drawing unit is one output pixel, so the output matches the region's size.
        var target = new RenderTargetBitmap(region.Width, region.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
