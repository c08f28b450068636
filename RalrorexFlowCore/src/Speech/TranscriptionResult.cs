namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// Holds the full transcript together with its detected language string.
/// </summary>
public sealed record TranscriptionResult(string Text, string? DetectedLanguage);

/// <summary>One transcribed span with playback-style offsets.</summary>
public sealed record TimedSegment(TimeSpan Start, TimeSpan End, string Text);
