namespace Ralrorex.Image.Core;

/// <summary>Makes a picture bigger with a model, working a tile at a time so it is not blurry at the seams.</summary>
public static class Upscaler
{
    /// <summary>
    /// Upscales the picture 4x, then resizes it to the exact wanted factor.
    /// A factor below 4 still detects detail and removes noise better than a plain resize.
    /// </summary>
    public static Bgra Upscale(Bgra source, IImageModel model, int tile, int factor, IProgress<double>? progress,
        CancellationToken ct, int overlap = 12)
    {
        // Each tile contributes step new pixels; with tile 128 and overlap 12, step is 104. The
        // tile must be larger than 2 * overlap, or step is zero or negative.
        int step = tile - 2 * overlap;
        // The buffer is always 4x; the scale the model really returns is not checked against this
        // size.
        var output = new Bgra(source.Width * 4, source.Height * 4);
        // With a 500-pixel width and step 104, tilesX is 5, and the last tile reaches past the
        // edge.
        int tilesX = (int)Math.Ceiling(source.Width / (double)step);
        int tilesY = (int)Math.Ceiling(source.Height / (double)step);
        var inputTensor = new float[3 * tile * tile];
        int done = 0;

        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                ct.ThrowIfCancellationRequested();

                // The tile begins overlap pixels before its step so that the trimmed margin lies
                // on both sides of the kept area; for the first tile this is negative and is
                // clamped.
                int startX = tx * step - overlap;
                int startY = ty * step - overlap;

                // Build a tile; pixels past the edge repeat the nearest edge pixel.
                for (int y = 0; y < tile; y++)
                {
                    int sy = Math.Clamp(startY + y, 0, source.Height - 1);
                    for (int x = 0; x < tile; x++)
                    {
                        int sx = Math.Clamp(startX + x, 0, source.Width - 1);
                        int i = sy * source.Stride + sx * 4;
                        // The model takes RGB planes, while Bgra stores blue, green, red, alpha,
                        // so bytes 2, 1 and 0 are swapped here.
                        inputTensor[y * tile + x] = source.Pixels[i + 2] / 255f;
                        inputTensor[tile * tile + y * tile + x] = source.Pixels[i + 1] / 255f;
                        inputTensor[2 * tile * tile + y * tile + x] = source.Pixels[i] / 255f;
                    }
                }

                var outData = model.Run(inputTensor, 3, tile, tile, out var shape);
                int outTile = shape[^1];
                // With tile 128 and a 512-wide output, scale is 4; the kept area then runs from 48
                // to 464.
                int scale = outTile / tile;
                int outPlane = outTile * outTile;

                // Copy only the inner part of the tile, trimming `overlap` pixels
                // from each side so neighbouring tiles join without a visible line.
                for (int y = overlap * scale; y < (overlap + step) * scale; y++)
                {
                    int dy = startY * scale + y;
                    // Parts of the kept area that fall outside the picture are skipped, since the
                    // last row and column of tiles overhang the source.
                    if (dy < 0 || dy >= output.Height) continue;
                    for (int x = overlap * scale; x < (overlap + step) * scale; x++)
                    {
                        int dx = startX * scale + x;
                        if (dx < 0 || dx >= output.Width) continue;
                        int i = dy * output.Stride + dx * 4;
                        int p = y * outTile + x;
                        output.Pixels[i + 2] = ToByte(outData[p]);
                        output.Pixels[i + 1] = ToByte(outData[outPlane + p]);
                        output.Pixels[i] = ToByte(outData[2 * outPlane + p]);
                    }
                }

                // Reports a fraction from 0 to 1 after every tile.
                progress?.Report((double)++done / (tilesX * tilesY));
            }
        }

        CopyAlpha(source, output);

        // For any other factor, the 4x result is resized, so the model always runs at its native
        // 4x.
        return factor == 4 ? output : output.Resize(source.Width * factor, source.Height * factor);
    }

    /// <summary>
    /// Carries the source's transparency over to the upscaled picture; a fully opaque source
    /// just gives a fully opaque result.
    /// </summary>
    private static void CopyAlpha(Bgra source, Bgra output)
    {
        // Scans for any pixel with alpha below 255; if there is none, the alpha is simply set to
        // opaque instead of being resized.
        bool transparent = false;
        for (int i = 3; i < source.Pixels.Length; i += 4)
        {
            if (source.Pixels[i] != 255) { transparent = true; break; }
        }
        if (!transparent)
        {
            for (int i = 3; i < output.Pixels.Length; i += 4) output.Pixels[i] = 255;
            return;
        }

        var scaled = new Bgra(source.Width, source.Height);
        for (int i = 0; i < source.Pixels.Length; i += 4)
        {
            // Alpha is copied into all four channels so that Resize scales it as an ordinary
            // image; only the alpha byte is read back afterwards.
            scaled.Pixels[i] = scaled.Pixels[i + 1] = scaled.Pixels[i + 2] = scaled.Pixels[i + 3]
                = source.Pixels[i + 3];
        }
        var upscaled = scaled.Resize(output.Width, output.Height);
        for (int i = 3; i < output.Pixels.Length; i += 4) output.Pixels[i] = upscaled.Pixels[i];
    }

    private static byte ToByte(float v)
        => (byte)Math.Clamp(MathF.Round(v * 255f), 0f, 255f);
}
