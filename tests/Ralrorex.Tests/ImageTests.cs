/*
 * Tests for the image core: SdArgs command lines for creating and editing pictures, parsing
 * progress lines, sizing pictures for editing, picking a Windows download from release JSON, tiled
 * upscaling through an IImageModel, and box-averaged shrinking of BGRA pictures. BlockScale
 * implements IImageModel by copying each input pixel into a 4×4 block, so every upscaled pixel can
 * be predicted exactly from the source. Pattern fills pictures with values that vary by position,
 * so a misplaced tile or channel changes the result.
 */
using Ralrorex.Image.Core;

namespace Ralrorex.Tests;

public class ImageTests
{
    [Fact]
    public void CreateRunArgumentsComeFromTheModelAndTheRequest()
    {
        var model = SdModels.ZImageTurbo;
        // The prompt has surrounding spaces that should be trimmed. A count of 9 comes out as a
        // batch of 4 below.
        var request = new SdRequest(" a red fox in snow ", 1024, 768, Seed: 42, Count: 9, UseGpu: false);

        var args = SdArgs.Build("/m", model, request, "/out/create.png", "/tmp/preview.png");

        // Reads the argument that follows a flag.
        string After(string flag) => args[args.IndexOf(flag) + 1];
        // Model files are joined onto the models folder "/m".
        Assert.Equal(Path.Combine("/m", model.Diffusion), After("--diffusion-model"));
        Assert.Equal(Path.Combine("/m", model.TextEncoder), After("--llm"));
        Assert.Equal(Path.Combine("/m", model.Vae), After("--vae"));
        Assert.Equal("a red fox in snow", After("-p"));
        Assert.Equal(("1024", "768"), (After("-W"), After("-H")));
        Assert.Equal(model.Steps.ToString(), After("--steps"));
        Assert.Equal("1", After("--cfg-scale"));
        Assert.Equal("42", After("-s"));
        Assert.Equal("4", After("-b"));
        // UseGpu false adds "--backend cpu". With a GPU the flag is left out.
        Assert.Equal("cpu", After("--backend"));
        Assert.Equal("/tmp/preview.png", After("--preview-path"));
        // No reference pictures, so there is no -r flag.
        Assert.DoesNotContain("-r", args);
    }

    [Fact]
    public void EditRunPassesTheReferenceAndKeepsTheModelsSteps()
    {
        // Built as the editor builds it: a new seed, one picture, the picture as reference.
        var request = new SdRequest("make the sky orange", 1024, 768, Seed: -1, Count: 1, ["/tmp/in.png"], UseGpu: true);

        // A null preview path means no preview flag.
        var args = SdArgs.Build("/m", SdModels.Flux2Klein, request, "/out/edit.png", null);

        Assert.Equal("/tmp/in.png", args[args.IndexOf("-r") + 1]);
        Assert.Equal(SdModels.Flux2Klein.Steps.ToString(), args[args.IndexOf("--steps") + 1]);
        // A seed of -1 is passed on as given.
        Assert.Equal("-1", args[args.IndexOf("-s") + 1]);
        Assert.DoesNotContain("--backend", args);
        Assert.DoesNotContain("--preview", args);
        // Setting Steps on the request overrides the model's default step count.
        var stepped = SdArgs.Build("/m", SdModels.Flux2Klein, request with { Steps = 3 }, "o.png", null);
        Assert.Equal("3", stepped[stepped.IndexOf("--steps") + 1]);
    }

    [Fact]
    public void ProgressLinesAreReadAndOthersRefused()
    {
        // Accepted: a bar drawn with = and > and a count with a nonzero total. Refused below: a
        // bar of #, a 0/0 count and a log line.
        Assert.True(SdProgress.TryParse("  |==========>                 | 3/8 - 1.52s/it", out var step, out var steps));
        Assert.Equal((3, 8), (step, steps));
        Assert.False(SdProgress.TryParse("  |####        | 3/8 - 1.52s/it", out _, out _));
        Assert.False(SdProgress.TryParse("  |            | 0/0 - 0s/it", out _, out _));
        Assert.False(SdProgress.TryParse("[INFO ] loading model", out _, out _));
    }

    [Fact]
    public void EditSizesStayWithinAMegapixelInSixteensAndNeverGrow()
    {
        // 4000×3000 at 4:3 fits within a megapixel as 1024×768, both multiples of 16.
        Assert.Equal((1024, 768), SdSizes.ForEdit(4000, 3000));
        // Already small and in multiples of 16, so it is returned unchanged.
        Assert.Equal((512, 320), SdSizes.ForEdit(512, 320));
        // 100×90 comes back as 256×256.
        Assert.Equal((256, 256), SdSizes.ForEdit(100, 90));
        // An unknown key falls back to 1024×1024.
        Assert.Equal((1024, 1024), SdSizes.Of("unknown"));
    }

    [Fact]
    public void TheWindowsBuildIsPickedFromTheRelease()
    {
        var json = """
            {"tag_name":"master-400","assets":[
              {"name":"sd-master-400-bin-Linux-x64.zip","browser_download_url":"https://x/linux.zip","size":1},
              {"name":"sd-master-400-bin-win-vulkan-x64.zip","browser_download_url":"https://x/win.zip","size":42}]}
            """;
        // Only the asset with win in its name is taken, giving the tag, its download URL and its
        // size.
        Assert.Equal(("master-400", "https://x/win.zip", 42L), SdRelease.PickWindows(json));
        // A release without assets gives null.
        Assert.Null(SdRelease.PickWindows("""{"tag_name":"v1","assets":[]}"""));
    }

    /// <summary>Where the ONNX file would run: each input pixel becomes a 4×4 block, nothing else.</summary>
    private sealed class BlockScale : IImageModel
    {
        /// <summary>
        /// Counts Run calls, one per tile.
        /// </summary>
        public int Calls;
        public string Device => "test";
        public void Dispose() { }

        public float[] Run(float[] input, int channels, int height, int width, out int[] outputShape)
        {
            Calls++;
            // The output holds channels × 4·height × 4·width floats, one plane per channel.
            var output = new float[channels * height * 4 * width * 4];
            for (int c = 0; c < channels; c++)
                for (int y = 0; y < height * 4; y++)
                    for (int x = 0; x < width * 4; x++)
                        output[c * height * width * 16 + y * width * 4 + x] = input[c * height * width + y / 4 * width + x / 4];
            // The shape is reported as batch 1, channels, height, width.
            outputShape = [1, channels, height * 4, width * 4];
            return output;
        }
    }

    private static Bgra Pattern(int width, int height, bool transparent)
    {
        var picture = new Bgra(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Stride is the number of bytes per row. Each pixel takes 4 bytes in B, G, R, A
                // order.
                int o = y * picture.Stride + x * 4;
                picture.Pixels[o] = (byte)(x * 5);
                picture.Pixels[o + 1] = (byte)(y * 7);
                // Taking the product mod 251 keeps it within a byte.
                picture.Pixels[o + 2] = (byte)((x * y) % 251);
                // Columns 0 to 9 are fully transparent when requested.
                picture.Pixels[o + 3] = transparent && x < 10 ? (byte)0 : (byte)255;
            }
        return picture;
    }

    [Fact]
    public void UpscaledTilesJoinWithoutSeamsAndCoverThePicture()
    {
        var source = Pattern(50, 30, transparent: false);
        var model = new BlockScale();
        var reports = new List<double>();

        // Tile 32 with overlap 4 on a 50×30 picture. A factor of 4 matches BlockScale's own scale.
        var result = Upscaler.Upscale(source, model, tile: 32, factor: 4, new SyncProgress(reports.Add), CancellationToken.None, overlap: 4);

        // Steps of 24 pixels: three tiles across, two down.
        Assert.Equal(6, model.Calls);
        // The last progress report is exactly 1.
        Assert.Equal(1.0, reports[^1]);
        // Every output pixel must equal its source pixel at (x/4, y/4), which holds only if the
        // tiles meet without seams or gaps.
        Assert.Equal((200, 120), (result.Width, result.Height));
        for (int y = 0; y < result.Height; y++)
            for (int x = 0; x < result.Width; x++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(source.Pixels[y / 4 * source.Stride + x / 4 * 4 + c], result.Pixels[y * result.Stride + x * 4 + c]);
    }

    [Fact]
    public void UpscalingTwiceKeepsTransparencyAndCancels()
    {
        var source = Pattern(40, 20, transparent: true);

        // Factor 2 with a model that scales by 4 gives 80×40.
        var result = Upscaler.Upscale(source, new BlockScale(), 32, 2, null, CancellationToken.None, 4);

        Assert.Equal((80, 40), (result.Width, result.Height));
        // Output column 3 maps to source column 1, inside the transparent band, so its alpha is 0.
        // Column 60 maps to 30, which is opaque.
        Assert.Equal(0, result.Pixels[5 * result.Stride + 3 * 4 + 3]);
        Assert.Equal(255, result.Pixels[5 * result.Stride + 60 * 4 + 3]);
        // An already cancelled token raises OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() =>
            Upscaler.Upscale(source, new BlockScale(), 32, 4, null, new CancellationToken(true), 4));
    }

    [Fact]
    public void ShrinkingAveragesBoxesOfPixels()
    {
        // A 4×2 picture given as raw BGRA bytes, row by row.
        var picture = new Bgra(4, 2, [10, 10, 10, 255, 30, 30, 30, 255, 0, 0, 0, 0, 0, 0, 0, 0,
                                      50, 50, 50, 255, 70, 70, 70, 255, 100, 100, 100, 100, 100, 100, 100, 100]);
        var small = picture.Resize(2, 1);
        // Each output pixel averages a 2×2 box. The left box gives (10+30+50+70)/4 = 40 with alpha
        // 255, and the right box gives (0+0+100+100)/4 = 50 in every byte.
        Assert.Equal(new byte[] { 40, 40, 40, 255, 50, 50, 50, 50 }, small.Pixels);
        // A byte array whose length is not width·height·4 is rejected.
        Assert.Throws<ArgumentException>(() => new Bgra(2, 2, new byte[3]));
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, so all reports
    /// are collected before Upscale returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
