using System.IO;

using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Engines;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell.Online;
using Ralrorex.Snap.App;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.Services;

/// <summary>One resolved text model — the processor, what to call it, and why there is none.</summary>
internal sealed record WriteModel(ITextProcessor? Processor, string Name, string? Problem);

/// <summary>
/// Decides which model writing uses and keeps its own copy of a local model loaded.
/// </summary>
internal sealed class WriteEngine : IDisposable
{
    private readonly WriteSettings _settings;

    /// <summary>
    /// The one local model this engine owns, and the path, GPU and layer key it was built with.
    /// </summary>
    private LlamaTextProcessor? _own;
    private string? _ownKey;

    public WriteEngine(WriteSettings settings) => _settings = settings;

    /// <summary>The model writing uses right now, or the reason there is none.</summary>
    /// <remarks>
    /// When a cloud model is chosen but cannot be used, writing says so and falls back to a
    /// model on this PC.
    /// </remarks>
    public WriteModel Resolve()
    {
        // Automatic tries Talk Flow, then Snap, then the model file. Online falls back to a local
        // model, carrying the online problem as a note.
        return _settings.ModelSource switch
        {
            WriteModelSource.TalkFlow => FromTalkFlow()
                ?? new WriteModel(null, string.Empty, "Talk Flow has no AI model. Choose one under Talk Flow → AI model, or pick another model for writing."),

            WriteModelSource.Snap => FromSnap()
                ?? new WriteModel(null, string.Empty, "Snap has no vision model. Download one under Snap → Vision models, or pick another model for writing."),

            WriteModelSource.File => FromFile()
                ?? new WriteModel(null, string.Empty, "The model file for writing was not found. Choose it again under Write → Writing tools."),

            WriteModelSource.Online => FromOnline() ?? Local(OnlineAi.Problem(_settings.OnlineModel)),

            _ => FromTalkFlow() ?? FromSnap() ?? FromFile()
                ?? new WriteModel(null, string.Empty, NoModel)
        };
    }

    /// <summary>
    /// A hosted model, when one is chosen and can be used. Its name is marked with a cloud.
    /// </summary>
    private WriteModel? FromOnline()
    {
        if (OnlineAi.Client(_settings.OnlineModel) is not { } client)
        {
            return null;
        }

        return new WriteModel(client, "☁ " + client.Name, null);
    }

    /// <summary>A model on this PC, with a note saying why — for when a cloud model had a problem.</summary>
    private WriteModel Local(string? why)
    {
        // Talk Flow only counts as a fallback when it does not use an online model, so a cloud
        // model never stands in for a failed cloud model (its AI server does).
        var fallback = FromTalkFlow() is { } talkFlow && FlowModule.Host.Settings.Ai.Provider != AiProvider.Online
            ? talkFlow
            : (FromSnap() ?? FromFile());

        if (fallback is not null)
        {
            // Example: "mymodel (local — <problem text>)". The result keeps no Problem, so writing
            // still runs.
            return fallback with { Name = fallback.Name + " (local — " + why + ")" };
        }

        // With no local model either, the online problem becomes the problem, or NoModel when
        // there is none.
        return new WriteModel(null, string.Empty, why ?? NoModel);
    }

    private const string NoModel =
        "The writing tools need an AI model. Choose one under Talk Flow → AI model, or download a vision model under Snap → Vision models (it can write too).";

    /// <summary>The model Talk Flow answers questions with.</summary>
    private WriteModel? FromTalkFlow()
    {
        // Talk Flow switched off, or without a text processor, gives no model.
        if (!FlowModule.IsRunning || FlowModule.Host.Engines.GetTextProcessor() is not { } processor)
        {
            return null;
        }

        // The AI server is an OpenAI-compatible endpoint, not a model file this process can load.
        if (FlowModule.Host.Settings.Ai is { Provider: AiProvider.Local } ai)
        {
            // With a local provider, writing loads its own copy of the same file with its own
            // context, instead of sharing Talk Flow's processor.
            return Own(ai.LocalModelPath, ai.UseGpu, ai.GpuLayers);
        }

        return new WriteModel(processor, processor is OnlineClient online && FlowModule.Host.Settings.Ai.Provider == AiProvider.Online
            ? "☁ " + online.Name : "AI server", null);
    }

    private WriteModel? FromSnap()
    {
        if (!SnapModule.IsRunning || !SnapModule.Host.Settings.Vision.IsReady)
        {
            return null;
        }

        var vision = SnapModule.Host.Settings.Vision;
        return Own(vision.ModelPath, vision.UseGpu, vision.GpuLayers);
    }

    private WriteModel? FromFile()
    {
        if (!File.Exists(_settings.ModelPath))
        {
            return null;
        }

        // A chosen file always asks for 99 GPU layers.
        return Own(_settings.ModelPath, _settings.UseGpu, 99);
    }

    private WriteModel Own(string path, bool useGpu, int gpuLayers)
    {
        // Rewriting long text wants room; one sentence does not, and room is memory.
        const int WriteContext = 8192;

        // Example key: "C:\m.gguf|True|99". Any change disposes the old model and builds a new
        // one. Because only one model is kept, alternating sources that use different files
        // rebuilds it each time.
        var key = $"{path}|{useGpu}|{gpuLayers}";

        if (_own is null || _ownKey != key)
        {
            _own?.Dispose();

            _own = new LlamaTextProcessor(path, useGpu, gpuLayers, WriteContext, "Write");
            _ownKey = key;
        }

        return new WriteModel(_own, Path.GetFileNameWithoutExtension(path), null);
    }

    /// <summary>Drop our own model once it has not been used for a while.</summary>
    public void UnloadIfIdle()
    {
        UnloadIfIdle(_settings.UnloadAfterMinutes);
    }

    public void UnloadIfIdle(int minutes)
    {
        // Zero or a negative number of minutes turns idle unloading off.
        if (minutes <= 0)
        {
            return;
        }

        // Unload keeps _own and _ownKey, so the next Resolve returns the same processor rather
        // than building a new one.
        if (_own is { IsLoaded: true } own && DateTime.UtcNow - own.LastUsedUtc > TimeSpan.FromMinutes(minutes))
        {
            own.Unload();
        }
    }

    public void Unload() => _own?.Unload();

    public void Dispose()
    {
        _own?.Dispose();
        _own = null;
    }
}
