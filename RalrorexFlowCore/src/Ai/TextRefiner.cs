using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Ai;

/// <summary>
/// What the AI step made of a text. <paramref name="UsedAi"/> is false when the model's answer was
/// not used; <paramref name="Failed"/> means the text cannot be delivered as asked (a translation
/// that did not happen).
/// </summary>
public sealed record RefineResult(string Text, bool UsedAi, bool Failed, string? Warning);

/// <summary>
/// One model pass over dictated text: cleanup in its own language, or translation into the target
/// language (cleaning up on the way), with the prompts of a <see cref="PromptLibrary"/>.
/// </summary>
public static class TextRefiner
{
    /// <param name="translate">Whether the text is to come out in <paramref name="target"/>; without it, or when both languages are the same, the text is only cleaned up.</param>
    /// <param name="onTranslating">Told when the pass is a translation.</param>
    public static async Task<RefineResult> RefineAsync(
        ITextProcessor processor, string text, string source, string target,
        ArabicDialect dialect, ArabicOutputStyle style, IReadOnlyCollection<string> vocabulary,
        double temperature, bool translate,
        IProgress<bool>? onTranslating = null, CancellationToken ct = default, PromptLibrary? prompts = null)
    {
        prompts ??= PromptLibrary.BuiltIn;
        var translating = translate && source != target;
        if (translating) onTranslating?.Report(true);

        var outputLanguage = translating ? target : source;
        var styleRule = outputLanguage != "ar" ? string.Empty
            : style == ArabicOutputStyle.ModernStandard ? prompts.ArabicStandard : prompts.ArabicDialect;
        var vocabularyRule = vocabulary.Count == 0 ? string.Empty : prompts.Vocabulary.Replace("{terms}", string.Join(", ", vocabulary));
        var system = (translating ? prompts.Translate : prompts.Cleanup)
            .Replace("{style}", styleRule)
            .Replace("{vocabulary}", vocabularyRule)
            .Replace("{dialect}", LanguageInfo.DialectName(dialect))
            .Replace("{language}", LanguageInfo.EnglishName(source))
            .Replace("{source}", LanguageInfo.EnglishName(source))
            .Replace("{target}", LanguageInfo.EnglishName(target))
            .Replace("  ", " ");
        var prompt = new LlmPrompt(
            [new LlmMessage("system", system), new LlmMessage("user", "<transcript>\n" + text + "\n</transcript>")],
            Math.Clamp(text.Length * 2 + 128, 256, 4096), temperature);

        string output;
        try
        {
            output = LlmOutputSanitizer.Sanitize(await processor.CompleteAsync(prompt, ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warn("The AI step failed", ex);
            return translating
                ? new RefineResult(text, false, true, $"Translation failed: {ex.Message}")
                : new RefineResult(text, false, false, $"AI cleanup failed ({ex.Message}); the text was inserted as recognised.");
        }

        if (!LlmOutputSanitizer.IsPlausible(text, output))
        {
            return translating
                ? new RefineResult(text, false, true, "The AI model gave no usable translation.")
                : new RefineResult(text, false, false, "The AI model's answer was unusable; the text was inserted as recognised.");
        }
        return new RefineResult(output, true, false, null);
    }
}
