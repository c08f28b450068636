using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Flow.Core.Settings;

namespace Ralrorex.Flow.Engines;

/// <summary>
/// Owns Talk Flow's engines: the Whisper transcriber, and the text processor that the AI settings
/// choose — none, the local model, an OpenAI-compatible server, or an online model. The local
/// model and the server client are built once and kept until their settings change.
/// </summary>
public sealed class EngineManager : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Func<string, string> _unprotect;
    private readonly object _lock = new();
    private LlamaTextProcessor? _local;
    private string? _localKey;
    private OnlineClient? _server;
    private string? _serverKey;

    /// <param name="unprotect">Turns the stored, protected API key back into the key.</param>
    public EngineManager(AppSettings settings, Func<string, string> unprotect)
    {
        _settings = settings;
        _unprotect = unprotect;
        Transcriber = new WhisperTranscriber(settings.Speech);
    }

    /// <summary>Resolves an online model reference to its client; set by the app, which owns the online providers.</summary>
    public Func<string?, OnlineClient?>? OnlineModels { get; set; }

    public WhisperTranscriber Transcriber { get; }

    /// <summary>The text processor the settings choose, or null when there is none to use.</summary>
    public ITextProcessor? GetTextProcessor()
    {
        var ai = _settings.Ai;
        lock (_lock)
        {
            switch (ai.Provider)
            {
                case AiProvider.LocalModel:
                {
                    if (!File.Exists(ai.LocalModelPath)) return null;
                    var key = $"{ai.LocalModelPath}|{ai.UseGpu}|{ai.GpuLayers}|{ai.ContextSize}";
                    if (_local is null || _localKey != key)
                    {
                        _local?.Dispose();
                        _local = new LlamaTextProcessor(ai.LocalModelPath, ai.UseGpu, ai.GpuLayers, ai.ContextSize, "Talk Flow");
                        _localKey = key;
                    }
                    return _local;
                }

                case AiProvider.OpenAiCompatible:
                {
                    if (string.IsNullOrWhiteSpace(ai.EndpointUrl)) return null;
                    // The server speaks the same chat protocol as the online providers, so the same client serves it.
                    var key = $"{ai.EndpointUrl}|{ai.EndpointModel}|{ai.ProtectedApiKey}|{ai.TimeoutSeconds}";
                    if (_server is null || _serverKey != key)
                    {
                        _server?.Dispose();
                        var provider = new OnlineProvider { Name = "AI server", Kind = OnlineApiKind.OpenAi, BaseUrl = ai.EndpointUrl.Trim() };
                        var apiKey = ai.ProtectedApiKey.Length == 0 ? null : _unprotect(ai.ProtectedApiKey);
                        _server = new OnlineClient(provider, ai.EndpointModel, apiKey, TimeSpan.FromSeconds(Math.Max(ai.TimeoutSeconds, 5)));
                        _serverKey = key;
                    }
                    return _server;
                }

                case AiProvider.Online:
                    return OnlineModels?.Invoke(ai.OnlineModel);

                default:
                    return null;
            }
        }
    }

    /// <summary>Frees the models that have not been used for <paramref name="idle"/>; zero or less turns this off.</summary>
    public void UnloadIdle(TimeSpan idle)
    {
        if (idle <= TimeSpan.Zero) return;
        var now = DateTime.UtcNow;
        if (_local is { IsLoaded: true } local && now - local.LastUsedUtc > idle) local.Unload();
        if (Transcriber.IsLoaded && now - Transcriber.LastUsedUtc > idle) Transcriber.Unload();
    }

    /// <summary>Frees every loaded model now; each loads again when next used.</summary>
    public void UnloadAll()
    {
        _local?.Unload();
        Transcriber.Unload();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _local?.Dispose();
            _server?.Dispose();
        }
        Transcriber.Dispose();
    }
}
