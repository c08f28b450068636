using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.Write.Core;

/// <summary>Turns a writing action into a prompt, and the model's answer into text to paste.</summary>
public static class WritePrompts
{
    /// <summary>Longer text is cut to this many characters before the model sees it.</summary>
    public const int MaxChars = 6000;

    public static string Trim(string text) => text.Length <= MaxChars ? text : text[..MaxChars];

    public static LlmPrompt Build(WriteAction action, string text) => new(
    [
        new LlmMessage("system",
            "You are a writing assistant. " + action.Instruction +
            " The text is between <text> and </text>. Answer with the resulting text only: no preamble, no notes, no quotes."),
        new LlmMessage("user", "<text>\n" + text + "\n</text>"),
    ],
    // About one token per three or four characters: half the length leaves room for a longer answer.
    MaxTokens: Math.Clamp(text.Length / 2 + 256, 256, 4096));

    /// <summary>The answer without reasoning, preamble, quotes or echoed tags; empty when nothing is left.</summary>
    public static string Clean(string raw) =>
        LlmOutputSanitizer.Sanitize(raw.Replace("<text>", string.Empty).Replace("</text>", string.Empty));
}
