using System.Text;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Ralrorex.Flow.Engines;

/// <summary>
/// Offline Whisper (Whisper.net / whisper.cpp) speech->text. The model loads on first use
/// (VRAM claimed on dictation, not at boot) and stays in memory; a watchdog unloads it after
/// the idle timeout to free VRAM for the LLM. Build-time the GPU runtime variant is chosen by
/// Whisper.net.Runtime.* package references; here we only pick which bundled runtime loads.
/// </summary>
public sealed class WhisperTranscriber : ITranscriber, IDisposable
{
    private static bool _runtimeConfigured;

    private readonly SpeechSettings _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private WhisperFactory? _factory;
    private string? _loadedPath;
    private string? _failedPath;

    /// <summary>UTC time of the last model activity, for the idle watchdog.</summary>
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    public WhisperTranscriber(SpeechSettings settings) => _settings = settings;

    /// <summary>The model is currently in memory.</summary>
    public bool IsLoaded => _factory is not null;

    public bool IsConfigured => File.Exists(_settings.ModelPath);

    public string Status
        => IsLoaded ? $"Loaded: {Path.GetFileName(_loadedPath)} · {RuntimeOptions.LoadedLibrary?.ToString() ?? "CPU"}"
         : !IsConfigured ? "No model selected"
         : _failedPath == _settings.ModelPath ? $"Failed to load: {Path.GetFileName(_failedPath)}"
         : $"Ready: {Path.GetFileName(_settings.ModelPath)} (loads on first use)";

    /// <summary>One-time runtime selection; must run before the first WhisperFactory creation.</summary>
    public static void ConfigureRuntime(bool useGpu)
    {
        // Runtime order is process-wide and set only once, so a later change to UseGpu doesn't
        // alter the library order until the process restarts.
        if (_runtimeConfigured) return;
        // Libraries are tried in this order, so the GPU build falls back to the CPU runtimes when
        // Vulkan can't load.
        RuntimeOptions.RuntimeLibraryOrder = useGpu
            ? [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx]
            : [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
        _runtimeConfigured = true;
    }

    public async Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct)
    {
        // The gate serializes use of the single factory and stops Unload from disposing it
        // mid-transcription.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureLoaded();
            LastUsedUtc = DateTime.UtcNow;

            var builder = Accurate(_factory!.CreateBuilder()
                .WithThreads(_settings.Threads > 0 ? _settings.Threads : DefaultThreads())
                .WithNoContext()                 // each hotkey session is independent
                .WithTemperature(0)              // deterministic
                .WithNoSpeechThreshold(0.6f));

            // A null LanguageCode means auto-detect.
            builder = request.LanguageCode is { } lang ? builder.WithLanguage(lang) : builder.WithLanguageDetection();
            if (request.TranslateToEnglish) builder = builder.WithTranslate();
            if (!string.IsNullOrWhiteSpace(request.Prompt)) builder = builder.WithPrompt(request.Prompt);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var text = new StringBuilder();
            string? detected = null;
            await using var processor = builder.Build();
            await foreach (var seg in processor.ProcessAsync(request.Samples, ct).ConfigureAwait(false))
            {
                text.Append(seg.Text);
                // The language is taken from the first segment only.
                detected ??= seg.Language;
            }
            // Stamped again after processing, so idle time counts from the end of a long run.
            LastUsedUtc = DateTime.UtcNow;

            // Assumes 16 kHz samples, e.g. 48000 samples log as 3.0s.
            Log.Info($"Whisper: {AudioAnalysis.Seconds(request.Samples.Length):0.0}s audio in {sw.ElapsedMilliseconds} ms " +
                     $"(lang={request.LanguageCode ?? "auto"}→{detected}, translate={request.TranslateToEnglish}, {(_settings.BestAccuracy ? "beam 5" : "greedy")})");

            return new TranscriptionResult(text.ToString().Trim(), detected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Transcribe with per-segment timing, for subtitles. Offsets are added so video
    /// chunks land on their absolute position in the file.</summary>
    public async Task<(IReadOnlyList<TimedSegment> Segments, string? DetectedLanguage)>
        TranscribeTimedAsync(TranscriptionRequest request, TimeSpan offset, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureLoaded();
            LastUsedUtc = DateTime.UtcNow;

            var builder = Accurate(_factory!.CreateBuilder()
                .WithThreads(_settings.Threads > 0 ? _settings.Threads : DefaultThreads())
                .WithTemperature(0)
                .WithNoSpeechThreshold(0.6f));
            builder = request.LanguageCode is { } lang ? builder.WithLanguage(lang) : builder.WithLanguageDetection();
            if (request.TranslateToEnglish) builder = builder.WithTranslate();
            if (!string.IsNullOrWhiteSpace(request.Prompt)) builder = builder.WithPrompt(request.Prompt);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var segments = new List<TimedSegment>();
            string? detected = null;
            await using var processor = builder.Build();
            await foreach (var seg in processor.ProcessAsync(request.Samples, ct).ConfigureAwait(false))
            {
                detected ??= seg.Language;
                // Blank segments are dropped but can still supply the detected language.
                if (!string.IsNullOrWhiteSpace(seg.Text))
                    segments.Add(new TimedSegment(seg.Start + offset, seg.End + offset, seg.Text.Trim()));
            }
            LastUsedUtc = DateTime.UtcNow;
            Log.Info($"Whisper (timed): {AudioAnalysis.Seconds(request.Samples.Length):0.0}s audio in {sw.ElapsedMilliseconds} ms, {segments.Count} segments, lang={detected}");
            return (segments, detected);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WarmUpAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // The blocking load runs off the caller's thread while the gate is held, so transcriptions
        // queue behind it.
        try { await Task.Run(EnsureLoaded, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Best-accuracy decoding: beam search + temperature fallback. Slower, but it's
    /// what separates good recognition from whisper.cpp's default greedy mode.</summary>
    private Whisper.net.WhisperProcessorBuilder Accurate(Whisper.net.WhisperProcessorBuilder builder)
        => _settings.BestAccuracy
            ? builder.WithBeamSearchSamplingStrategy(beam => beam.WithBeamSize(5).WithPatience(1.0f))
                     .WithTemperatureInc(0.2f)
                     .WithEntropyThreshold(2.4f)
                     .WithLogProbThreshold(-1.0f)
            : builder;

    /// <summary>Release VRAM/RAM. The next transcription reloads.</summary>
    public void Unload()
    {
        // A synchronous wait that blocks until any running transcription or load finishes.
        _gate.Wait();
        try
        {
            if (_factory is null) return;
            _factory.Dispose();
            _factory = null;
            _loadedPath = null;
            Log.Info("Whisper model unloaded");
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _factory?.Dispose();
        _factory = null;
    }

    private void EnsureLoaded()
    {
        var path = _settings.ModelPath;
        // Reloads only when the model path changes, ignoring case. Toggling UseGpu on the same
        // path keeps the current factory.
        if (_factory is not null && string.Equals(path, _loadedPath, StringComparison.OrdinalIgnoreCase))
            return;

        // The file is checked before the old factory is disposed, so a missing new model leaves
        // the previous one loaded.
        if (!File.Exists(path))
            throw new FileNotFoundException("Speech model file not found. Choose one in Speech model.", path);

        // The old model is freed before the new one loads, so two models never share memory.
        _factory?.Dispose();
        _factory = null;
        ConfigureRuntime(_settings.UseGpu);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // FromPath does not read the model; the first builder does, so a damaged file throws here.
        // Then _factory is dropped, IsLoaded is false and the next call tries again.
        try
        {
            _factory = WhisperFactory.FromPath(path, new WhisperFactoryOptions { UseGpu = _settings.UseGpu });
            _factory.CreateBuilder();
        }
        catch
        {
            _factory?.Dispose();
            _factory = null;
            _failedPath = path;
            throw;
        }
        _loadedPath = path;
        _failedPath = null;
        Log.Info($"Whisper model loaded: {Path.GetFileName(path)} in {sw.ElapsedMilliseconds} ms, runtime={RuntimeOptions.LoadedLibrary}");
    }

    /// <summary>
    /// For example, 12 cores give 8 (capped), 4 give 3, and 2 give the minimum of 2.
    /// </summary>
    private static int DefaultThreads() => Math.Clamp(Environment.ProcessorCount - 1, 2, 8);
}
