namespace Ralrorex.Flow.Core.Models;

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
    /// Decimal units: 466_000_000 gives "466 MB", 1_500_000_000 gives "1.5 GB"; 999_600_000 stays
    /// below the cutoff and shows "1000 MB".
    /// </summary>
    public string SizeText => SizeBytes < 1_000_000_000 ? $"{SizeBytes / 1_000_000.0:0} MB" : $"{SizeBytes / 1_000_000_000.0:0.0} GB";
}
