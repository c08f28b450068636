using Ralrorex.Shared.Models;

namespace Ralrorex.Image.Core;

/// <summary>A picture model stable-diffusion.cpp runs: its three weight files (installed together as one pack, into one
/// folder) and the steps, guidance and sampler it is made for.</summary>
public sealed record SdModel(string Id, string Name, Pack Pack, string Diffusion, string TextEncoder, string Vae,
    int Steps, double Cfg, string Sampler);

public static class SdModels
{
    private const string Hf = "https://huggingface.co/";

    /// <summary>Z-Image Turbo: quick pictures from a description, eight steps without guidance.</summary>
    public static SdModel ZImageTurbo { get; } = new("z-image-turbo", "Z-Image Turbo",
        new Pack("z-image-turbo", "Z-Image Turbo", "Fast, photo-like pictures from a description, also with text in them.",
            "Apache-2.0",
            [
                new(Hf + "leejet/Z-Image-Turbo-GGUF/resolve/main/z_image_turbo-Q4_K.gguf", "z_image_turbo-Q4_K.gguf", 3_860_000_000),
                new(Hf + "unsloth/Qwen3-4B-Instruct-2507-GGUF/resolve/main/Qwen3-4B-Instruct-2507-Q4_K_M.gguf",
                    "Qwen3-4B-Instruct-2507-Q4_K_M.gguf", 2_500_000_000),
                new(Hf + "Comfy-Org/z_image_turbo/resolve/main/split_files/vae/ae.safetensors", "ae.safetensors", 335_304_388),
            ]),
        "z_image_turbo-Q4_K.gguf", "Qwen3-4B-Instruct-2507-Q4_K_M.gguf", "ae.safetensors", 8, 1, "euler");

    /// <summary>FLUX.2 klein: changes a given picture by instruction, the picture passed as a reference.</summary>
    public static SdModel Flux2Klein { get; } = new("flux2-klein", "FLUX.2 klein 4B",
        new Pack("flux2-klein", "FLUX.2 klein 4B", "Changes a picture as you describe it, keeping the rest as it was.",
            "Apache-2.0",
            [
                new(Hf + "leejet/FLUX.2-klein-4B-GGUF/resolve/main/flux-2-klein-4b-Q4_0.gguf", "flux-2-klein-4b-Q4_0.gguf", 2_300_000_000),
                new(Hf + "unsloth/Qwen3-4B-GGUF/resolve/main/Qwen3-4B-Q4_K_M.gguf", "Qwen3-4B-Q4_K_M.gguf", 2_500_000_000),
                new(Hf + "Comfy-Org/flux2-dev/resolve/main/split_files/vae/flux2-vae.safetensors", "flux2-vae.safetensors", 336_000_000),
            ]),
        "flux-2-klein-4b-Q4_0.gguf", "Qwen3-4B-Q4_K_M.gguf", "flux2-vae.safetensors", 4, 1, "euler");

    public static IReadOnlyList<SdModel> All { get; } = [ZImageTurbo, Flux2Klein];

    /// <summary>The model with this id, nothing when there is none.</summary>
    public static SdModel? Find(string id) => All.FirstOrDefault(m => m.Id == id);
}
