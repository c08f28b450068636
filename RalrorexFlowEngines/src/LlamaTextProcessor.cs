using System.Text;
using LLama;
using LLama.Common;
using LLama.Sampling;
using LLama.Transformers;
using Ralrorex.Ai;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Engines;

/// <summary>
/// A GGUF text model run in this process through LLamaSharp. The weights load on first use (or
/// WarmUpAsync) through <see cref="ModelRegistry"/>, which shares them with any other feature that
/// opened the same file and shows them on the Memory page; <see cref="Unload"/> hands them back and
/// the next request loads them again. The prompt is put in the model's own chat template.
/// </summary>
public sealed class LlamaTextProcessor : IStreamingTextProcessor, IDisposable
{
    private readonly string _modelPath;
    private readonly bool _useGpu;
    private readonly int _gpuLayers;
    private readonly int _contextSize;
    private readonly string _owner;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ModelLease? _lease;
    private ModelParams? _params;

    public LlamaTextProcessor(string modelPath, bool useGpu, int gpuLayers, int contextSize, string owner)
    {
        _modelPath = modelPath;
        _useGpu = useGpu;
        _gpuLayers = gpuLayers;
        _contextSize = contextSize;
        _owner = owner;
    }

    public bool IsLoaded => _lease is not null;

    /// <summary>UTC time of the last request, for idle unloading.</summary>
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    public string Status
        => IsLoaded ? $"Loaded: {Path.GetFileName(_modelPath)} ({(_useGpu && _gpuLayers > 0 ? "GPU" : "CPU")})"
         : File.Exists(_modelPath) ? $"Ready: {Path.GetFileName(_modelPath)} (loads on first use)"
         : "Model file not found";

    /// <summary>Loads the weights ahead of the first request.</summary>
    public async Task WarmUpAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await Task.Run(EnsureLoaded, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct) => CompleteAsync(prompt, null, ct);

    public async Task<string> CompleteAsync(LlmPrompt prompt, Action<string>? onPiece, CancellationToken ct)
    {
        // One request at a time: the gate also keeps Unload from freeing the weights mid-answer.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(EnsureLoaded, ct).ConfigureAwait(false);
            LastUsedUtc = DateTime.UtcNow;

            var weights = _lease!.Weights;
            var template = new LLamaTemplate(weights) { AddAssistant = true };
            foreach (var message in prompt.Messages) template.Add(message.Role, message.Content);

            var executor = new StatelessExecutor(weights, _params!) { ApplyTemplate = false };
            var inference = new InferenceParams
            {
                MaxTokens = prompt.MaxTokens,
                SamplingPipeline = new DefaultSamplingPipeline { Temperature = (float)prompt.Temperature },
            };

            var answer = new StringBuilder();
            await foreach (var piece in executor.InferAsync(PromptTemplateTransformer.ToModelPrompt(template), inference, ct).ConfigureAwait(false))
            {
                answer.Append(piece);
                onPiece?.Invoke(piece);
            }
            LastUsedUtc = DateTime.UtcNow;
            return answer.ToString();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Gives the weights back; the next request loads them again.</summary>
    public void Unload()
    {
        _gate.Wait();
        try
        {
            if (_lease is null) return;
            _lease.Dispose();
            _lease = null;
            Log.Info($"{_owner}: text model unloaded");
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => Unload();

    private void EnsureLoaded()
    {
        if (_lease is not null) return;
        if (!File.Exists(_modelPath))
            throw new FileNotFoundException("The AI model file was not found. Choose one under AI model.", _modelPath);
        _params = new ModelParams(_modelPath)
        {
            ContextSize = (uint)Math.Max(_contextSize, 512),
            GpuLayerCount = _useGpu ? _gpuLayers : 0,
        };
        _lease = ModelRegistry.Acquire(_params, _owner);
    }
}
