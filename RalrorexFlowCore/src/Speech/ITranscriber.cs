namespace Ralrorex.Flow.Core.Speech;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The narrow seam the pipeline uses for speech recognition, so the concrete engine can be swapped
/// or faked without the pipeline knowing.
/// </summary>
public interface ITranscriber
{
    /// <summary>Human-readable state, e.g. "Model not loaded (ggml-base)" when the model is missing.</summary>
    string Status { get; }

    /// <summary>Whether a model has been loaded and recognition can run right now.</summary>
    bool IsConfigured { get; }

    /// <summary>Transcribes <paramref name="request"/>, which always holds 16 kHz mono float PCM because that is what ggml whisper requires.</summary>
    Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct);
}
