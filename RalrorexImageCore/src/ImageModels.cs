namespace Ralrorex.Image.Core;

/// <summary>One model that Image AI can download and run.</summary>
public sealed record ImageModelInfo(
    string Id,
    string Name,
    string Description,
    string License,
    string Url,
    string FileName,
    long ApproxBytes,
    int Tile);

public static class ImageModels
{
    /// <summary>
    /// Base address shared by both Real-ESRGAN downloads, which come as zip archives holding the
    /// named .onnx file.
    /// </summary>
    private const string Qai = "https://qaihub-public-assets.s3.us-west-2.amazonaws.com/qai-hub-models/models/";

    /// <summary>Small and quick; fine on a processor without a graphics card.</summary>
    public static ImageModelInfo UpscaleFast { get; } = new(
        "real-esrgan-general-x4v3",
        "Real-ESRGAN General x4 (fast)",
        "Quick, sharp results for photos, screenshots and graphics. Fine without a graphics card.",
        "BSD-3-Clause",
        Qai + "real_esrgan_general_x4v3/releases/v0.63.0/real_esrgan_general_x4v3-onnx-float.zip",
        "real_esrgan_general_x4v3.onnx",
        4_540_895,
        128);

    /// <summary>The model Upscayl uses: the most detail, but slow without a graphics card.</summary>
    public static ImageModelInfo UpscaleBest { get; } = new(
        "real-esrgan-x4plus",
        "Real-ESRGAN x4plus (best)",
        "The model Upscayl uses: the most detail for photos. Use a graphics card — it is slow on a processor.",
        "BSD-3-Clause",
        Qai + "real_esrgan_x4plus/releases/v0.63.0/real_esrgan_x4plus-onnx-float.zip",
        "real_esrgan_x4plus.onnx",
        62_174_027,
        128);

    /// <summary>
    /// Tile 1024 matches BackgroundRemover.Size, the fixed square that model input is resized to.
    /// </summary>
    public static ImageModelInfo Background { get; } = new(
        "isnet-general-use",
        "ISNet (background removal)",
        "Cuts out people, products, animals and objects with clean edges.",
        "Apache-2.0",
        "https://github.com/danielgatis/rembg/releases/download/v0.0.0/isnet-general-use.onnx",
        "isnet-general-use.onnx",
        178_648_008,
        1024);

    /// <summary>Picture editing: erases what you paint over and fills the place in.</summary>
    public static ImageModelInfo Eraser { get; } = new(
        "lama",
        "LaMa (object eraser)",
        "Removes people, text, logos and objects you paint over, and fills the place naturally.",
        "Apache-2.0",
        "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx",
        "lama_fp32.onnx",
        208_044_816,
        512);

    /// <summary>
    /// Listing order is the order the models are presented in.
    /// </summary>
    public static IReadOnlyList<ImageModelInfo> All { get; } = [UpscaleFast, UpscaleBest, Background, Eraser];
}
