/*
 * Tests for the call-translation core: resampling capture audio to 16 kHz mono, cutting speech
 * into utterances at pauses, storing and exporting call transcripts, building translation and
 * summary prompts and cleaning model answers, and persisting call settings. Each test instance
 * owns a temporary folder with a random GUID name, and Dispose removes it recursively. Tone
 * generates sine waves at any rate. Crossings counts cycles so the pitch can be checked after
 * resampling.
 */
using Ralrorex.Calls.Core;

namespace Ralrorex.Tests;

public class CallsTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps the folders of separate tests and runs apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rf-calls-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder is deleted only if a test created it, and recursively because the tests leave
        // files inside it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Sample i is amplitude·sin(2π·hz·i/rate), and the length is seconds·rate truncated. Tone(1.5)
    /// at the default 16 kHz has 24000 samples, and Tone(1, rate: 48000) has 48000.
    /// </summary>
    private static float[] Tone(double seconds, double hz = 440, double amplitude = 0.3, int rate = 16000)
        => Enumerable.Range(0, (int)(seconds * rate)).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    /// <summary>
    /// Counts steps from a negative sample to a non-negative one, which for a clean sine is one per
    /// cycle, so one second at 440 Hz gives about 440.
    /// </summary>
    private static int Crossings(float[] s) => Enumerable.Range(1, s.Length - 1).Count(i => s[i - 1] < 0 && s[i] >= 0);

    [Fact]
    public void StereoAt48kHzIsStreamedTo16kHzMonoKeepingLengthAndPitch()
    {
        // One second of a 440 Hz tone in the left channel and its copy in the right, as WASAPI
        // hands it over in blocks of odd sizes.
        var mono48 = Tone(1, rate: 48000);
        // Each mono sample is written twice as an L,R pair, giving 96000 floats for one second.
        var stereo = mono48.SelectMany(v => new[] { v, v }).ToArray();
        // Takes 48 kHz input with 2 interleaved channels and produces 16 kHz output, a 3:1 rate
        // reduction after mixing down.
        var resampler = new Resampler(48000, 2, 16000);
        var output = new List<float>();
        // Blocks of 2·997 floats always hold whole stereo frames. Because 997 is not a multiple of
        // 3, block edges fall between output samples, which tests that state carries across
        // Process calls. The last block is shorter.
        for (int i = 0; i < stereo.Length; i += 2 * 997)
            output.AddRange(resampler.Process(stereo.AsSpan(i, Math.Min(2 * 997, stereo.Length - i))));

        // 48000 input frames at 3:1 give 16000 output samples, with one sample of tolerance either
        // way.
        Assert.InRange(output.Count, 15999, 16001);
        // The pitch is kept if one second still holds about 440 upward crossings.
        Assert.InRange(Crossings([.. output]), 439, 441);
        // Compares against a tone generated directly at 16 kHz, allowing 0.01 of difference per
        // sample.
        Assert.Equal(Tone(1), output.Take(16000), new FloatClose(0.01f));

        // Channels are averaged; PCM16 is read little-endian into -1..1.
        Assert.Equal([0.5f], new Resampler(16000, 2, 16000).Process([1f, 0f]));
        // The bytes 0x00,0x40 read little-endian are 16384, half of 32768, so 0.5. The bytes
        // 0x00,0x80 are -32768, so -1.
        Assert.Equal([0.5f, -1f], Resampler.FromPcm16([0x00, 0x40, 0x00, 0x80]));
    }

    /// <summary>
    /// Lets Assert.Equal compare float sequences within a tolerance. GetHashCode returns one
    /// constant so any two values judged equal also hash equal.
    /// </summary>
    private sealed class FloatClose(float tolerance) : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) <= tolerance;
        public int GetHashCode(float v) => 0;
    }

    [Fact]
    public void SpeechIsCutAtThePauseAtTheCapAndBlipsAreDropped()
    {
        // The 700 matches the 700 ms pause the test relies on below. The 0.5 is the bound Level
        // must exceed while the tone plays.
        var segmenter = new SpeechSegmenter(0.5, 700);
        // One second of zeros at 16 kHz.
        var silence = new float[16000];
        var utterances = new List<float[]>();
        // Collects every finished utterance that Push returns, in order, so the assertions can
        // count and measure them.
        void Feed(float[] samples)
        {
            // In 100 ms blocks, as the capture delivers them.
            for (int i = 0; i < samples.Length; i += 1600) utterances.AddRange(segmenter.Push(samples[i..Math.Min(samples.Length, i + 1600)]));
        }

        // The leading silence gives the segmenter quiet audio before the tone, which the expected
        // 200 ms pre-roll is taken from.
        Feed(silence);
        Feed(Tone(1.5));
        Assert.True(segmenter.InSpeech);
        // Level exceeds 0.5 even though the tone's amplitude is only 0.3.
        Assert.True(segmenter.Level > 0.5);
        Feed(silence);                                       // 1 s of quiet: past the 700 ms pause
        var first = Assert.Single(utterances);
        // 200 ms of pre-roll, the speech, and 200 ms of the pause.
        Assert.InRange(first.Length / 16000.0, 1.85, 1.95);
        Assert.False(segmenter.InSpeech);

        Feed(Tone(0.1));                                     // a click: under 300 ms of speech
        Feed(silence);
        // The 0.1 s click followed by silence yields no second utterance.
        Assert.Single(utterances);

        Feed(Tone(12));                                      // one long sentence
        // A 12 s tone is cut at a cap: the second utterance is 9.0 s to two decimals and is
        // emitted while the tone is still being fed, with no pause needed.
        Assert.Equal(9.0, utterances[1].Length / 16000.0, 2);
        Assert.True(segmenter.InSpeech);
        var tail = segmenter.Flush();
        Assert.NotNull(tail);
        // Flush returns the unfinished rest, and 12 s minus the 9 s already cut leaves about 3 s.
        Assert.InRange(tail.Length / 16000.0, 2.9, 3.3);
        // A second Flush has nothing left and returns null.
        Assert.Null(segmenter.Flush());
    }

    [Fact]
    public void CallIsSavedListedWrittenAsMarkdownAndDeleted()
    {
        var store = new CallStore(_dir);
        var call = new CallTranscript { TheirLanguage = "de", MyLanguage = "ar", Started = new DateTime(2025, 5, 1, 10, 0, 0) };
        call.Lines.Add(new CallLine { Speaker = Speaker.Them, Time = call.Started.AddSeconds(5), Original = "Guten Tag, hier ist die Praxis.", OriginalLanguage = "de", TranslationLanguage = "ar", Translation = "مرحباً، هنا العيادة." });
        call.Lines.Add(new CallLine { Speaker = Speaker.Me, Time = call.Started.AddSeconds(9), Original = "أريد موعداً", OriginalLanguage = "ar", TranslationLanguage = "de" });
        call.Ended = call.Started.AddMinutes(2);
        store.Save(call);
        call.Summary = "Termin vereinbart.";
        // Saving the same call again must leave a single stored entry that now holds the summary,
        // because All lists two calls, not three.
        store.Save(call);                                    // saved again with its summary
        // Started a day earlier, so it lists after call: All returns the newest first.
        var older = new CallTranscript { Started = call.Started.AddDays(-1) };
        store.Save(older);

        var all = store.All();
        Assert.Equal([call.Id, older.Id], all.Select(c => c.Id));
        var loaded = all[0];
        Assert.Equal(("Termin vereinbart.", 2, "مرحباً، هنا العيادة.", Speaker.Me), (loaded.Summary, loaded.Lines.Count, loaded.Lines[0].Translation, loaded.Lines[1].Speaker));
        // The title is "Call on " followed by Started formatted as year-month-day hours:minutes.
        Assert.Equal("Call on 2025-05-01 10:00", loaded.Title);

        var md = loaded.ToMarkdown();
        Assert.StartsWith("# Call on 2025-05-01 10:00", md);
        // The summary comes before the first transcript line.
        Assert.True(md.IndexOf("Termin vereinbart.") < md.IndexOf("Guten Tag"));
        // A translated line is the bold speaker, the time in parentheses, the original, then the
        // translation as a quote on the next line. The untranslated Me line ends with a blank
        // line.
        Assert.Contains("**Them** (10:00:05): Guten Tag, hier ist die Praxis.\n> مرحباً، هنا العيادة.", md);
        Assert.Contains("**Me** (10:00:09): أريد موعداً\n\n", md);
        // The Markdown path is the call's Id plus .md, inside the store folder.
        Assert.Equal(Path.Combine(_dir, call.Id + ".md"), store.MarkdownPath(call));

        File.WriteAllText(store.MarkdownPath(loaded), md);
        store.Delete(loaded);
        // Delete also removes the call's Markdown file.
        Assert.False(File.Exists(store.MarkdownPath(loaded)));
        Assert.Equal([older.Id], store.All().Select(c => c.Id));
        store.DeleteAll();
        Assert.Empty(store.All());
    }

    [Fact]
    public void TranslationPromptCarriesLanguagesAndContextAndAnswersAreCleaned()
    {
        // The arguments are the sentence, the source and target language codes, and the
        // conversation so far as text.
        var prompt = CallPrompts.Translate("Wann passt es Ihnen?", "de", "ar", "Them: Hallo\nMe: مرحبا");
        // The language codes appear as English language names in the system message.
        Assert.Contains("from German into Arabic", prompt.Messages[0].Content);
        Assert.Equal("Conversation so far:\nThem: Hallo\nMe: مرحبا\n\nTranslate this sentence:\nWann passt es Ihnen?", prompt.Messages[1].Content);
        // With empty context, the user message is the bare sentence without headings.
        Assert.Equal("Hi", CallPrompts.Translate("Hi", "en", "de", "").Messages[1].Content);

        // Clean drops the think block, the surrounding quotes and the whitespace.
        Assert.Equal("متى يناسبك؟", CallPrompts.Clean("<think>short</think>\n\"متى يناسبك؟\"\n"));
        // Line breaks with their indentation collapse to single spaces, and the ends are trimmed.
        Assert.Equal("Ja, genau.", CallPrompts.CleanTranscript("  Ja,\n  genau. "));
        Assert.True(CallPrompts.IsHallucination("Untertitel der Amara.org-Community"));
        Assert.True(CallPrompts.IsHallucination(" [Musik] "));
        // Subtitle credit lines and bracketed sound tags count as hallucinations, but ordinary
        // speech does not.
        Assert.False(CallPrompts.IsHallucination("Ich habe morgen um zehn Zeit."));

        var summary = CallPrompts.Summarize(new CallTranscript { MyLanguage = "en", Lines = [new CallLine { Speaker = Speaker.Them, Original = "Hallo", Translation = "Hello" }] });
        Assert.Contains("in English", summary.Messages[0].Content);
        // Each line is given as "Speaker: original (translation)", and the summary is asked for in
        // MyLanguage's English name.
        Assert.Equal("Them: Hallo (Hello)", summary.Messages[1].Content);
    }

    [Fact]
    public void CallSettingsAreKept()
    {
        var path = Path.Combine(_dir, "settings.json");
        // The file does not exist yet, so Load returns the defaults checked next.
        var settings = CallSettings.Load(path);
        Assert.Equal(("de", "ar", 700, "default", true), (settings.TheirLanguage, settings.MyLanguage, settings.PauseMs, settings.TheirSource, settings.SaveTranscripts));
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        settings.ListenToMe = false;
        settings.SaveTranscripts = false;
        settings.TheirSource = "app:Teams";
        // PropertyChanged fires once per changed property, in the order of assignment.
        Assert.Equal(["ListenToMe", "SaveTranscripts", "TheirSource"], changed);
        settings.Save(path);

        var loaded = CallSettings.Load(path);
        // Load reads back the values that Save wrote.
        Assert.Equal((false, false, "app:Teams"), (loaded.ListenToMe, loaded.SaveTranscripts, loaded.TheirSource));
    }
}
