namespace Ralrorex.Flow.Core.Ai;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A text processor that also accepts images alongside the prompt.
/// </summary>
public interface IImageTextProcessor : ITextProcessor
{
    /// <summary>Completes <paramref name="prompt"/> with <paramref name="images"/> attached, passing each piece to <paramref name="onPiece"/>, and returns the whole answer.</summary>
    Task<string> CompleteAsync(LlmPrompt prompt, IReadOnlyList<byte[]> images, Action<string> onPiece, CancellationToken ct);
}
