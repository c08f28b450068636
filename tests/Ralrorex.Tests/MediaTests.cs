/*
 * Exercises the media code without real speech or language models. Fakes stand in for the
 * recognizer and the text model, record what they were given and answer with fixed text, so
 * transcription chunking, subtitle and translation output, clip choosing, caption timing and
 * ffmpeg command building can be checked exactly. The pipeline tests pass raw sample arrays at
 * AudioChunker.SampleRate, so a length in seconds is a sample count divided by that rate. One test
 * runs a real ffmpeg from the path in a temporary folder to make test videos, probe them and
 * render a clip.
 */
using System.Diagnostics;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Media.Core;

namespace Ralrorex.Tests;

public class MediaTests
{
    /// <summary>Stands where the writing model would answer: a numbered translation, a summary, or the clip moments.</summary>
    private sealed class Model(Func<LlmPrompt, string> answer) : ITextProcessor
    {
        public List<LlmPrompt> Prompts { get; } = [];
        public string Status => "test";

        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct)
        {
            // Prompts are recorded before the answer function runs, so a fake can pick its answer
            // by prompt content and a test can inspect the calls afterwards.
            Prompts.Add(prompt);
            return Task.FromResult(answer(prompt));
        }
    }

    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    /// <summary>Stands where Whisper would run: the same two utterances, moved by the chunk's offset, and its closing credits.</summary>
    private static TimedRecognizer Speech(List<TimeSpan> offsets) => (samples, language, offset, ct) =>
    {
        // Each call logs its chunk offset, so tests can count chunks and see where each cut fell.
        // The third segment is non-speech that the pipeline is expected to leave out.
        offsets.Add(offset);
        IReadOnlyList<TimedSegment> segments =
        [
            new(offset + S(1), offset + S(4), "Hello world, this is the first line."),
            new(offset + S(5), offset + S(9), "How are you?"),
            new(offset + S(9), offset + S(10), "[Music]"),
        ];
        return Task.FromResult((segments, "en"));
    };

    [Fact]
    public async Task FileIsTranscribedIntoTextSubtitlesTranslationAndSummary()
    {
        var settings = new MediaSettings { SpokenLanguage = "auto", TranslateTo = "de", SummaryLanguage = "en" };
        // The translation prompt is recognised by its system text; every other prompt, here only
        // the summary, gets the summary answer.
        var model = new Model(p => p.Messages[0].Content.Contains("translate video subtitles")
            ? "1. Hallo Welt, das ist die erste Zeile.\n2. Wie geht es dir?"
            : "Two people greet each other.");
        var offsets = new List<TimeSpan>();

        // Twenty seconds of samples is short enough to go as a single chunk at offset zero.
        var result = await MediaPipeline.RunAsync(new float[20 * AudioChunker.SampleRate], settings, Speech(offsets), model, null, default);

        Assert.Equal([TimeSpan.Zero], offsets);
        Assert.Equal(("en", S(20)), (result.Language, result.Duration));
        // Transcript lines are a [mm:ss] stamp plus the text, and the "[Music]" segment appears in
        // neither the transcript nor the subtitles.
        Assert.Equal("[00:01] Hello world, this is the first line.\n[00:05] How are you?\n", result.Transcript.Replace("\r", ""));
        Assert.Equal("1\n00:00:01,000 --> 00:00:04,000\nHello world, this is the first line.\n\n" +
                     "2\n00:00:05,000 --> 00:00:09,000\nHow are you?\n\n", result.Subtitles);
        // The translated subtitles keep the source cue start times of 1 s and 5 s, with the
        // numbered answer lines as their text.
        var translated = Srt.Parse(result.TranslatedSubtitles!);
        Assert.Equal("de", result.TranslationLanguage);
        Assert.Equal([S(1), S(5)], translated.Select(c => c.Start));
        Assert.Equal("Wie geht es dir?", translated[1].Text);
        Assert.Equal("Two people greet each other.", result.Summary);
        // The summary reads the words without their times.
        Assert.Equal("Hello world, this is the first line.\nHow are you?", model.Prompts[^1].Messages[1].Content.Replace("\r", "").Trim());
        Assert.Empty(result.Notes);
    }

    [Fact]
    public async Task WithoutAModelOnlyTheTranscriptAndSubtitlesAreMade()
    {
        var settings = new MediaSettings { TranslateTo = "ar" };
        var offsets = new List<TimeSpan>();

        // Seven minutes are cut in two at the quietest moment near five minutes.
        var samples = Enumerable.Repeat(0.5f, 420 * AudioChunker.SampleRate).ToArray();
        // Only the second starting at 290 s is silent, so the cut must fall inside it, which the
        // range check below allows for.
        Array.Fill(samples, 0f, 290 * AudioChunker.SampleRate, AudioChunker.SampleRate);
        var result = await MediaPipeline.RunAsync(samples, settings, Speech(offsets), null, null, default);

        Assert.Equal(2, offsets.Count);
        Assert.InRange(offsets[1].TotalSeconds, 290, 291);
        // Each chunk gives two speech segments, four in all, with the music lines dropped.
        Assert.Equal(4, result.Segments.Count);
        Assert.NotNull(result.Subtitles);
        Assert.Null(result.TranslatedSubtitles);
        Assert.Null(result.Summary);
        // Without a model, translation and summary are skipped; two notes are expected here
        // because both were asked for.
        Assert.Equal(2, result.Notes.Count);

        // A recognizer that finds nothing leads to a single explanatory note.
        var silent = await MediaPipeline.RunAsync(new float[AudioChunker.SampleRate], settings,
            (_, _, _, _) => Task.FromResult(((IReadOnlyList<TimedSegment>)[], "en")), null, null, default);
        Assert.Equal("No speech was found in this file.", Assert.Single(silent.Notes));
    }

    [Fact]
    public async Task LineTranslationFallsBackToOneAtATimeWhenALineIsMissing()
    {
        var model = new Model(p => p.Messages[1].Content.Contains("Translate:") ? "1. Eins" : "« Zwei »");

        var lines = await MediaPipeline.TranslateBatchAsync(model, ["One", "Two"], "en", "de", [], default);

        // One batch call plus one call per line: the batch answer is a line short, so both lines
        // are translated again one at a time, and the guillemets are stripped from each answer.
        Assert.Equal(3, model.Prompts.Count);
        Assert.Equal(["Zwei", "Zwei"], lines);
    }

    /// <summary>
    /// Twenty-four five-second sentences span two minutes; indices 3, 9, 15 and 21 are questions.
    /// </summary>
    private static readonly IReadOnlyList<TimedSegment> Talk = Enumerable.Range(0, 24)
        .Select(i => new TimedSegment(S(i * 5), S(i * 5 + 5), i % 6 == 3 ? $"Did you know this, number {i}?" : $"Sentence number {i}."))
        .ToList();

    [Fact]
    public async Task ClipMomentsAreChosenFromTheModelsAnswer()
    {
        var options = new ClipOptions(Count: 2, MinSeconds: 20, MaxSeconds: 60);
        // The answer puts prose before the array and includes an overlapping pick, a pick whose
        // end precedes its start, and a non-numeric score.
        var model = new Model(_ => """
            Here are the moments:
            [{"start":"00:04","end":"00:31","title":"The hook","reason":"Strong start","score":9,"hashtags":"#a #b"},
             {"start":"00:20","end":"00:50","title":"Overlaps","score":8},
             {"start":"01:00","end":"00:50","title":"Backwards","score":10},
             {"start":"01:10","end":"01:45","title":"Second","score":"high"}]
            """);

        // As ClipMaker.FindAsync joins them.
        var all = new List<ClipCandidate>();
        foreach (var part in ClipFinder.TranscriptParts(Talk))
            all.AddRange(ClipFinder.Parse(await model.CompleteAsync(ClipFinder.Prompt(part, options, "en"), default), Talk, options));
        var best = ClipFinder.Best(all, options.Count);

        Assert.Contains("[00:05] Sentence number 1.", model.Prompts[0].Messages[1].Content);
        Assert.Contains("20 to 60 seconds", model.Prompts[0].Messages[0].Content);
        // The hook's 4–31 s widens to the sentence bounds 0–35 s. "Overlaps" scores 8 but shares
        // time with the hook, and "Backwards" is invalid, so the second pick is "Second" at 70–105
        // s, whose score "high" counts as 5. Picks come back in time order.
        Assert.Equal([(S(0), S(35), "The hook", 9), (S(70), S(105), "Second", 5)],
            best.Select(c => (c.Start, c.End, c.Title, c.Score)));
        // Text that is not JSON yields no candidates rather than an exception.
        Assert.Empty(ClipFinder.Parse("{not json", Talk, options));
    }

    [Fact]
    public void WithoutAModelTheLiveliestMomentsAreTaken()
    {
        var options = new ClipOptions(Count: 3, MinSeconds: 15, MaxSeconds: 30);

        // Without a model, Lively chooses stretches from the transcript alone, within the option
        // lengths.
        var lively = ClipFinder.Lively(Talk, options);

        Assert.Equal(3, lively.Count);
        Assert.All(lively, c => Assert.InRange(c.Length.TotalSeconds, 15, 30));
        // Each holds a question, which makes a stretch lively.
        Assert.All(lively, c => Assert.Contains(Talk, s => s.Text.EndsWith('?') && s.Start >= c.Start && s.End <= c.End));
        // Consecutive clips must not overlap and must be in time order.
        Assert.True(lively.Zip(lively.Skip(1)).All(p => p.First.End <= p.Second.Start));
    }

    [Fact]
    public void RecordingCommandLines()
    {
        // The arguments are position 10,20, size 1281x721, 30 fps, mouse drawn, an audio pipe, and
        // the flag that here selects h264_mf.
        var withSound = FfmpegCommand.Build(10, 20, 1281, 721, 30, true, @"\\.\pipe\ralrorex-1", false, @"C:\Videos\My Recording.mp4");

        // The odd capture size is rounded down to the even 1280x720.
        Assert.Contains("-f gdigrab -framerate 30 -draw_mouse 1 -offset_x 10 -offset_y 20 -video_size 1280x720 -i desktop", withSound);
        Assert.Contains(@"-f s16le -ar 48000 -ac 2 -i \\.\pipe\ralrorex-1", withSound);
        Assert.Contains("-map 0:v -map 1:a -c:v h264_mf -b:v 3463503", withSound);
        // The output path is quoted because it contains a space.
        Assert.EndsWith("-c:a aac -b:a 192k -movflags +faststart \"C:\\Videos\\My Recording.mp4\"", withSound);

        // With no sound and no pipe, the mouse is hidden, libx264 is used, and no audio input, map
        // or codec is added.
        var silent = FfmpegCommand.Build(0, 0, 640, 480, 15, false, null, true, "out.mp4");
        Assert.Contains("-draw_mouse 0", silent);
        Assert.Contains("-c:v libx264", silent);
        Assert.DoesNotContain("-map 1:a", silent);
        Assert.DoesNotContain("-c:a", silent);
    }

    [Fact]
    public void ClipCommandFollowsTheFaceAndBurnsTheCaptions()
    {
        // Each sample is a time plus a face position as a fraction of the width, or null when
        // there is none. The path starts centred at 0.5, and each step closes 35% of the gap to
        // the face: 0.5 + 0.35 × 0.4 = 0.64, then 0.731, then 0.79. A null sample keeps the last
        // position.
        var path = ClipFraming.Path([(0, null), (1, 0.9), (2, 0.9), (3, 0.9), (4, null)], cropFraction: 0.3);
        Assert.Equal([0.5, 0.64, 0.731, 0.79, 0.79], path.Select(p => Math.Round(p.X, 3)));

        var filter = ClipFraming.Filter(1920, 1080, "face", path.Take(2).ToList(), "clip.ass");
        // A 1920x1080 source gets a 608 px crop (1080 × 9/16 = 607.5), whose left edge is centre ×
        // 1920 − 304: 656 at 0.5 and 924.8 at 0.64. The x expression moves linearly between the
        // two over the first second and then holds. Commas inside it are escaped for the filter
        // graph.
        Assert.Equal(@"[0:v]crop=608:1080:if(lt(t\,1)\,656+(268.8)*(t-0)/1\,924.8):0,scale=1080:1920,setsar=1,subtitles=clip.ass:fontsdir=fonts[v]", filter);
        // A source that is already taller than wide gets a different graph, one that begins by
        // splitting the stream.
        Assert.StartsWith("[0:v]split[a][b];", ClipFraming.Filter(1080, 1920, "face", path, null));
        // The "center" mode ignores the path and keeps the crop at x 656.
        Assert.Contains("crop=608:1080:656:0", ClipFraming.Filter(1920, 1080, "center", path, null));

        var command = ClipFraming.Command("in.mp4", S(12.5), S(30), filter, false, "01 Clip.mp4");
        // Seeking comes before -i, the filter output [v] is mapped, and audio is mapped only if
        // present through "0:a?".
        Assert.Equal(["-ss", "12.5", "-t", "30", "-i", "in.mp4", "-filter_complex", filter, "-map", "[v]", "-map", "0:a?", "-c:v", "h264_mf"],
            command.Skip(4).Take(14));
        Assert.Equal("01 Clip.mp4", command[^1]);
    }

    [Fact]
    public void CaptionsAreTheClipsWordsInShortGroups()
    {
        var segments = new List<TimedSegment> { new(S(10), S(12), "hi there {you}"), new(S(12), S(14), "bye now.") , new(S(30), S(31), "later") };

        // Only words inside 11–20 s are kept, with times relative to 11 s: the first kept word
        // starts at 0, and "now." ends at 14 − 11 = 3. "later" at 30 s lies outside.
        var words = ClipCaptions.Words(segments, S(11), S(20));
        var ass = ClipCaptions.Ass(words, new ClipOptions(Captions: "pop", Position: "top"));

        Assert.Equal(["there", "{you}", "bye", "now."], words.Select(w => w.Text));
        Assert.Equal(0, words[0].Start);
        Assert.Equal(3, words[^1].End, 3);
        // The style line carries the Cairo font at size 96, and the "top" position shows up as
        // alignment 8 in it.
        Assert.Contains("Style: Main,Cairo,96,", ass);
        Assert.Contains(",8,70,70,260,1", ass);
        var events = ass.Split('\n').Where(l => l.StartsWith("Dialogue:")).ToList();
        Assert.Equal(2, events.Count);
        // Braces become parentheses, since ASS reads braces as override tags, and here three words
        // make up the first event.
        Assert.EndsWith("there (you) bye", events[0]);
        Assert.StartsWith("Dialogue: 0,0:00:01.88,0:00:03.00,Main", events[1]);
        // ASS times have centiseconds, so 83.456 s becomes 1 min 23.45 s, with the extra digit
        // dropped rather than rounded.
        Assert.Equal("0:01:23.45", ClipCaptions.AssTime(83.456));
    }

    private static (int Exit, string Errors) Ffmpeg(string folder, params string[] args)
    {
        // Standard output is drained in the background while standard error is read to the end, so
        // neither pipe can fill and stall the process. ffmpeg writes its stream report to standard
        // error, which the probe checks parse.
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        _ = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, errors);
    }

    /// <summary>Uses Debian's ffmpeg: the videos are made here, and read back as the app reads them.</summary>
    [Fact]
    public void VideoProbeReadsFfmpegsReportAndTheClipCommandRuns()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Makes a 3 s 640x360 test video with a tone, then a stream copy of it whose video
            // carries rotate=90.
            Assert.Equal(0, Ffmpeg(folder, "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=10",
                "-f", "lavfi", "-i", "sine=frequency=440", "-t", "3", "-c:v", "mpeg4", "-c:a", "aac", "-shortest", "wide.mp4").Exit);
            Assert.Equal(0, Ffmpeg(folder, "-hide_banner", "-loglevel", "error", "-i", "wide.mp4", "-c", "copy",
                "-metadata:s:v:0", "rotate=90", "turned.mp4").Exit);

            var wide = VideoProbe.Parse(Ffmpeg(folder, "-hide_banner", "-i", "wide.mp4").Errors);
            var turned = VideoProbe.Parse(Ffmpeg(folder, "-hide_banner", "-i", "turned.mp4").Errors);

            Assert.Equal((640, 360), (wide!.Value.Width, wide.Value.Height));
            Assert.InRange(wide.Value.Duration.TotalSeconds, 2.9, 3.1);
            // The rotation tag makes the probe report the turned size, 360x640.
            Assert.Equal((360, 640), (turned!.Value.Width, turned.Value.Height));
            // A report with only an audio stream has no video size, so Parse returns null.
            Assert.Null(VideoProbe.Parse("Input #0, wav, from 'a.wav':\n  Stream #0:0: Audio: pcm_s16le, 16000 Hz, mono"));

            // A framed, captioned clip as ClipMaker renders it, with the encoder ffmpeg has here.
            var words = ClipCaptions.Words([new TimedSegment(S(0), S(3), "one two three four")], S(0.5), S(2.5));
            File.WriteAllText(Path.Combine(folder, "clip.ass"), ClipCaptions.Ass(words, new ClipOptions(Captions: "highlight")));
            // The crop fraction is the 9:16 width at this height over the full width: 360 × 9/16 =
            // 202.5 of 640.
            var filter = ClipFraming.Filter(640, 360, "face", ClipFraming.Path([(0, 0.2), (1, 0.8)], 360 * 9.0 / 16 / 640), "clip.ass");
            // The true flag selects libx264, as in the silent recording command above.
            var command = ClipFraming.Command("wide.mp4", S(0.5), S(2), filter, true, "01 Clip.mp4");
            var run = Ffmpeg(folder, [.. command]);

            Assert.True(run.Exit == 0, run.Errors);
            var clip = VideoProbe.Parse(Ffmpeg(folder, "-hide_banner", "-i", "01 Clip.mp4").Errors);
            // The rendered clip comes out upright at 1080x1920 and close to the requested 2 s.
            Assert.Equal((1080, 1920), (clip!.Value.Width, clip.Value.Height));
            Assert.InRange(clip.Value.Duration.TotalSeconds, 1.9, 2.1);
        }
        finally { Directory.Delete(folder, true); }
    }
}
