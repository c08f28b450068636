namespace Ralrorex.Flow.Core.Ai;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A text processor whose model can answer with calls to the tools it is offered.
/// </summary>
public interface IToolCallingProcessor : ITextProcessor
{
    /// <summary>Runs one turn of <paramref name="prompt"/> with <paramref name="tools"/> and <paramref name="images"/> available.</summary>
    Task<ToolTurn> CompleteWithToolsAsync(LlmPrompt prompt, IReadOnlyList<ToolSpec> tools, IReadOnlyList<byte[]> images, CancellationToken ct);
}
