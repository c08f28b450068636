namespace Ralrorex.Flow.Core.Pipeline;

/// <summary>Where the dictation pipeline currently is, for the overlay's status line.</summary>
public enum PipelineStage
{
    /// <summary>
    /// Listed in the order a dictation passes through these steps.
    /// </summary>
    Transcribing,
    Cleaning,
    Translating
}
