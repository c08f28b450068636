namespace Ralrorex.Flow.Core.Settings;

/// <summary>
/// Which AI backend the optional cleanup/translation step uses.
/// </summary>
public enum AiProvider
{
    /// <summary>No cleanup or translation; transcription is inserted as produced.</summary>
    None,

    /// <summary>Runs in-process through LLamaSharp.</summary>
    LocalModel,

    /// <summary>Offloads to another OpenAI-compatible endpoint, including a local one such as Ollama.</summary>
    OpenAiCompatible,

    /// <summary>One of the providers configured under Online.</summary>
    Online,

    // Other names the pages use for the same choices.
    Local = LocalModel,
    Server = OpenAiCompatible,
    OllamaServer = OpenAiCompatible
}
