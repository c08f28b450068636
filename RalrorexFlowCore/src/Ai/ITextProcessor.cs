namespace Ralrorex.Flow.Core.Ai;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Turns a prompt into text, whichever backend does the work.
/// </summary>
public interface ITextProcessor
{
    /// <summary>Human-readable state of the processor.</summary>
    string Status { get; }

    /// <summary>Completes <paramref name="prompt"/> and returns the whole answer.</summary>
    Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct);
}
