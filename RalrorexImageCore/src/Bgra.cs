/*
 * Holds a picture as one flat byte array, four bytes per pixel, row after row, and resamples it
 * into a new picture. Resize uses box averaging when both scales are at least two, and bilinear
 * interpolation otherwise. Rows are filled in parallel, since each reads only this picture and
 * writes its own row of the new one.
 */
using System;
using System.Threading.Tasks;

namespace Ralrorex.Image.Core;

/// <summary>A picture as raw pixels, four bytes each in blue, green, red, alpha order, with its own
/// resampling.</summary>
public sealed class Bgra
{
    public Bgra(int width, int height, byte[]? pixels = null)
    {
        Width = width; Height = height;
        Pixels = pixels ?? new byte[width * height * 4];
        if (Pixels.Length != width * height * 4)
            throw new ArgumentException("Pixel buffer does not match the size.");
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public int Stride => Width * 4;

    /// <summary>Resamples to the given size, averaging a box of source pixels when the picture is reduced,
    /// bilinear otherwise.</summary>
    public Bgra Resize(int width, int height)
    {
        var result = new Bgra(width, height);
        double scaleX = (double)Width / width, scaleY = (double)Height / height;
        // The box side is the floor of the smaller scale: shrinking 1024 to 512 wide and 300 tall
        // gives scales 2 and 3.41, so 2×2 blocks are averaged.
        int box = Math.Max(1, (int)Math.Floor(Math.Min(scaleX, scaleY)));
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                // Maps the output pixel's centre into source coordinates; enlarging twice (scale
                // 0.5) puts x=0 at -0.25, which Bilinear clamps to the edge.
                double fx = (x + 0.5) * scaleX - 0.5;
                double fy = (y + 0.5) * scaleY - 0.5;
                for (int c = 0; c < 4; c++)
                {
                    double value;
                    if (box > 1)
                    {
                        double total = 0;
                        int x0 = (int)(x * scaleX), y0 = (int)(y * scaleY);
                        for (int j = 0; j < box; j++)
                            for (int i = 0; i < box; i++)
                                total += Pixels[Math.Min(Height - 1, y0 + j) * Stride + Math.Min(Width - 1, x0 + i) * 4 + c];
                        value = total / (box * box);
                    }
                    else value = Bilinear(fx, fy, c);
                    result.Pixels[y * result.Stride + x * 4 + c] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
            }
        });
        return result;
    }

    private double Bilinear(double fx, double fy, int c)
    {
        double P(int x, int y) => Pixels[y * Stride + x * 4 + c];
        int x0 = Math.Clamp((int)Math.Floor(fx), 0, Width - 1), y0 = Math.Clamp((int)Math.Floor(fy), 0, Height - 1);
        int x1 = Math.Min(Width - 1, x0 + 1), y1 = Math.Min(Height - 1, y0 + 1);
        double tx = Math.Clamp(fx - x0, 0, 1), ty = Math.Clamp(fy - y0, 0, 1);
        return P(x0, y0) * (1 - tx) * (1 - ty) + P(x1, y0) * tx * (1 - ty)
             + P(x0, y1) * (1 - tx) * ty + P(x1, y1) * tx * ty;
    }
}
