namespace Ralrorex.Flow.Core.Models;

/// <summary>Classifies a downloadable model for the manager UI.</summary>
public enum ModelKind
{
    /// <summary>Speech-to-text.</summary>
    Whisper,

    /// <summary>Text generation, as a single GGUF file.</summary>
    Llm,
}
