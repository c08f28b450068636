using System.Text;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using Ralrorex.Ai;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Snap.Engines;

/// <summary>
/// The vision model: a GGUF model with its projector, loaded through <see cref="ModelRegistry"/>
/// on first use (so a module loading the same file shares it) and answering one picture at a
/// time, or the online model chosen in the settings. The settings are read live: a change of file
/// or GPU use loads the model again on the next question.
/// </summary>
public sealed class VisionEngine : IDisposable
{
    private readonly VisionSettings _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private ModelLease? _lease;
    private MtmdWeights? _projector;
    private string _loadedKey = string.Empty;
    private bool _unloadWhenDone;

    public VisionEngine(VisionSettings settings) => _settings = settings;

    /// <summary>The online vision model for a reference, or null when it has none.</summary>
    public Func<string?, RemoteVision?>? OnlineModels { get; set; }

    public bool IsLoaded { get { lock (_lock) return _lease is not null; } }

    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>A question would get an answer: an online model is chosen, or both local files are there.</summary>
    public bool CanAnswer => Online() is not null || _settings.IsReady;

    public string ModelName => Online()?.Name ?? Path.GetFileNameWithoutExtension(_settings.ModelPath);

    public string Status =>
        Online() is { } online ? "Online: " + online.Name
        : !_settings.IsReady ? (_settings.ModelPath.Length == 0 ? "No vision model yet." : "The model or its projector file is missing.")
        : IsLoaded ? "Loaded: " + ModelName
        : "Ready: " + ModelName + " (loads on first use)";

    private RemoteVision? Online() => _settings.OnlineModel.Length > 0 ? OnlineModels?.Invoke(_settings.OnlineModel) : null;

    public Task<string> DescribeAsync(byte[] png, VisionRequest request, CancellationToken ct) => DescribeAsync(png, request, null, ct);

    /// <summary>Answers <paramref name="request"/> about the picture, passing each piece of the answer to <paramref name="onPiece"/>.</summary>
    public async Task<string> DescribeAsync(byte[] png, VisionRequest request, Action<string>? onPiece, CancellationToken ct)
    {
        if (Online() is { } online) return (await online.DescribeAsync(png, request, onPiece, ct).ConfigureAwait(false)).Trim();
        // Loading and answering are heavy, so they never run on the caller's (UI) thread.
        return await Task.Run(() => DescribeLocalAsync(png, request, onPiece, ct), ct).ConfigureAwait(false);
    }

    private async Task<string> DescribeLocalAsync(byte[] png, VisionRequest request, Action<string>? onPiece, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (weights, projector) = Load();
            LastUsedUtc = DateTime.UtcNow;
            using var context = weights.CreateContext(Parameters());
            var executor = new InteractiveExecutor(context, projector);
            // The picture also waits in the projector's own queue: what an earlier question left there goes first.
            projector.ClearMedia();
            using var image = projector.LoadMedia(png);
            executor.Embeds.Add(image);

            // The model's own chat template, with the picture's marker before the instruction.
            var template = new LLamaTemplate(weights) { AddAssistant = true };
            template.Add("user", NativeApi.MtmdDefaultMarker() + "\n" + request.Instruction);
            var prompt = Encoding.UTF8.GetString(template.Apply());

            var answer = new StringBuilder();
            var inference = new InferenceParams
            {
                MaxTokens = request.MaxTokens,
                SamplingPipeline = new DefaultSamplingPipeline { Temperature = (float)request.Temperature },
            };
            await foreach (var piece in executor.InferAsync(prompt, inference, ct).ConfigureAwait(false))
            {
                answer.Append(piece);
                onPiece?.Invoke(piece);
            }
            LastUsedUtc = DateTime.UtcNow;
            return answer.ToString().Trim();
        }
        finally
        {
            _gate.Release();
            if (_unloadWhenDone) Unload();
        }
    }

    /// <summary>Loads the local model ahead of the first question.</summary>
    public async Task WarmUpAsync(CancellationToken ct)
    {
        if (Online() is not null || !_settings.IsReady) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await Task.Run(Load, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Lets go of the model; while a question is being answered, right after it.</summary>
    public void Unload()
    {
        if (!_gate.Wait(0))
        {
            _unloadWhenDone = true;
            return;
        }
        try { Free(); }
        finally { _gate.Release(); }
    }

    /// <summary>Unloads after the settings' idle minutes without a question.</summary>
    public void UnloadIfIdle()
    {
        if (_settings.UnloadAfterMinutes > 0 && IsLoaded
            && DateTime.UtcNow - LastUsedUtc > TimeSpan.FromMinutes(_settings.UnloadAfterMinutes))
        {
            Log.Info("Vision model idle; unloading");
            Unload();
        }
    }

    public void Dispose() => Unload();

    private ModelParams Parameters() => new(_settings.ModelPath)
    {
        ContextSize = (uint)Math.Max(_settings.ContextSize, 4096),
        GpuLayerCount = _settings.UseGpu ? _settings.GpuLayers : 0,
    };

    /// <summary>The loaded weights and projector, loading them when the settings name other files. Call inside the gate.</summary>
    private (LLamaWeights Weights, MtmdWeights Projector) Load()
    {
        if (!_settings.IsReady)
            throw new InvalidOperationException("No vision model is ready. Download one under Snap → Vision models.");
        var key = $"{_settings.ModelPath}|{_settings.ProjectorPath}|{_settings.UseGpu}|{_settings.GpuLayers}|{_settings.ContextSize}";
        lock (_lock)
        {
            if (_lease is not null && _projector is not null && key == _loadedKey) return (_lease.Weights, _projector);
        }
        Free();
        var lease = ModelRegistry.Acquire(Parameters(), "Snap");
        try
        {
            var options = MtmdContextParams.Default();
            options.UseGpu = _settings.UseGpu;
            var projector = MtmdWeights.LoadFromFile(_settings.ProjectorPath, lease.Weights, options);
            lock (_lock)
            {
                _lease = lease;
                _projector = projector;
                _loadedKey = key;
            }
            Log.Info("Vision model loaded: " + Path.GetFileName(_settings.ModelPath));
            return (lease.Weights, projector);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    private void Free()
    {
        lock (_lock)
        {
            _unloadWhenDone = false;
            _projector?.Dispose();
            _lease?.Dispose();
            _projector = null;
            _lease = null;
            _loadedKey = string.Empty;
        }
    }
}
