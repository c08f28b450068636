using Windows.Storage.Streams;
using Windows.Media.SpeechSynthesis;
using NAudio.Wave;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Core.Text;

namespace Ralrorex.Snap.App.Services;

// Read-aloud with a preference order:
//
//   1. The cloud voice (when the user set one up) - natural voices, needs internet and a key.
//   2. The natural, on-device voices - need their voice files on disk, then play with no
//      internet at all.
//   3. Windows' own SpeechSynthesizer voices - robotic, but are always there.
//
// When nothing needed is installed, the call falls through to the one after it, so a caller
// asking for speech always gets some. With the on-device voices a mixture of languages is read
// one stretch at a time, each with its own voice, rather than the whole thing in one language.
internal sealed class SpeechService : IDisposable
{
    private readonly SpeechSettings _settings;
    private readonly NaturalSpeaker _natural = new();
    private readonly CloudSpeaker _cloud = new();
    private WaveOutEvent? _output;
    private WaveFileReader? _reader;
    // Counts Stop calls, so a text whose synthesis a later request or Stop overtook is not played.
    private int _stops;

    public SpeechService(SpeechSettings settings) => _settings = settings;

    public event Action<bool>? SpeakingChanged;

    // Unlocks a stored API key. The service has no opinion on how a key is kept, so the app
    // supplies this.
    public static Func<string, string>? Unprotect { get; set; }

    public bool IsSpeaking =>
        _output?.PlaybackState == PlaybackState.Playing || _natural.IsSpeaking || _cloud.IsSpeaking;

    public static IReadOnlyList<VoiceInformation> AllVoices => SpeechSynthesizer.AllVoices.ToList();

    // Voices for one language, by the tag id ("ar", "en", "de"): the ar, ar-EG, ar-SA...
    public static IReadOnlyList<VoiceInformation> VoicesFor(string language) =>
        SpeechSynthesizer.AllVoices.Where(v => v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase)).ToList();

    // Speaks the text, returning an error for the user, or null when it is reading (or stopped).
    // When the cloud voice fails the local voices still read it, and the returned message says
    // why the cloud voice could not be heard.
    public async Task<string?> SpeakAsync(string text, string? language = null)
    {
        // Stopping first means a new request always cuts off whatever is playing, and also a blank
        // text acts as a plain stop.
        Stop();
        if (string.IsNullOrWhiteSpace(text)) return null;

        if (_settings.Cloud.Length > 0 && _settings.CloudKey.Length > 0) {
            var key = Unprotect?.Invoke(_settings.CloudKey);
            if (!string.IsNullOrEmpty(key)) {
                // Captured before the await so speaking-state callbacks from the cloud speaker are
                // posted back to the caller's context; with no context they are raised directly on
                // whatever thread reports them.
                var ui = SynchronizationContext.Current;
                try {
                    Log.Info($"Speaking {text.Length} chars with the cloud voice ({_settings.Cloud})");
                    await _cloud.SpeakAsync(_settings, key, text,
                        speaking => { if (ui is null) SpeakingChanged?.Invoke(speaking); else ui.Post(_ => SpeakingChanged?.Invoke(speaking), null); });
                    return null;
                } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) {
                    // The cloud failed (wrong key, no internet...): fall back to the local
                    // voices rather than just saying no, and say what happened.
                    Log.Warn("Cloud voice failed; using the local voices", ex);
                    // On the fallback path the reading still happens, but the cloud error is
                    // returned even when a local voice spoke, so the user learns why the cloud
                    // voice was not heard.
                    if (_settings.Natural && TryNatural(text, language))
                        return "Cloud voice: " + ex.Message;
                    language ??= TextTools.GuessLanguage(text);
                    var (localVoice, _) = PickVoice(language);
                    // When no local voice fits, nothing is read and only the cloud message comes
                    // back, not the install hint.
                    if (localVoice is not null) await PlayAsync(text, localVoice);
                    return "Cloud voice: " + ex.Message;
                }
            }
        }

        if (_settings.Natural && TryNatural(text, language))
            return null;

        language ??= TextTools.GuessLanguage(text);
        var (voice, error) = PickVoice(language);
        if (voice is null) {
            Log.Warn(error!);
            return error;
        }

        try {
            await PlayAsync(text, voice);
            Log.Info($"Speaking {text.Length} chars with {voice.DisplayName} ({language})");
            return null;
        } catch (Exception ex) {
            Log.Error("Read aloud failed", ex);
            Stop();
            return "Read aloud failed: " + ex.Message;
        }
    }

    // Synthesizes the text into a wave file with the first voice that is set up, in SpeakAsync's
    // order (cloud, natural, Windows), the whole text in one language; returns an error for the
    // user, or null when the file is written.
    public async Task<string?> SaveAsync(string text, string? language, string path)
    {
        language ??= TextTools.GuessLanguage(text);
        if (_settings.Cloud.Length > 0 && Unprotect?.Invoke(_settings.CloudKey) is { Length: > 0 } key) {
            await CloudSpeaker.SaveAsync(_settings, key, text, path);
            return null;
        }
        if (_settings.Natural && NaturalSpeaker.EngineInstalled && NaturalVoice.Find(_settings.NaturalVoiceFor(language)) is { } natural
            && NaturalSpeaker.IsInstalled(natural)) {
            await NaturalSpeaker.SaveAsync(natural, text, _settings.Rate, path);
            return null;
        }
        var (voice, error) = PickVoice(language);
        if (voice is null) return error;
        await using var file = File.Create(path);
        await SynthesizeAsync(text, voice, file);
        return null;
    }

    private async Task SynthesizeAsync(string text, VoiceInformation voice, Stream to)
    {
        using var synth = new SpeechSynthesizer { Voice = voice };
        // The rate is kept within 0.5 to 6; a setting of 10 plays at 6.
        synth.Options.SpeakingRate = Math.Clamp(_settings.Rate, 0.5, 6);
        using var stream = await synth.SynthesizeTextToStreamAsync(text);
        await stream.AsStreamForRead().CopyToAsync(to);
    }

    private async Task PlayAsync(string text, VoiceInformation voice)
    {
        // NAudio reads a seekable stream: copy the synthesized audio into one and hand it over.
        var data = new MemoryStream();
        var stops = _stops;
        // Fully buffered before playback, so a long text is synthesized completely before any
        // sound starts.
        await SynthesizeAsync(text, voice, data);
        if (stops != _stops) return;
        data.Position = 0;

        _reader = new WaveFileReader(data);
        _output = new WaveOutEvent();
        _output.Init(_reader);
        // This fires on both a natural end and on Stop, so listeners may get false twice when Stop
        // also raises it.
        _output.PlaybackStopped += (_, _) => SpeakingChanged?.Invoke(false);
        _output.Play();
        SpeakingChanged?.Invoke(true);
    }

    // Reads the text with the on-device voices. The text is split by language and each
    // stretch goes to the voice for it, so a mixed text is not read in one language's
    // accent. Returns false when the engine or any needed voice is not on disk, leaving the
    // Windows voices to try.
    private bool TryNatural(string text, string? language)
    {
        if (!NaturalSpeaker.EngineInstalled) return false;

        // An explicit language forces one stretch for the whole text; only a null language lets
        // the text be split into runs by language.
        var stretches = language is not null
            ? [(language, text)]
            : LanguageRuns.Split(text);
        var pick = stretches
            .Select(r => (voice: NaturalVoice.Find(_settings.NaturalVoiceFor(r.Item1)), text: r.Item2))
            .ToList();

        // A single stretch without a downloaded voice rejects the whole text, so a mixed text is
        // never read partly natural and partly robotic.
        var missing = pick.FirstOrDefault(p => p.voice is null || !NaturalSpeaker.IsInstalled(p.voice));
        if (missing != default) {
            Log.Info($"Natural voice not downloaded for this text ({missing.voice?.Id ?? "none chosen"}); using the Windows voice");
            return false;
        }

        var ui = SynchronizationContext.Current;
        Log.Info($"Speaking {text.Length} chars with natural voices ({string.Join(", ",
            pick.Select(p => p.voice.Id).Distinct())})");
        // Not awaited: the method returns true as soon as playback starts, so later failures are
        // only logged and never reach the caller as a message.
        _natural.SpeakAsync(pick.Select(p => (p.voice, p.text)).ToList(), _settings.Rate,
                speaking => { if (ui is null) SpeakingChanged?.Invoke(speaking); else ui.Post(_ => SpeakingChanged?.Invoke(speaking), null); })
            .ContinueWith(t => Log.Error("Natural voice failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        return true;
    }

    public void Stop()
    {
        _stops++;
        _cloud.Stop();
        _natural.Stop();
        // Cloud and natural playback are stopped regardless; only the Windows-voice path owns the
        // output and reader, so the false notification is raised only when that path was active.
        if (_output is null) return;
        _output.Stop();
        _output.Dispose();
        _reader?.Dispose();
        _output = null;
        _reader = null;
        SpeakingChanged?.Invoke(false);
    }

    public void Dispose()
    {
        Stop();
        _natural.Dispose();
    }

    // The voice to use for a language: the one picked in Settings if that is right, otherwise any
    // voice of that language, otherwise none (and the string explains what to install).
    private (VoiceInformation? voice, string? error) PickVoice(string language)
    {
        // Any language other than ar and de uses the English setting, but the fallback search
        // below still looks for voices of the requested language.
        var wanted = language switch {
            "ar" => _settings.ArabicVoice,
            "de" => _settings.GermanVoice,
            _ => _settings.EnglishVoice,
        };
        // The saved voice id is taken even when its language differs from the request, as long as
        // it is still installed.
        var picked = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Id == wanted) ?? VoicesFor(language).FirstOrDefault();
        if (picked is not null) return (picked, null);

        var name = language switch { "ar" => "Arabic", "de" => "German", _ => "English" };
        return (null, $"No {name} voice is installed in Windows, so it cannot be read aloud. Add one in Windows Settings → Time & language → Speech → Add voices (or Language → {name} → Speech), then restart Ralrorex.");
    }
}
