/*
 * Describes the downloadable model files as immutable records and lists them in two fixed,
 * read-only catalogs: one of speech weights and one of text models. Each CatalogModel carries its
 * local file name, download URL and exact size in bytes, and SizeText turns that size into a
 * decimal MB or GB label. Both lists are built once by static property initializers and hold no
 * mutable state.
 */
namespace Ralrorex.Flow.Core.Models;

/// <summary>
/// Every entry in the Whisper list uses Speech and every entry in the Llm list uses Text.
/// </summary>
public enum ModelKind
{
    /// <summary>Whisper ggml weights used for speech recognition.</summary>
    Speech,

    /// <summary>Instruction-tuned GGUF used for cleanup and translation.</summary>
    Text,
}

/// <summary>
/// A downloadable model with its file name, source URL and expected size.
/// </summary>
public sealed record CatalogModel(string Id,
                        ModelKind Kind,
                        string Name,
                        string FileName,
                        string Url,
                        long SizeBytes,
                        string Description,
                        bool Recommended = false)
{
    /// <summary>
    /// Uses decimal units and switches at one billion bytes: 574_041_195 becomes "574 MB", while
    /// 1_624_555_275 becomes "1.6 GB" with one decimal place.
    /// </summary>
    public string SizeText => SizeBytes < 1_000_000_000 ? $"{SizeBytes / 1_000_000.0:0} MB" : $"{SizeBytes / 1_000_000_000.0:0.0} GB";
}

/// <summary>The models Talk Flow offers to download: Whisper weights for speech, GGUF text models for cleanup and translation.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// Each Whisper entry appends its own FileName to this base, so its URL ends in the same file
    /// name it is stored under.
    /// </summary>
    private const string WhisperRepo = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    /// <summary>
    /// Ordered from largest to smallest, with only the first entry flagged Recommended.
    /// </summary>
    public static IReadOnlyList<CatalogModel> Whisper { get; } =
    [
        new("whisper-large-v3-turbo", ModelKind.Speech, "Whisper Large v3 Turbo", "ggml-large-v3-turbo.bin", WhisperRepo + "ggml-large-v3-turbo.bin",
            1_624_555_275, "The best balance of accuracy and speed, Arabic dialects included. Best with a graphics card.", Recommended: true),
        new("whisper-large-v3-turbo-q5", ModelKind.Speech, "Whisper Large v3 Turbo (compact)", "ggml-large-v3-turbo-q5_0.bin", WhisperRepo + "ggml-large-v3-turbo-q5_0.bin",
            574_041_195, "Nearly as accurate in a third of the size; good on the processor."),
        new("whisper-small", ModelKind.Speech, "Whisper Small", "ggml-small.bin", WhisperRepo + "ggml-small.bin",
            487_601_967, "Fast on any computer; clearly less accurate in Arabic."),
        new("whisper-base", ModelKind.Speech, "Whisper Base", "ggml-base.bin", WhisperRepo + "ggml-base.bin",
            147_951_465, "Tiny and quick, for trying things out."),
    ];

    /// <summary>
    /// Each text model lives in its own repository, so these entries spell out full URLs instead of
    /// sharing a base.
    /// </summary>
    public static IReadOnlyList<CatalogModel> Llm { get; } =
    [
        new("gemma-3-4b", ModelKind.Text, "Gemma 3 4B", "gemma-3-4b-it-Q4_K_M.gguf", "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/gemma-3-4b-it-Q4_K_M.gguf",
            2_489_757_856, "Cleans up and translates Arabic, English and German well. Needs about 4 GB of memory.", Recommended: true),
        new("gemma-3-1b", ModelKind.Text, "Gemma 3 1B", "gemma-3-1b-it-Q4_K_M.gguf", "https://huggingface.co/ggml-org/gemma-3-1b-it-GGUF/resolve/main/gemma-3-1b-it-Q4_K_M.gguf",
            806_058_240, "Small and fast; cleanup only, its translations are weak."),
    ];
}
