using System.Text.RegularExpressions;

namespace Ralrorex.Flow.Core.Ai;

/// <summary>
/// Cleans up raw model output so the result can be pasted as-is: strips reasoning blocks,
/// echoed transcript tags, preamble chatter and wrapping quotes. Also flags degenerate
/// outputs (empty, too short or wildly larger than the source).
/// </summary>
public static partial class LlmOutputSanitizer
{
    public static string Sanitize(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return string.Empty;
        }

        // Reasoning blocks go first so preamble matching sees the reply text, not the reasoning.
        var cleaned = ThinkBlock().Replace(output, string.Empty);
        cleaned = cleaned.Replace("<transcript>", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("</transcript>", string.Empty, StringComparison.OrdinalIgnoreCase);
        // Preamble is anchored at the start without Multiline, so trimming first lets it match
        // after leading whitespace.
        cleaned = Preamble().Replace(cleaned.Trim(), string.Empty);
        cleaned = cleaned.Trim();

        if (cleaned.StartsWith("```", StringComparison.Ordinal))
        {
            cleaned = CodeFence().Replace(cleaned, string.Empty).Trim();
        }

        if (cleaned.Length >= 2 && IsQuote(cleaned[0]) && IsQuote(cleaned[^1]))
        {
            cleaned = cleaned[1..^1].Trim();
        }

        return cleaned;
    }

    /// <summary>
    /// Rejects degenerate results: empty, much smaller, or much larger than the source.
    /// </summary>
    public static bool IsPlausible(string input, string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        // The floor of 1 keeps both bounds positive when the input is blank.
        var inputLength = Math.Max(1, input.Trim().Length);
        var outputLength = output.Trim().Length;
        // With 100 input characters the output must be 8 to 360 long; with 20, 3 to 120. Min caps
        // the lower bound at 8.
        return outputLength <= inputLength * 3 + 60 && outputLength >= Math.Min(inputLength * 0.15, 8);
    }

    private static bool IsQuote(char c) => c is '"' or '\'' or '«' or '»' or '“' or '”' or '„';

    [GeneratedRegex("<think>.*?</think>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ThinkBlock();

    [GeneratedRegex(@"^(?:(?:here is|here's|sure|okay|ok)[^:\n]{0,60}:\s*|(?:cleaned text|clean text|translation|output|result|text|übersetzung|النص|الترجمة)\s*:\s*)", RegexOptions.IgnoreCase)]
    private static partial Regex Preamble();

    [GeneratedRegex(@"^```[a-zA-Z]*\s*|```\s*$", RegexOptions.Multiline)]
    private static partial Regex CodeFence();
}
