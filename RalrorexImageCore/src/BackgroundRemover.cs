namespace Ralrorex.Image.Core;

/// <summary>Uses ISNet to find and remove an object's background.</summary>
public static class BackgroundRemover
{
    /// <summary>The model's input size.</summary>
    public const int Size = 1024;

    /// <summary>Mask where 255 is the object we keep and 0 is the background.</summary>
    public static byte[] Mask(Bgra source, IImageModel model)
    {
        // The picture is squashed to 1024x1024 whatever its aspect; the mask is stretched back
        // later.
        var small = source.Resize(Size, Size);
        var input = new float[3 * Size * Size];
        const int Plane = Size * Size;
        float[] mean = [0.485f, 0.456f, 0.406f];

        // Scale by the brightest channel value in the picture, so the brightest value becomes 1.
        float brightest = 1f;
        for (int i = 0; i < small.Pixels.Length; i += 4)
            brightest = Math.Max(brightest, Math.Max(small.Pixels[i], Math.Max(small.Pixels[i + 1], small.Pixels[i + 2])));

        for (int i = 0; i < Plane; i++)
        {
            // Only the mean is subtracted; there is no division by a standard deviation.
            input[i] = small.Pixels[i * 4 + 2] / brightest - mean[0];
            input[Plane + i] = small.Pixels[i * 4 + 1] / brightest - mean[1];
            input[2 * Plane + i] = small.Pixels[i * 4] / brightest - mean[2];
        }

        var output = model.Run(input, 3, Size, Size, out _);

        // Stretch the output to 0-255 between its lowest and highest value.
        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < Plane; i++)
        {
            min = Math.Min(min, output[i]);
            max = Math.Max(max, output[i]);
        }
        var maskSmall = new Bgra(Size, Size);
        // The floor stops a division by zero when the output is flat, which gives an all-zero
        // mask.
        float range = Math.Max(1e-6f, max - min);
        for (int i = 0; i < Plane; i++)
        {
            byte v = (byte)Math.Clamp(MathF.Round((output[i] - min) / range * 255f), 0f, 255f);
            maskSmall.Pixels[i * 4] = maskSmall.Pixels[i * 4 + 1] = maskSmall.Pixels[i * 4 + 2]
                = maskSmall.Pixels[i * 4 + 3] = v;
        }

        var mask = maskSmall.Resize(source.Width, source.Height);
        var result = new byte[source.Width * source.Height];
        // Any single channel of the resized mask holds the value, since all four were written
        // equally.
        for (int i = 0; i < result.Length; i++) result[i] = mask.Pixels[i * 4];
        return result;
    }

    /// <summary>Returns the picture with its background made transparent.</summary>
    public static Bgra Remove(Bgra source, IImageModel model)
    {
        var mask = Mask(source, model);
        var result = new Bgra(source.Width, source.Height, (byte[])source.Pixels.Clone());
        for (int i = 0; i < mask.Length; i++)
        {
            // Multiplies the mask into the existing alpha, so pixels that were already transparent
            // stay transparent; for example, alpha 200 and mask 128 give 100.
            result.Pixels[i * 4 + 3] = (byte)(result.Pixels[i * 4 + 3] * mask[i] / 255);
        }
        return result;
    }
}
