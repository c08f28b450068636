using System.Collections.Generic;

namespace Ralrorex.Flow.Core.Speech
{
    /// <summary>
    /// Vocabulary is null, not an empty list, when omitted.
    /// </summary>
    public sealed record TranscriptionRequest(
        float[] Samples,
        string LanguageCode,
        bool TranslateToEnglish,
        string Prompt,
        IReadOnlyList<string> Vocabulary = null);
}
