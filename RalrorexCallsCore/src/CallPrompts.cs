using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Core.Text;

namespace Ralrorex.Calls.Core;

/// <summary>What Calls asks the text model and Whisper, and how their answers are cleaned.</summary>
public static partial class CallPrompts
{
    /// <summary>One sentence of the call; the last lines are context only.</summary>
    public static LlmPrompt Translate(string text, string from, string to, string context) => new(
    [
        new LlmMessage("system",
            $"You interpret a phone call. Translate the last sentence from {LanguageInfo.EnglishName(from)} into {LanguageInfo.EnglishName(to)}, " +
            "naturally, as a person would say it. The conversation before it is context only: do not translate it. " +
            "Output only the translation."),
        new LlmMessage("user", context.Length == 0 ? text : $"Conversation so far:\n{context}\n\nTranslate this sentence:\n{text}"),
    ], Math.Clamp(text.Length * 3, 60, 400), 0.1);

    /// <summary>The whole call, summarised in the user's language.</summary>
    public static LlmPrompt Summarize(CallTranscript call) => new(
    [
        new LlmMessage("system",
            $"Summarize this phone call in {LanguageInfo.EnglishName(call.MyLanguage)}: a one-sentence overview, then the main points " +
            "as bullet points, then any dates, numbers, appointments or tasks agreed. Use only what was said; never invent facts. " +
            "Output only the summary."),
        new LlmMessage("user", string.Join("\n", call.Lines.Select(l =>
            (l.Speaker == Speaker.Them ? "Them: " : "Me: ") + l.Original
            + (string.IsNullOrWhiteSpace(l.Translation) ? "" : " (" + l.Translation + ")")))),
    ], 900, 0.2);

    /// <summary>The model's answer without its wrapping (thinking blocks, quotes, labels).</summary>
    public static string Clean(string output) => LlmOutputSanitizer.Sanitize(output).Trim();

    /// <summary>Whisper's text on one line, without doubled spaces.</summary>
    public static string CleanTranscript(string text) => Spaces().Replace(text, " ").Trim();

    /// <summary>Empty text, bracketed noise ("[Musik]") or a credit line Whisper invents in silence.</summary>
    public static bool IsHallucination(string text) => RuleBasedCleaner.IsHallucinationOnly(text);

    /// <summary>A short sentence in the language, given to Whisper as its prompt.</summary>
    public static string SpeechHint(string language) => language switch
    {
        "de" => "Hallo, ja, genau. Können Sie mir das bitte noch einmal sagen?",
        "en" => "Hello, yes, exactly. Could you say that again, please?",
        "ar" => WhisperPrompts.DialectSample(ArabicDialect.Standard),
        _ => string.Empty,
    };

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
