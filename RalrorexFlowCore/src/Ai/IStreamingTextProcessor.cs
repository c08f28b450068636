namespace Ralrorex.Flow.Core.Ai;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A text processor that also reports the answer piece by piece while it is produced.
/// </summary>
public interface IStreamingTextProcessor : ITextProcessor
{
    /// <summary>Completes <paramref name="prompt"/>, passing each piece to <paramref name="onPiece"/>, and returns the whole answer.</summary>
    Task<string> CompleteAsync(LlmPrompt prompt, Action<string> onPiece, CancellationToken ct);
}
