using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Dictionary;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Core.Text;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Pipeline;

public enum DictationOutcome
{
    Success,
    NoSpeech,
    Failed,
}

public sealed record DictationResult(
    DictationOutcome Outcome,
    string Text,
    string RawTranscript,
    string? SpokenLanguage,
    string? OutputLanguage,
    bool UsedAi,
    long TranscribeMs,
    long AiMs,
    double AudioSeconds,
    string? Message,
    IReadOnlyList<AppliedCorrection> Corrections)
{
    /// <summary>
    /// No languages, no timings and no corrections; only the audio length and reason are kept.
    /// </summary>
    public static DictationResult Empty(double seconds, string message) => new(
        DictationOutcome.NoSpeech, string.Empty, string.Empty, null, null,
        false, 0, 0, seconds, message, []);
}

/// <summary>
/// Speech-to-text → rule-based cleanup → dictionary corrections → optional AI translation/refinement,
/// producing the exact string that is inserted at the cursor.
///
/// Translation deliberately happens in one model pass: the text is transcribed first and then handed to
/// the AI together with the target language, so a conversion like Arabic → English is a single LLM prompt
/// rather than two chained models.
/// </summary>
public sealed class DictationPipeline
{
    private readonly ITranscriber _transcriber;
    /// <summary>
    /// Resolved on every run rather than stored, so a text model loaded or unloaded later is picked
    /// up.
    /// </summary>
    private readonly Func<ITextProcessor?> _textProcessor;
    private readonly Func<PromptLibrary> _prompts;

    public DictationPipeline(ITranscriber transcriber, Func<ITextProcessor?> textProcessor, Func<PromptLibrary>? prompts = null)
    {
        _transcriber = transcriber;
        _textProcessor = textProcessor;
        _prompts = prompts ?? (() => PromptLibrary.BuiltIn);
    }

    public async Task<DictationResult> ProcessAsync(
        float[] samples,
        DictationProfile profile,
        AppSettings settings,
        DictionaryData dictionary,
        IProgress<PipelineStage>? progress,
        CancellationToken ct)
    {
        double seconds = AudioAnalysis.Seconds(samples.Length);

        // Never transcribe silence or sub-300ms taps — Whisper hallucinates on empty input.
        if (seconds < AudioAnalysis.MinSpeechSeconds || !AudioAnalysis.ContainsSpeech(samples))
            return DictationResult.Empty(seconds, "No speech detected");

        // Checked after speech detection, so a silent tap never shows a configuration error.
        if (!_transcriber.IsConfigured)
            return Fail(seconds, "No speech model selected. Open Ralrorex Talk Flow → Speech model and download or choose one.");

        // Silence is trimmed before normalizing and padding is added last, so the added padding is
        // not trimmed away or scaled.
        float[] audio = AudioAnalysis.PadToMinimum(
            AudioAnalysis.PadEnd(AudioAnalysis.Normalize(AudioAnalysis.TrimSilence(samples, 250), 0.9f, 8f), 300),
            1.1);

        string? spokenCode = LanguageInfo.Code(profile.Spoken);
        string? targetCode = profile.TargetCode;
        // Read once so the translation decision and the refine pass use the same processor.
        ITextProcessor? processor = _textProcessor();

        var vocabulary = dictionary.VocabularyTerms.ToList();
        var corrector = new DictionaryCorrector(dictionary.Entries);
        // Shared by both corrector passes, so it collects corrections from before and after the AI
        // step.
        var corrections = new System.Collections.Generic.List<AppliedCorrection>();

        bool wantsTranslation = targetCode is not null && targetCode != spokenCode;

        // Whisper's multilingual model can translate non-English speech into English in the same pass,
        // so without an AI text model an English target still works. When the AI text model is available,
        // it handles every translation, including targets Whisper can't produce.
        bool whisperTranslates = wantsTranslation && targetCode == "en" && processor is null;
        // Fails before transcribing, so no time is spent on a result that could not be delivered
        // in the target language.
        if (wantsTranslation && !whisperTranslates && processor is null)
            return Fail(seconds, NeedsAiMessage(targetCode!));

        progress?.Report(PipelineStage.Transcribing);
        var sw = Stopwatch.StartNew();

        TranscriptionResult transcript;
        try
        {
            // If Whisper itself translates, the prompt has to steer it toward English — otherwise the
            // spoken language's prompt tells the decoder to keep writing the original language.
            string? whisperPrompt = whisperTranslates
                ? WhisperPrompts.Build("en", settings.Speech.Dialect, vocabulary, null)
                : WhisperPrompts.Build(spokenCode, settings.Speech.Dialect, vocabulary, settings.Speech.ExtraPrompt);

            transcript = await _transcriber.TranscribeAsync(
                new TranscriptionRequest(audio, spokenCode, whisperTranslates, whisperPrompt, vocabulary),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Error("Transcription failed", ex);
            return Fail(seconds, $"Speech recognition failed: {ex.Message}");
        }

        long transcribeMs = sw.ElapsedMilliseconds;
        string raw = transcript.Text.Trim();
        // The profile's language wins; detection is used only when the profile leaves it unset.
        string? detected = spokenCode ?? transcript.DetectedLanguage;

        if (RuleBasedCleaner.IsHallucinationOnly(raw))
            return DictationResult.Empty(seconds, "No speech detected") with { RawTranscript = raw, TranscribeMs = transcribeMs };

        if (whisperTranslates && !TextSignals.IsInLanguageScript(raw, "en"))
        {
            // Whisper occasionally returns the source language verbatim instead of a translation. Inserting
            // Arabic when the user asked for English would be actively wrong, so fail loudly and say why.
            Log.Warn("Whisper returned the spoken language instead of an English translation");
            return Fail(seconds, NeedsAiMessage("en"), raw, detected, transcribeMs);
        }

        // The language tag handed to the cleaner describes what the *source text* is, not where the
        // pipeline is ending up. When Whisper already translated to English, that's English even if the
        // user nominally spoke Arabic.
        string? cleanSource = whisperTranslates ? "en" : detected;

        string text = RuleBasedCleaner.Clean(raw, cleanSource, settings.Cleanup.RemoveFillers);
        text = corrector.Apply(text, corrections);

        // The target language when no translation pass runs: the profile's own output instead of
        // assuming same-as-input. Defaults to Arabic so a transcription never goes missing its tag.
        string finalTarget = whisperTranslates
            ? "en"
            : targetCode ?? detected ?? "ar";

        // AI runs for any translation it handles, or for plain transcription only when the profile
        // asks for cleanup.
        bool ranAi = processor is not null && !whisperTranslates && (wantsTranslation || profile.AiCleanup);
        long aiMs = 0;
        string? warning = null;

        // An empty cleaned text skips the model and falls through to the filler-only result below.
        if (ranAi && !string.IsNullOrWhiteSpace(text))
        {
            progress?.Report(PipelineStage.Cleaning);
            sw.Restart();

            // Every report from the refiner is treated as the switch to translating, whatever its
            // value.
            var onTranslating = new SyncProgress(() => progress?.Report(PipelineStage.Translating));

            RefineResult refined = await TextRefiner.RefineAsync(
                processor!, text, detected ?? "ar", finalTarget,
                settings.Speech.Dialect, settings.Cleanup.ArabicStyle, vocabulary,
                settings.Ai.Temperature, wantsTranslation,
                onTranslating, ct, _prompts()).ConfigureAwait(false);

            aiMs = sw.ElapsedMilliseconds;

            if (refined.Failed)
                return Fail(seconds, refined.Warning ?? "Translation failed", raw, detected, transcribeMs, aiMs);

            // Corrections are applied again because the model may rewrite terms the first pass
            // fixed.
            text = corrector.Apply(refined.Text, corrections);
            // Taken from the refiner, since it can finish without actually using the model.
            ranAi = refined.UsedAi;
            warning = refined.Warning;
        }

        // Cleanup can strip a transcript made only of fillers down to nothing.
        if (string.IsNullOrWhiteSpace(text))
            return DictationResult.Empty(seconds, "Only filler words were detected") with { RawTranscript = raw, TranscribeMs = transcribeMs };

        return new DictationResult(
            DictationOutcome.Success, text, raw, detected, finalTarget,
            ranAi, transcribeMs, aiMs, seconds, warning, corrections);
    }

    private static string NeedsAiMessage(string target) =>
        $"Translating to {LanguageInfo.EnglishName(target)} needs an AI model. " +
        "Open Ralrorex Talk Flow → AI model and download Gemma 3 4B.";

    /// <summary>
    /// Failures carry no output language and never report AI use, even when the AI pass ran.
    /// </summary>
    private static DictationResult Fail(double seconds, string message, string raw = "", string? detected = null, long transcribeMs = 0, long aiMs = 0) =>
        new(DictationOutcome.Failed, string.Empty, raw, detected, null,
            false, transcribeMs, aiMs, seconds, message, []);

    /// <summary>
    /// IProgress that forwards every report to a callback, used to signal the translating stage.
    /// </summary>
    private sealed class SyncProgress : IProgress<bool>
    {
        private readonly Action _onReport;
        public SyncProgress(Action onReport) => _onReport = onReport;
        public void Report(bool value) => _onReport();
    }
}
