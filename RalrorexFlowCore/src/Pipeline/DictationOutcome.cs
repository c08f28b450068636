namespace Ralrorex.Flow.Core.Pipeline;

/// <summary>The terminal state of one dictation capture.</summary>
public enum DictationOutcome
{
    /// <summary>Text was produced and delivered to the cursor.</summary>
    Success,

    /// <summary>The capture held no intelligible speech.</summary>
    NoSpeech,

    /// <summary>Transcription or cleanup failed; <see cref="DictationResult.Error"/> says why.</summary>
    Failed
}
