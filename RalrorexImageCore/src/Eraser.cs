using System;

namespace Ralrorex.Image.Core;

/// <summary>Takes a marked area out of a picture and has the same place made good again by an inpainting
/// model. The neighbourhood of the area is cut out as a square, made good by the model, and set back,
/// blended softly through a blurred mask.</summary>
public static class Eraser
{
    public const int Size = 512;

    /// <summary>Where the painted area reaches, as its outermost columns and rows: first, last, first and last.</summary>
    public static (int X0, int Y0, int X1, int Y1) Bounds(byte[] mask, int width, int height)
    {
        // Start past the far edges so any painted pixel moves them; with nothing painted, right
        // stays below left, which callers test for.
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (mask[y * width + x] > 127)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
        return (left, top, right, bottom);
    }

    /// <summary>The picture of source with the masked area made good again, at the same size.</summary>
    public static Bgra Erase(Bgra source, byte[] mask, IInpaintModel model)
    {
        if (mask.Length != source.Width * source.Height)
            throw new ArgumentException("The mask does not match the picture.");
        var (x0, y0, x1, y1) = Bounds(mask, source.Width, source.Height);
        // An empty mask returns an unchanged copy, never the source buffer itself.
        if (x1 < x0)
            return new Bgra(source.Width, source.Height, (byte[])source.Pixels.Clone());

        // The square region around the area, about twice its size, within the picture.
        int span = Math.Max(x1 - x0 + 1, y1 - y0 + 1);
        // At least 256 and at most the longer side of the picture. A 100 pixel area gives 264, and
        // 300 gives 664.
        int side = Math.Min(Math.Max(256, span * 2 + 64), Math.Max(source.Width, source.Height));
        int w = Math.Min(side, source.Width), h = Math.Min(side, source.Height);
        // The region is centred on the area, then pushed back inside the picture; w and h never
        // exceed the picture, so the clamp range stays valid.
        int cx = Math.Clamp((x0 + x1) / 2 - w / 2, 0, source.Width - w);
        int cy = Math.Clamp((y0 + y1) / 2 - h / 2, 0, source.Height - h);

        var region = new Bgra(w, h);
        var regionMask = new Bgra(w, h);
        for (int y = 0; y < h; y++)
        {
            Buffer.BlockCopy(source.Pixels, (cy + y) * source.Stride + cx * 4, region.Pixels, y * region.Stride, w * 4);
            for (int x = 0; x < w; x++)
            {
                // The single-channel mask is spread into all four channels so it can pass through
                // the same resize as the picture.
                byte v = mask[(cy + y) * source.Width + cx + x];
                int o = y * regionMask.Stride + x * 4;
                regionMask.Pixels[o] = regionMask.Pixels[o + 1] = regionMask.Pixels[o + 2] = regionMask.Pixels[o + 3] = v;
            }
        }

        // The model's size, the mask enlarged a little, dilation covering what resampling cut off.
        var input = region.Resize(Size, Size);
        // Threshold first, then grow by 9 pixels, so the soft edges left by resampling are covered
        // as hard mask.
        var maskBig = Dilate(Threshold(regionMask.Resize(Size, Size)), Size, Size, 9);
        const int n = Size * Size;
        var chw = new float[3 * n];
        var unknown = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Planes in red, green, blue order, scaled to 0 to 1, from the blue-first pixel
            // layout.
            chw[i] = input.Pixels[i * 4 + 2] / 255f;
            chw[n + i] = input.Pixels[i * 4 + 1] / 255f;
            chw[2 * n + i] = input.Pixels[i * 4] / 255f;
            unknown[i] = maskBig[i] > 0 ? 1f : 0f;
        }

        var output = model.Inpaint(chw, unknown, Size);

        var made = new Bgra(Size, Size);
        var weight = new Bgra(Size, Size); // blurred mask, the blend
        // The blur spreads the mask edge over a few pixels so the repainted patch fades into the
        // original.
        var softMask = Blur(maskBig, Size, Size, 4);
        for (int i = 0; i < n; i++)
        {
            // The model output is read back as red, green, blue planes and written in blue-first
            // order; values are rounded and clamped to bytes.
            made.Pixels[i * 4] = ToByte(output[2 * n + i]);
            made.Pixels[i * 4 + 1] = ToByte(output[n + i]);
            made.Pixels[i * 4 + 2] = ToByte(output[i]);
            made.Pixels[i * 4 + 3] = 255;
            // Only the first channel of the weight picture is used; it carries the blend factor.
            weight.Pixels[i * 4] = softMask[i];
        }

        // Back to the region's size and set back, blended by the softened mask.
        var rebackRegion = made.Resize(w, h);
        var rebackMask = weight.Resize(w, h);
        var result = new Bgra(source.Width, source.Height, (byte[])source.Pixels.Clone());
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double a = rebackMask.Pixels[y * rebackMask.Stride + x * 4] / 255d;
                // Pixels outside the softened mask keep the source exactly.
                if (a <= 0) continue;
                int o = (cy + y) * result.Stride + (cx + x) * 4;
                int i = y * rebackRegion.Stride + x * 4;
                // Only colour is blended; alpha keeps its source value.
                for (int c = 0; c < 3; c++)
                    result.Pixels[o + c] = (byte)Math.Round(rebackRegion.Pixels[i + c] * a + result.Pixels[o + c] * (1 - a));
            }
        return result;
    }

    private static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v), 0, 255);

    /// <summary>Turns the in-between values resampling left at the mask's edge into a hard yes and no.</summary>
    private static byte[] Threshold(Bgra mask)
    {
        var o = new byte[mask.Width * mask.Height];
        for (int i = 0; i < o.Length; i++)
            o[i] = mask.Pixels[i * 4] > 64 ? (byte)255 : (byte)0;
        return o;
    }

    /// <summary>The mask grown by the given number of pixels in every direction, taking the first set pixel
    /// found within the window, first along the rows and then along the columns.</summary>
    public static byte[] Dilate(byte[] mask, int width, int height, int radius)
    {
        // Rows first, into a temporary buffer; columns then read that buffer, giving a square
        // window.
        var h = new byte[mask.Length];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte m = 0;
                // The scan stops at the first non-zero value, so the result takes that value
                // rather than the largest in the window.
                for (int i = Math.Max(0, x - radius); i <= Math.Min(width - 1, x + radius) && m == 0; i++)
                    m = mask[y * width + i];
                h[y * width + x] = m;
            }
        var o = new byte[mask.Length];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte m = 0;
                for (int i = Math.Max(0, y - radius); i <= Math.Min(height - 1, y + radius) && m == 0; i++)
                    m = h[i * width + x];
                o[y * width + x] = m;
            }
        return o;
    }

    /// <summary>A box blur of the given radius, first along the rows and then along the columns.</summary>
    private static byte[] Blur(byte[] mask, int width, int height, int radius)
    {
        var horizontal = new int[mask.Length];
        var o = new byte[mask.Length];
        int window = 2 * radius + 1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int i = -radius; i <= radius; i++)
                    sum += mask[y * width + Math.Clamp(x + i, 0, width - 1)];
                // Integer division truncates at each pass, so a full mask stays 255 and an empty
                // one 0.
                horizontal[y * width + x] = sum / window;
            }
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int i = -radius; i <= radius; i++)
                    sum += horizontal[Math.Clamp(y + i, 0, height - 1) * width + x];
                o[y * width + x] = (byte)(sum / window);
            }
        return o;
    }
}
