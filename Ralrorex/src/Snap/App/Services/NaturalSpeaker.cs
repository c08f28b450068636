using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using NAudio.Wave;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Snap.Core.Text;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// Reads text with the natural on-device voices: the Piper program turns each stretch of text
/// into raw 16-bit mono audio, which plays while it is being made. The program and the voices
/// are downloaded into the shared models folder.
/// </summary>
internal sealed class NaturalSpeaker : IDisposable
{
    private const string EngineUrl = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";

    private static string Root => Path.Combine(RalrorexPaths.Default.ModelsDir, "piper");
    private static string EnginePath => Path.Combine(Root, "piper", "piper.exe");
    private static string VoicesDir => Path.Combine(Root, "voices");
    private static string ModelPath(NaturalVoice voice) => Path.Combine(VoicesDir, voice.Id + ".onnx");

    private CancellationTokenSource? _cts;

    public bool IsSpeaking { get; private set; }

    public static bool EngineInstalled => File.Exists(EnginePath);

    public static bool IsInstalled(NaturalVoice voice) =>
        File.Exists(ModelPath(voice)) && File.Exists(ModelPath(voice) + ".json");

    /// <summary>Downloads the voice model and its settings file.</summary>
    public static async Task DownloadVoiceAsync(NaturalVoice voice, IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        await ModelDownload.DownloadAsync(voice.ConfigUrl, VoicesDir, null, ct).ConfigureAwait(false);
        await ModelDownload.DownloadAsync(voice.ModelUrl, VoicesDir, progress, ct).ConfigureAwait(false);
    }

    /// <summary>Downloads the Piper program and unpacks it.</summary>
    public static async Task InstallEngineAsync(IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        var zip = await ModelDownload.DownloadAsync(EngineUrl, Root, progress, ct).ConfigureAwait(false);
        ZipFile.ExtractToDirectory(zip, Root, overwriteFiles: true);
        File.Delete(zip);
    }

    /// <summary>
    /// Speaks each stretch with its voice, one after the other; returns when all has played or
    /// <see cref="Stop"/> was called. <paramref name="changed"/> reports the start and the end.
    /// </summary>
    public async Task SpeakAsync(IReadOnlyList<(NaturalVoice Voice, string Text)> stretches, double rate, Action<bool> changed)
    {
        Stop();
        var mine = _cts = new CancellationTokenSource();
        IsSpeaking = true;
        changed(true);
        try
        {
            foreach (var (voice, text) in stretches)
            {
                if (mine.IsCancellationRequested) break;
                await SpeakOneAsync(voice, text, rate, mine.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested)
        {
            // Stopped on purpose.
        }
        finally
        {
            if (ReferenceEquals(_cts, mine)) IsSpeaking = false;
            changed(false);
        }
    }

    /// <summary>Writes the text read with the voice into a wave file at <paramref name="path"/>.</summary>
    public static async Task SaveAsync(NaturalVoice voice, string text, double rate, string path)
    {
        var started = await StartAsync(voice, text, rate, CancellationToken.None).ConfigureAwait(false);
        using var piper = started.Piper;
        await using var file = new WaveFileWriter(path, new WaveFormat(started.SampleRate, 16, 1));
        await piper.StandardOutput.BaseStream.CopyToAsync(file).ConfigureAwait(false);
    }

    /// <summary>Starts Piper on the text: it writes the raw 16-bit mono audio at the sample rate given back.</summary>
    private static async Task<(Process Piper, int SampleRate)> StartAsync(NaturalVoice voice, string text, double rate, CancellationToken ct)
    {
        var model = ModelPath(voice);
        using var config = JsonDocument.Parse(await File.ReadAllTextAsync(model + ".json", ct).ConfigureAwait(false));
        var sampleRate = config.RootElement.TryGetProperty("audio", out var audio) && audio.TryGetProperty("sample_rate", out var sr) ? sr.GetInt32() : 22050;

        // A faster rate is a shorter length scale.
        var lengthScale = 1 / Math.Clamp(rate, 0.5, 2.0);
        var start = new ProcessStartInfo(EnginePath)
        {
            ArgumentList = { "--model", model, "--output_raw", "--length_scale", lengthScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) },
            WorkingDirectory = Path.GetDirectoryName(EnginePath)!,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
        };
        var piper = Process.Start(start) ?? throw new InvalidOperationException("Piper did not start.");
        _ = piper.StandardError.ReadToEndAsync(ct);
        // Piper reads a line at a time; the whole stretch is one utterance.
        await piper.StandardInput.WriteLineAsync(text.Replace('\r', ' ').Replace('\n', ' ')).ConfigureAwait(false);
        piper.StandardInput.Close();
        return (piper, sampleRate);
    }

    private static async Task SpeakOneAsync(NaturalVoice voice, string text, double rate, CancellationToken ct)
    {
        var started = await StartAsync(voice, text, rate, ct).ConfigureAwait(false);
        using var piper = started.Piper;
        using var kill = ct.Register(() => { try { piper.Kill(); } catch (InvalidOperationException) { } });

        var pcm = new BufferedWaveProvider(new WaveFormat(started.SampleRate, 16, 1))
        {
            BufferDuration = TimeSpan.FromMinutes(30),
            DiscardOnBufferOverflow = false,
            ReadFully = true,
        };
        using var output = new WaveOutEvent();
        output.Init(pcm);
        var stream = piper.StandardOutput.BaseStream;
        var buffer = new byte[16384];
        int? pending = null;
        var playing = false;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Keep the samples whole: an odd byte waits for the next read.
            byte[] chunk = pending is { } tail ? [(byte)tail, .. buffer.AsSpan(0, read)] : buffer.AsSpan(0, read).ToArray();
            pending = null;
            if (chunk.Length % 2 == 1)
            {
                pending = chunk[^1];
                chunk = chunk[..^1];
            }
            pcm.AddSamples(chunk, 0, chunk.Length);
            if (!playing && pcm.BufferedDuration > TimeSpan.FromMilliseconds(300))
            {
                playing = true;
                output.Play();
            }
        }
        if (!playing && pcm.BufferedBytes > 0) output.Play();
        // Let the rest play out.
        while (pcm.BufferedBytes > 0) await Task.Delay(100, ct).ConfigureAwait(false);
        output.Stop();
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        IsSpeaking = false;
    }

    public void Dispose() => Stop();
}
