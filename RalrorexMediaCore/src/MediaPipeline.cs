/*
 * Turns a long 16 kHz sample array into recognised segments, a transcript, SRT subtitles, and
 * optionally a translated SRT and a summary. RunAsync fixes the order: AudioChunker cuts the audio
 * at quiet points, each chunk goes to the recognizer, and IsNoise drops filler lines. Only after
 * all chunks are heard do translation (TranslateBatchAsync) and summarising (SummarizeAsync) call
 * the text model. A missing model adds a note instead of failing, and every exit reports progress
 * 1.0 through Finish.
 */
using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Media.Core;

public sealed class MediaResult
{
    public string? Language { get; set; }
    public TimeSpan Duration { get; set; }
    public string? Subtitles { get; set; }
    public List<TimedSegment> Segments { get; } = [];
    public string Transcript { get; set; } = string.Empty;
    public string? TranslatedSubtitles { get; set; }
    public string? TranslationLanguage { get; set; }
    public string? Summary { get; set; }
    public List<string> Notes { get; } = [];
}

/// <summary>Turns a sample array into subtitles, a spoken-word transcript, a translation and a summary.</summary>
public static class MediaPipeline
{
    /// <summary>
    /// Cues per translation request; each request also carries up to three earlier cues as context.
    /// </summary>
    private const int TranslateBatch = 12;

    public static async Task<MediaResult> RunAsync(float[] samples, MediaSettings settings,
        TimedRecognizer recognize, ITextProcessor? llm, IProgress<(double, string)>? progress, CancellationToken ct)
    {
        // Assumes the samples are at AudioChunker.SampleRate: 480,000 samples give 30 seconds.
        var result = new MediaResult { Duration = TimeSpan.FromSeconds(samples.Length / (double)AudioChunker.SampleRate) };
        // "auto" becomes null so the first chunk is detected; language ??= detected then pins that
        // language for every later chunk.
        var language = settings.SpokenLanguage == "auto" ? null : settings.SpokenLanguage;
        var chunks = AudioChunker.Cuts(samples.Length, AudioChunker.EnergyOf(samples));
        // Recognition fills 70% of the progress bar when model work follows, otherwise all of it.
        var hearShare = llm is not null && ((settings.MakeSubtitles && settings.TranslateTo != "none") || settings.MakeSummary) ? 0.7 : 1.0;
        for (var i = 0; i < chunks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (from, length) = chunks[i];
            progress?.Report((hearShare * i / chunks.Count,
                "Recognising speech " + TranscriptText.Stamp(TimeSpan.FromSeconds(from / (double)AudioChunker.SampleRate)) +
                " of " + TranscriptText.Stamp(result.Duration)));
            var chunk = samples.AsSpan(from, length).ToArray();
            var (segments, detected) = await recognize(chunk, language,
                TimeSpan.FromSeconds(from / (double)AudioChunker.SampleRate), ct).ConfigureAwait(false);
            language ??= detected;
            // Takes the first chunk's detection, or the fixed language when nothing was detected.
            result.Language ??= detected ?? language;
            result.Segments.AddRange(segments.Where(s => !IsNoise(s.Text)));
        }
        result.Language ??= language;
        result.Transcript = TranscriptText.Write(result.Segments);
        var cues = SubtitleBuilder.FromSegments(result.Segments, settings.LineChars);
        if (settings.MakeSubtitles) result.Subtitles = Srt.Write(cues);
        // Subtitles may already hold an empty SRT here; Finish still drives progress to 1.0.
        if (result.Segments.Count == 0) { result.Notes.Add("No speech was found in this file."); return Finish(); }

        var target = settings.TranslateTo;
        // When Language stayed null, the comparison never matches, so translation runs with "auto"
        // as the source.
        if (settings.MakeSubtitles && target != "none" && target != result.Language)
        {
            if (llm is null)
            {
                result.Notes.Add("Translated subtitles need an AI model (Write → Writing tools).");
            }
            else
            {
                var translated = new List<SubtitleCue>(cues.Count);
                for (var i = 0; i < cues.Count; i += TranslateBatch)
                {
                    ct.ThrowIfCancellationRequested();
                    // With a summary pending, translation spans 0.7 to 0.88: at cue 12 of 48, 0.7
                    // + 0.3 × 0.6 × 0.25 = 0.745.
                    progress?.Report((hearShare + (1 - hearShare) * (settings.MakeSummary ? 0.6 : 1) * i / cues.Count,
                        $"Translating subtitles {i + 1}–{Math.Min(cues.Count, i + TranslateBatch)} of {cues.Count}"));
                    var batch = cues.Skip(i).Take(TranslateBatch).ToList();
                    // The context is the up to three cues before the batch; at i = 0 it is empty,
                    // and at i = 12 it is cues 9–11.
                    var before = cues.Skip(Math.Max(0, i - 3)).Take(Math.Min(3, i)).Select(c => c.Text.Replace('\n', ' ')).ToList();
                    var lines = await TranslateBatchAsync(llm, batch.Select(c => c.Text).ToList(),
                        result.Language ?? "auto", target, before, ct).ConfigureAwait(false);
                    // Indexes lines by position, so it needs one translated line per cue; with,
                    // keeps each cue's timing and only replaces and re-wraps the text.
                    translated.AddRange(batch.Select((c, k) => c with { Text = SubtitleBuilder.Wrap(lines[k], settings.LineChars) }));
                }
                result.TranslatedSubtitles = Srt.Write(translated);
                result.TranslationLanguage = target;
            }
        }

        if (settings.MakeSummary)
        {
            if (llm is null)
            {
                result.Notes.Add("The summary needs an AI model (Write → Writing tools).");
            }
            else
            {
                progress?.Report((0.92, "Writing the summary"));
                result.Summary = await SummarizeAsync(llm, TranscriptText.Write(result.Segments, withTimes: false),
                    settings.SummaryLanguage, ct).ConfigureAwait(false);
            }
        }
        return Finish();

        MediaResult Finish()
        {
            progress?.Report((1.0, "Done"));
            return result;
        }
    }

    /// <summary>When a batch comes back with a line missing, the lines are translated again
    /// one cue at a time.</summary>
    public static async Task<IReadOnlyList<string>> TranslateBatchAsync(ITextProcessor llm,
        IReadOnlyList<string> lines, string from, string to, IReadOnlyList<string> before, CancellationToken ct)
    {
        var answer = await llm.CompleteAsync(MediaPrompts.TranslateLines(lines, from, to, before), ct).ConfigureAwait(false);
        var parsed = MediaPrompts.ParseLines(answer, lines.Count);
        // A null parse sends the batch down the cue-by-cue path, which always yields one line per
        // input.
        if (parsed is not null) return parsed;

        Log.Info($"Media: batch of {lines.Count} subtitles came back incomplete; translating one by one");
        var single = new List<string>(lines.Count);
        foreach (var line in lines)
            single.Add(LlmOutputSanitizer.Sanitize(await llm.CompleteAsync(MediaPrompts.TranslateOne(line.Replace('\n', ' '), from, to), ct).ConfigureAwait(false)).Trim());
        return single;
    }

    public static async Task<string> SummarizeAsync(ITextProcessor llm, string transcript, string language, CancellationToken ct)
    {
        // A single part is summarised directly; otherwise each part is summarised on its own and
        // the summaries are combined in one more call.
        var parts = MediaPrompts.Parts(transcript, 6000);
        if (parts.Count == 1)
            return LlmOutputSanitizer.Sanitize(await llm.CompleteAsync(MediaPrompts.Summarize(parts[0], language, isPart: false), ct).ConfigureAwait(false)).Trim();
        var summaries = new List<string>();
        foreach (var part in parts)
            summaries.Add(LlmOutputSanitizer.Sanitize(await llm.CompleteAsync(MediaPrompts.Summarize(part, language, isPart: true), ct).ConfigureAwait(false)).Trim());
        return LlmOutputSanitizer.Sanitize(await llm.CompleteAsync(MediaPrompts.CombineSummaries(summaries, language), ct).ConfigureAwait(false)).Trim();
    }

    /// <summary>What whisper writes for audio with nothing to transcribe — and for its own closing credits.</summary>
    public static bool IsNoise(string text)
    {
        // Removes bracketed and parenthesised text and ♪, then trims dots and spaces, so "[Music]"
        // or "♪♪" become empty and count as noise.
        var t = Regex.Replace(text, @"\[[^\]]*\]|\([^)]*\)|♪", string.Empty).Trim().Trim('.', ' ').ToLowerInvariant();
        return t.Length == 0 || t.StartsWith("untertitel", StringComparison.Ordinal) || t.Contains("amara.org", StringComparison.Ordinal)
            || t is "untertitelung des zdf, 2020" or "thanks for watching" or "اشترك في القناة";
    }
}

/// <summary>Cuts audio at quiet moments, into chunks of about five minutes by default.</summary>
public static class AudioChunker
{
    public const int SampleRate = 16000;

    public static IReadOnlyList<(int Start, int Length)> Cuts(int totalSamples, Func<int, int, double> energy,
        int chunkSeconds = 300, int searchSeconds = 20)
    {
        var chunks = new List<(int, int)>();
        var chunk = chunkSeconds * SampleRate;
        // Searches up to 20 seconds each side of the target, but never more than half a chunk.
        var search = Math.Min(searchSeconds * SampleRate, chunk / 2);
        const int Window = 1600; // 100 ms
        var start = 0;
        // Splits only while more than 1.2 chunks remain, so with 300-second chunks a remainder of
        // up to 360 seconds stays whole instead of leaving a tiny tail.
        while (totalSamples - start > chunk + chunk / 5)
        {
            var target = start + chunk;
            var cut = target;
            var quietest = double.MaxValue;
            // Uses 100 ms windows stepped by 50 ms and cuts at the centre of the quietest one; if
            // no window fits before the end, the cut stays at the target.
            for (var p = target - search; p + Window <= target + search && p + Window <= totalSamples; p += Window / 2)
            {
                var level = energy(p, Window);
                if (level < quietest) { quietest = level; cut = p + Window / 2; }
            }
            chunks.Add((start, cut - start));
            start = cut;
        }
        chunks.Add((start, totalSamples - start));
        return chunks;
    }

    /// <summary>
    /// Returns the mean square of the window clipped to the array; the Max(1, …) gives 0 for an
    /// empty window instead of dividing by zero.
    /// </summary>
    public static Func<int, int, double> EnergyOf(float[] samples)
        => (from, count) =>
        {
            double sum = 0;
            var until = Math.Min(samples.Length, from + count);
            for (var i = Math.Max(0, from); i < until; i++) sum += samples[i] * samples[i];
            return sum / Math.Max(1, until - from);
        };
}
