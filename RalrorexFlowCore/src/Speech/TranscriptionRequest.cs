using System.Collections.Generic;

namespace Ralrorex.Flow.Core.Speech
{
    /// <summary>
    /// Vocabulary is null, not an empty list, when omitted. A null LanguageCode means auto-detect.
    /// </summary>
    public sealed record TranscriptionRequest(
        float[] Samples,
        string? LanguageCode,
        bool TranslateToEnglish = false,
        string? Prompt = null,
        IReadOnlyList<string>? Vocabulary = null);
}
