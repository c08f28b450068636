using Ralrorex.Flow.Core.Ai;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Engines;

namespace Ralrorex.X.App;

/// <summary>
/// The processor handed to overlay cards when the user hits Run: text via
/// Flow, images via the Snap VisionEngine.
/// </summary>
internal sealed class LocalVisionProcessor(ITextProcessor text, VisionEngine vision)
    : IImageTextProcessor, IStreamingTextProcessor {

    /// <summary>
    /// Status reports the text processor only; the vision engine's state is not reflected.
    /// </summary>
    public string Status => text.Status;

    public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct) => text.CompleteAsync(prompt, ct);

    // Streams through IStreamingTextProcessor when the text processor offers
    // it; anything else takes the plain, non-streaming path.
    public Task<string> CompleteAsync(LlmPrompt prompt, Action<string>? onPiece, CancellationToken ct) =>
        text is IStreamingTextProcessor streaming ? streaming.CompleteAsync(prompt, onPiece, ct)
        : text.CompleteAsync(prompt, ct);

    public async Task<string> CompleteAsync(LlmPrompt prompt, IReadOnlyList<byte[]> images,
        Action<string>? onPiece, CancellationToken ct) {
        // Null or empty images take the text path, streaming when available.
        if (images is null || images.Count == 0)
            return await CompleteAsync(prompt, onPiece, ct).ConfigureAwait(false);

        // Fold the card's system + user messages into one instruction/question
        // pair for the vision endpoint; only the first image is sent.
        var system = string.Join("\n\n", prompt.Messages.Where(m => m.Role == "system")
            .Select(m => m.Content));
        // Only the last user message counts; earlier user turns are dropped. With no user message
        // the question is empty and only the system text goes.
        var user = prompt.Messages.LastOrDefault(m => m.Role == "user")?.Content ?? string.Empty;
        // Trim strips the blank-line joiner when either part is empty, e.g. no system messages
        // leaves just the user text.
        var request = new VisionRequest((system + "\n\n" + user).Trim(), prompt.MaxTokens, prompt.Temperature);
        return await vision.DescribeAsync(images[0], request, onPiece, ct).ConfigureAwait(false);
    }
}
