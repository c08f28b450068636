namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// The language the speaker is actually using, as opposed to the one the text is rendered into.
/// Kept separate from <see cref="OutputLanguage"/> so that "speak Arabic, get English" can be
/// expressed.
/// </summary>
public enum SpokenLanguage
{
    /// <summary>Standard (Modern Standard) Arabic.</summary>
    Arabic,

    /// <summary>English.</summary>
    English,

    /// <summary>
    /// Defined alongside the other spoken languages, and rendered as German text unless the output
    /// language says otherwise.
    /// </summary>
    German,

    /// <summary>Auto-detect.</summary>
    Auto
}
