using System;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Core.Text;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// Reads a text aloud with a cloud voice (an OpenAI-compatible speech endpoint or ElevenLabs) and
/// plays it on the speakers.
///
/// The text goes up in pieces of up to 2500 characters. Each answer is raw 24 kHz/16-bit mono PCM
/// streamed as it is produced, and that stream is played straight into the soundcard – the first
/// words never wait for the last. Peak memory is one arriving 16 KB read plus the audio still
/// unplayed (about 48 KB a second); the whole answer is never held at once.
/// </summary>
internal sealed class CloudSpeaker : IDisposable
{
    // Timeout bounds reading the whole answer; keep it ahead of a long reading.
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    private CancellationTokenSource _cts;
    private WaveOutEvent _output;

    /// <summary>True while audio is actually being played.</summary>
    public bool IsSpeaking { get; private set; }

    /// <summary>
    /// Reads <paramref name="text"/> aloud with the key's voice and won't return until the audio
    /// has played out, so the caller's busy cursor and enabled state mean "audible" as well as
    /// "still generating". The endpoint answers with raw 24 kHz/16-bit mono PCM (sent as it is
    /// produced), which is played straight into the soundcard while the rest of the text is
    /// generating. Anything already speaking is stopped.
    /// <paramref name="changed"/> is raised (on a background thread) when playback really starts or
    /// stops. The text is sent in pieces, each playing as it arrives; a failure (bad key, no
    /// network, rate limit) throws, while a stop on purpose simply returns.
    /// </summary>
    public async Task SpeakAsync(SpeechSettings settings, string key, string text, Action<bool> changed)
    {
        // Stopping first cancels any earlier read and tears down its output, so two readings never
        // play over each other; the earlier call then returns quietly through its own
        // cancellation.
        Stop();
        _cts = new CancellationTokenSource();
        // Kept locally because Stop() or a newer call replaces _cts; the finally block compares
        // against this copy to know whether it still owns the output.
        CancellationTokenSource mine = _cts;
        // 24000 Hz × 2 bytes × 1 channel is 48,000 bytes a second, so the 30-minute buffer can
        // hold about 86 MB before AddSamples would throw instead of dropping audio.
        BufferedWaveProvider pcm = new(new WaveFormat(24000, 16, 1))
        {
            // Give a long reading room.
            BufferDuration = TimeSpan.FromMinutes(30),
            // Do not discard the head of a long reading while the learner is still listening.
            DiscardOnBufferOverflow = false,
            // Play silence rather than end while the next audio is still on its way.
            ReadFully = true
        };
        // Init must come before Play; playback is held back until enough audio has arrived.
        WaveOutEvent output = new() { DesiredLatency = 200 };
        output.Init(pcm);
        _output = output;
        bool started = false;
        try
        {
            // Each piece is its own request, played in order into the same buffer, so the pieces
            // join without a gap as long as the next one arrives before the buffer runs dry.
            foreach (string part in CloudVoices.Parts(text, 2500))
            {
                using System.Net.Http.HttpResponseMessage response = await SendAsync(settings, key, part, mine.Token).ConfigureAwait(false);
                // ResponseHeadersRead lets this stream begin while the server is still generating;
                // the client Timeout still covers the whole body.
                await using Stream stream = await response.Content.ReadAsStreamAsync(mine.Token).ConfigureAwait(false);
                // One byte may land between reads, so an odd tail waits for the next one.
                int? pending = null;
                byte[] buffer = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(buffer, mine.Token).ConfigureAwait(false)) > 0)
                {
                    // Copied so the next ReadAsync can reuse the buffer while the bytes handed to
                    // NAudio stay intact.
                    byte[] audio = buffer.AsSpan(0, read).ToArray();
                    // Align PCM to a 16-bit boundary before it reaches NAudio. The wire
                    // format is little-endian s16.
                    if (pending is { } tail)
                    {
                        audio = [(byte)tail, .. audio];
                        pending = null;
                    }
                    // Example: reads of 5 then 3 bytes give 4 bytes, one held back, then 1+3 = 4
                    // bytes; no sample is split across two writes.
                    if (audio.Length % 2 == 1)
                    {
                        pending = audio[^1];
                        audio = audio[..^1];
                    }
                    pcm.AddSamples(audio, 0, audio.Length);
                    // 400 ms is 19,200 bytes at this format; waiting for that cushion keeps the
                    // start from stuttering on a slow first chunk.
                    if (!started && pcm.BufferedDuration > TimeSpan.FromMilliseconds(400))
                    {
                        started = true;
                        IsSpeaking = true;
                        output.Play();
                        changed(true);
                    }
                }
            }
            // A short text may never reach the start threshold; play whatever arrived.
            if (!started && pcm.BufferedBytes > 0)
            {
                started = true;
                IsSpeaking = true;
                output.Play();
                changed(true);
            }
            // Wait for the audio to play out, polling so a Stop() still lands.
            while (pcm.BufferedBytes > 0 && !mine.IsCancellationRequested)
            {
                // Cancelling throws here, which the filtered catch below swallows as an intended
                // stop.
                await Task.Delay(100, mine.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested)
        {
            // Stopped on purpose – not an error for the caller.
        }
        finally
        {
            // Only the speech that owns the output may tear it down; a read that was replaced
            // before it got this far must not stop the new one's audio.
            if (ReferenceEquals(_cts, mine))
            {
                // StopOutput disposes whatever is in _output, so it must run only while this call
                // is still the current one.
                StopOutput();
            }
            // changed(false) is raised only after changed(true), so listeners always see starts
            // and stops in pairs.
            if (started)
            {
                changed(false);
            }
        }
    }

    /// <summary>
    /// Writes <paramref name="text"/> read with the key's voice into a wave file at <paramref name="path"/>,
    /// piece by piece as the answers arrive; a failure throws.
    /// </summary>
    public static async Task SaveAsync(SpeechSettings settings, string key, string text, string path)
    {
        await using WaveFileWriter file = new(path, new WaveFormat(24000, 16, 1));
        foreach (string part in CloudVoices.Parts(text, 2500))
        {
            using System.Net.Http.HttpResponseMessage response = await SendAsync(settings, key, part, CancellationToken.None).ConfigureAwait(false);
            await (await response.Content.ReadAsStreamAsync().ConfigureAwait(false)).CopyToAsync(file).ConfigureAwait(false);
        }
    }

    /// <summary>Asks the cloud voice for one piece of text; the answer's audio streams in as it is produced.</summary>
    private static async Task<System.Net.Http.HttpResponseMessage> SendAsync(SpeechSettings settings, string key, string part, CancellationToken ct)
    {
        // OpenAI-compatible hosts differ in route and parameters, so the URL is a setting
        // and the body follows the voice settings.
        (string endpoint, System.Text.Json.Nodes.JsonObject body) = settings.Cloud == "elevenlabs"
            ? CloudVoices.ElevenLabsRequest(settings.CloudVoice, settings.CloudModel, part, settings.Rate)
            : CloudVoices.OpenAiRequest(settings.CloudBaseUrl, settings.CloudVoice, settings.CloudModel, settings.CloudStyle, part, settings.Rate);
        using System.Net.Http.HttpRequestMessage message =
            new(System.Net.Http.HttpMethod.Post, endpoint)
            {
                Content = new System.Net.Http.StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
            };
        if (settings.Cloud == "elevenlabs")
        {
            message.Headers.Add("xi-api-key", key);
        }
        else
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        System.Net.Http.HttpResponseMessage response =
            await Http.SendAsync(message, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // The error body is read in full only on failure and cut to 200 characters for the
        // message, so a long HTML error page stays out of the exception text.
        if (!response.IsSuccessStatusCode)
        {
            string failure = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new System.Net.Http.HttpRequestException(
                $"{(settings.Cloud == "elevenlabs" ? "ElevenLabs" : "OpenAI")}: {(int)response.StatusCode} {Cut(failure)}");
        }
        return response;
    }

    /// <summary>The available voices of the key's ElevenLabs account.</summary>
    public static async Task<System.Collections.Generic.IReadOnlyList<CloudVoice>> ElevenLabsVoicesAsync(
        string key, CancellationToken ct)
    {
        using System.Net.Http.HttpRequestMessage request =
            new(System.Net.Http.HttpMethod.Get, "https://api.elevenlabs.io/v1/voices");
        request.Headers.Add("xi-api-key", key);
        using System.Net.Http.HttpResponseMessage response =
            await Http.SendAsync(request, ct).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Net.Http.HttpRequestException(
                $"ElevenLabs: {(int)response.StatusCode} {Cut(body)}");
        }
        return CloudVoices.ParseElevenLabsVoices(body);
    }

    public void Stop()
    {
        // Cancel makes the running SpeakAsync end its request and wait loop; it then sees _cts is
        // no longer its own and leaves the new output alone.
        _cts?.Cancel();
        _cts = null;
        StopOutput();
    }

    private void StopOutput()
    {
        IsSpeaking = false;
        _output?.Stop();
        _output?.Dispose();
        _output = null;
    }

    private static string Cut(string text)
    {
        return text.Length > 200 ? text[..200] : text;
    }

    public void Dispose()
    {
        Stop();
    }
}
