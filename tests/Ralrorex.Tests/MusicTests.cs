/*
 * Exercises the music helpers without running an engine. It covers lyric prompts and lyric
 * cleanup, the JSON bodies that AceProtocol builds and reads, splitting multipart answers,
 * unpacking the engine archive, and saving settings and tracks. Writer stands in for a model: it
 * records the prompt it gets and returns a fixed reply, so a test can check what was sent. The
 * tests that touch disk each work in a fresh temp folder and delete it in finally, so a failing
 * assertion still cleans up.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Music.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;

namespace Ralrorex.Tests;

public class MusicTests
{
    /// <summary>Stands where the lyric writer's model would answer: keeps the prompt, gives a set answer.</summary>
    private sealed class Writer(string answer) : ITextProcessor
    {
        /// <summary>
        /// Public so the test can read back exactly what was sent; it stays null until
        /// CompleteAsync runs.
        /// </summary>
        public LlmPrompt? Prompt;
        public string Status => "test";

        /// <summary>
        /// Ignores the token and returns an already completed task, so awaiting it never yields.
        /// </summary>
        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct)
        {
            Prompt = prompt;
            return Task.FromResult(answer);
        }
    }

    [Fact]
    public async Task LyricsAreAskedForInTheSongsLanguageAndCleaned()
    {
        // The reply wraps the lyrics in a chat preamble and a code fence and has one CRLF; the
        // expected result below has all three removed and the CRLF turned into LF.
        var writer = new Writer("Sure! Here are your lyrics:\n```\n[Verse]\nNight falls slow\r\n[Chorus]\nStay, stay, stay\n```");

        // As MusicModule.WriteLyricsAsync joins them.
        var lyrics = MusicPrompts.CleanLyrics(await writer.CompleteAsync(MusicPrompts.Lyrics(" rain in Berlin ", "lofi", "de", 200), default));

        Assert.Equal("[Verse]\nNight falls slow\n[Chorus]\nStay, stay, stay", lyrics);
        // The language code "de" must appear as the language name in the system message, and that
        // message must ask for three verses.
        Assert.Contains("German", writer.Prompt!.Messages[0].Content);
        Assert.Contains("three verses", writer.Prompt.Messages[0].Content);
        // The user message trims the idea's outer spaces and puts the idea and the style on
        // separate lines.
        Assert.Equal("Song idea: rain in Berlin\nMusic style: lofi", writer.Prompt.Messages[1].Content);
        // The title is expected to come from the lyrics, not from the style.
        Assert.Equal("Stay", MusicPrompts.Title("lofi", lyrics));
    }

    [Fact]
    public void LmBodyCarriesTheRequestAndSynthBodyTheRecipes()
    {
        // Per the assertions, the positional arguments are caption, lyrics, instrumental flag,
        // vocal language, duration 90, bpm 0, seed -1 and batch size 2.
        var sung = new SongRequest("arabic pop, oud", " [Verse]\nYa leil ", false, "ar", 90, 0, -1, 2);

        // Lm trims the lyrics and copies the chosen model set's Lm name into lm_model.
        var lm = AceProtocol.Lm(sung, MusicModels.Light).AsObject();

        Assert.Equal("arabic pop, oud", (string?)lm["caption"]);
        Assert.Equal("[Verse]\nYa leil", (string?)lm["lyrics"]);
        Assert.Equal(90, (int?)lm["duration"]);
        Assert.Equal(2, (int?)lm["lm_batch_size"]);
        Assert.Equal(-1, (long?)lm["seed"]);
        Assert.Equal("ar", (string?)lm["vocal_language"]);
        Assert.Equal(MusicModels.Light.Lm, (string?)lm["lm_model"]);
        // A bpm of 0 leaves the key out rather than sending zero.
        Assert.False(lm.ContainsKey("bpm"));

        // When Instrumental is set, the lyrics become the [Instrumental] tag and vocal_language is
        // dropped, while a nonzero bpm is sent.
        var instrumental = AceProtocol.Lm(sung with { Instrumental = true, Bpm = 120 }, MusicModels.Light).AsObject();
        Assert.Equal("[Instrumental]", (string?)instrumental["lyrics"]);
        Assert.Equal(120, (int?)instrumental["bpm"]);
        Assert.False(instrumental.ContainsKey("vocal_language"));

        var recipes = JsonNode.Parse("""[{"caption":"a","bpm":96},{"caption":"b","bpm":100}]""")!.AsArray();
        // Synth turns each recipe into one entry in the same order and adds the set's Dit name as
        // synth_model.
        var synth = AceProtocol.Synth(recipes, MusicModels.Best).AsArray();
        Assert.Equal(2, synth.Count);
        Assert.Equal("b", (string?)synth[1]!["caption"]);
        Assert.Equal(MusicModels.Best.Dit, (string?)synth[0]!["synth_model"]);
        // The parsed input stays unchanged, so Synth writes synth_model into copies and not into
        // the given nodes.
        Assert.False(recipes[0]!.AsObject().ContainsKey("synth_model"));
    }

    [Fact]
    public void EngineArchiveIsUnpackedBesideAceServer()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // As MusicModule.InstallAsync joins them: the archive downloaded into the engine folder, then unpacked.
            var folder = PackStore.FolderOf(root, MusicModels.Engine);
            Directory.CreateDirectory(folder);
            var zip = Path.Combine(folder, "acestep-windows-x64.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Every entry sits under one top-level folder, yet ggml.dll is expected directly
                // in the engine folder, so Unpack removes that level.
                archive.CreateEntry("acestep-windows-x64/");
                foreach (var name in new[] { "acestep-windows-x64/ace-server.exe", "acestep-windows-x64/ggml.dll" })
                {
                    using var entry = new StreamWriter(archive.CreateEntry(name).Open());
                    entry.Write(name);
                }
            }

            // The zip alone in the engine folder does not count as installed.
            Assert.False(PackStore.IsInstalled(root, MusicModels.Engine));
            MusicModels.Unpack(zip, folder);

            Assert.True(PackStore.IsInstalled(root, MusicModels.Engine));
            Assert.True(File.Exists(Path.Combine(folder, "ggml.dll")));
            // Unpack deletes the archive once it has extracted it.
            Assert.False(File.Exists(zip));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void EngineAnswersAreRead()
    {
        // Info reads bpm given as the string "118" as the number 118, and duration keeps its
        // fraction.
        var info = AceProtocol.Info(JsonNode.Parse(
            """{"lyrics":"[Chorus]\nla","caption":"pop","bpm":"118","keyscale":"A minor","duration":61.5,"vocal_language":"en"}""")!.AsObject());
        Assert.Equal(new SongInfo("[Chorus]\nla", "pop", 118, "A minor", 61.5, "en"), info);
        // An empty object gives empty strings and zeros, not nulls or an exception.
        Assert.Equal(new SongInfo("", "", 0, "", 0, ""), AceProtocol.Info(new JsonObject()));

        // JobId accepts a numeric or a string id and returns it as text; a body that is not JSON
        // gives null.
        Assert.Equal("7", AceProtocol.JobId("""{"id":7}"""));
        Assert.Equal("a1", AceProtocol.JobId("""{"id":"a1"}"""));
        Assert.Null(AceProtocol.JobId("busy"));
        // Status is lower-cased, and an unparsable body gives an empty string rather than null.
        Assert.Equal("done", AceProtocol.Status("""{"status":"DONE"}"""));
        Assert.Equal("", AceProtocol.Status("<html>"));
        // Error gives null for a plain-text body.
        Assert.Equal("no model", AceProtocol.Error("""{"error":"no model"}"""));
        Assert.Null(AceProtocol.Error("Internal Server Error"));
    }

    [Fact]
    public void MultipartAnswerSplitsIntoAudioAndJson()
    {
        // Three parts, each opened by --xyz with a header block, a blank line and a body, then the
        // closing --xyz-- delimiter.
        var body = Encoding.ASCII.GetBytes(
            "--xyz\r\nContent-Type: application/json\r\n\r\n{\"n\":2}\r\n" +
            "--xyz\r\nContent-Type: audio/mpeg\r\n\r\nID3one\r\n" +
            "--xyz\r\nContent-Type: audio/wav\r\n\r\nRIFFtwo\r\n--xyz--\r\n");

        // The boundary is read from the quoted parameter of the content type; a type without one
        // gives null.
        var boundary = Multipart.Boundary("multipart/mixed; boundary=\"xyz\"");
        var parts = Multipart.Parse(body, boundary!);
        // Audio drops the JSON part and keeps the two audio parts in their original order.
        var audio = Multipart.Audio(parts);

        Assert.Equal(3, parts.Count);
        Assert.Equal("{\"n\":2}", Encoding.ASCII.GetString(parts[0].Body));
        Assert.Equal(["ID3one", "RIFFtwo"], audio.Select(a => Encoding.ASCII.GetString(a.Body)));
        Assert.Equal("audio/wav", audio[1].ContentType);
        Assert.Null(Multipart.Boundary("audio/mpeg"));
        // A body that stops before any closing delimiter gives no parts at all, not a half-read
        // one.
        Assert.Empty(Multipart.Parse(Encoding.ASCII.GetBytes("--xyz\r\nContent-Type: audio/mpeg\r\n\r\ncut off"), "xyz"));
    }

    [Fact]
    public void SettingsAndTracksAreSavedAndLoadedBack()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Seconds is saved as 500 but is expected to load back as 240.
            var settings = new MusicSettings { Model = "best", Seconds = 500, Language = "de", UseGpu = false };
            JsonFile.Save(Path.Combine(folder, "settings.json"), settings);
            JsonFile.Save(Path.Combine(folder, "tracks.json"), new List<Track>
            {
                new() { Path = "a.mp3", Title = "A", Lyrics = "", Seconds = 30.5, Bpm = 90, Key = "C major" },
            });

            var loaded = JsonFile.LoadOrDefault(Path.Combine(folder, "settings.json"), () => new MusicSettings());
            var tracks = JsonFile.LoadOrDefault(Path.Combine(folder, "tracks.json"), () => new List<Track>());

            Assert.Equal(("best", 240, "de", false), (loaded.Model, loaded.Seconds, loaded.Language, loaded.UseGpu));
            // Find maps a stored model id to its set and falls back to Standard for an unknown id.
            Assert.Equal(MusicModels.Best, MusicModels.Find(loaded.Model));
            Assert.Equal(MusicModels.Standard, MusicModels.Find("gone"));
            var track = Assert.Single(tracks);
            Assert.Equal(("A", 30.5, 90.0, "C major"), (track.Title, track.Seconds, track.Bpm, track.Key));
            // The temp folder holds none of Best's files, so all of them are reported missing.
            Assert.Equal(MusicModels.Best.Files.Count, MusicModels.Missing(MusicModels.Best, folder).Count);
        }
        finally { Directory.Delete(folder, true); }
    }
}
