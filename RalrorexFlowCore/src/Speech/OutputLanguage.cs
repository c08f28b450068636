namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// The language transcription is rendered into, which is not always the language that was spoken.
/// </summary>
public enum OutputLanguage
{
    /// <summary>No translation: the text comes out in whatever language was actually spoken.</summary>
    SameAsSpoken,

    /// <summary>Modern Standard Arabic.</summary>
    Arabic,

    /// <summary>English.</summary>
    English,

    /// <summary>German.</summary>
    German,

    // Other names for the same choice.
    AsSpeaking = SameAsSpoken,
    Auto = SameAsSpoken
}
