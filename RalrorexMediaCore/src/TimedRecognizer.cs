using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Media.Core;

/// <summary>Recognize a chunk of samples, returning utterances in real time terms.</summary>
public delegate Task<(IReadOnlyList<TimedSegment> Segments, string Language)> TimedRecognizer(
    float[] samples, string language, TimeSpan offset, CancellationToken ct);
