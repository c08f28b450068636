using Ralrorex.Shared;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Ai.Online;

namespace Ralrorex.Shell.Online;

/// <summary>
/// Online providers as an assistant's providers get them. A settings window edits Settings and then
/// calls Touch; an assistant opened later takes the new list.
/// </summary>
internal static class OnlineAi
{
    private static readonly Dictionary<string, OnlineClient> Clients = [];

    private static string _file = string.Empty;

    private static System.Windows.Threading.DispatcherTimer? _saveTimer;

    /// <summary>Raised when something that assistants see (a key, a model, a turned-off provider) changes.</summary>
    public static event Action? Changed;

    public static OnlineSettings Settings { get; private set; } = new();

    /// <summary>True when there is something an assistant could use.</summary>
    public static bool IsOn => Settings.Enabled && Settings.Providers.Any(p => p.Enabled && p.Models.Count > 0);

    /// <summary>Loads the online providers file.</summary>
    public static void Start(RalrorexPaths paths)
    {
        // An empty _file marks that Start has not run yet; SaveNow checks for it and writes
        // nothing.
        _file = Path.Combine(paths.Root, "online.json");
        Settings = JsonFile.LoadOrDefault<OnlineSettings>(_file, () => new OnlineSettings());

        // The settings window edits the providers a clump at a time (a name, a key, "the server
        // speaks ..."); every change lands on disk 400 ms after the last one, not on
        // every keystroke.
        _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // The timer is a one-shot: SaveNow stops it first, and Touch stops and restarts it, so
        // each edit pushes the save 400 ms further.
        _saveTimer.Tick += (_, _) => SaveNow();

        // Providers loaded here get a handler now; AddProvider wires the ones added later. A
        // removed provider keeps its handler.
        Settings.PropertyChanged += (_, _) => Touch();
        foreach (var provider in Settings.Providers)
        {
            provider.PropertyChanged += (_, _) => Touch();
        }

        Log.Info($"Online models: {(Settings.Enabled ? "on" : "off")}, {Settings.Providers.Count} providers");
    }

    /// <summary>Forgets the clients (new keys, new models) and tells the assistants.</summary>
    public static void Touch()
    {
        lock (Clients)
        {
            // Cached clients hold the old key, model and timeout, so every change drops them all
            // and the next Client call builds them again.
            Clients.Clear();
        }
        // Stop before Start resets the countdown, so a run of edits ends in one save.
        _saveTimer?.Stop();
        _saveTimer?.Start();
        Changed?.Invoke();
    }

    /// <summary>Writes the providers file now, for a window that closes.</summary>
    public static void SaveNow()
    {
        _saveTimer?.Stop();
        if (_file.Length == 0)
        {
            return;
        }
        try
        {
            // A failed save is only logged; the settings stay in memory and the next Touch tries
            // again.
            JsonFile.Save(_file, Settings);
        }
        catch (Exception ex)
        {
            Log.Warn("Saving the online providers failed", ex);
        }
    }

    /// <summary>Adds a provider from a preset (or an empty one) and saves.</summary>
    public static void AddProvider(OnlineProvider provider)
    {
        provider.PropertyChanged += (_, _) => Touch();
        Settings.Providers.Add(provider);
        Touch();
    }

    public static void RemoveProvider(OnlineProvider provider)
    {
        Settings.Providers.Remove(provider);
        Touch();
    }

    /// <summary>Puts the API key through Windows' protection. A blank key clears it.</summary>
    public static void SetKey(OnlineProvider provider, string key)
    {
        // Trimmed before protecting, so stray spaces from a paste never reach the request.
        provider.ProtectedKey = string.IsNullOrWhiteSpace(key)
            ? string.Empty
            : WindowsIntegration.Protect(key.Trim());
        Touch();
    }

    /// <summary>The protected key, read for a request; null when there is none (or it cannot be read on this account).</summary>
    public static string? Key(OnlineProvider provider)
    {
        if (provider.ProtectedKey.Length == 0)
        {
            return null;
        }

        var key = WindowsIntegration.Unprotect(provider.ProtectedKey);
        // An empty result from Unprotect is treated the same as no key at all.
        return key.Length > 0 ? key : null;
    }

    /// <summary>
    /// The client for a reference such as "openai/gpt-4o-mini", with the provider's timeout and key.
    /// Null when the provider or the model is gone.
    /// </summary>
    public static OnlineClient? Client(string? reference)
    {
        // A reference whose provider or model cannot be found returns null and is never cached.
        if (reference is null || Settings.Find(reference) is not { } found)
        {
            return null;
        }

        var (provider, model) = found;
        lock (Clients)
        {
            // The cache key is the reference text, and Touch empties the cache, so a client never
            // outlives a settings change.
            if (!Clients.TryGetValue(reference, out var client))
            {
                client = new OnlineClient(provider, model.Id, Key(provider), TimeSpan.FromSeconds(Settings.TimeoutSeconds), null);
                Clients[reference] = client;
            }
            return client;
        }
    }

    /// <summary>A vision engine on an online model that sees pictures, or null.</summary>
    public static Snap.Engines.RemoteVision? Vision(string? reference)
    {
        // Only models marked Vision get an engine; any other reference gives null even when a
        // client could be built.
        var client = SeesPictures(reference) ? Client(reference) : null;
        return client is null
            ? null
            : new Snap.Engines.RemoteVision("☁ " + client.Name, (png, request, onPiece, ct) =>
                client.CompleteAsync(new Flow.Core.Ai.LlmPrompt(new[] { new Flow.Core.Ai.LlmMessage("user", request.Instruction) }, Math.Max(request.MaxTokens, 1024), request.Temperature), new[] { png }, onPiece, ct));
    }

    /// <summary>Says whether the chosen model is marked as able to see pictures.</summary>
    public static bool SeesPictures(string? reference) =>
        reference is not null && Settings.Find(reference) is { } found && found.Model.Vision;

    /// <summary>"Provider · model id", for a picker.</summary>
    public static string Describe(string? reference)
    {
        if (OnlineModelRef.Parse(reference) is not { } parsed)
        {
            return string.Empty;
        }

        var provider = Settings.Providers.FirstOrDefault(p => p.Id == parsed.ProviderId);
        // A reference to a removed provider is still described, so the picker can show what was
        // chosen.
        return (provider?.Name ?? "Removed provider") + " · " + parsed.ModelId;
    }

    /// <summary>
    /// Says, in words, why the chosen online model will not answer — meant to be put in front of
    /// whatever message the backend returns, which is rarely kinder. Null when it can work.
    /// </summary>
    public static string? Problem(string? reference)
    {
        // Checks run in order from the broadest cause to the narrowest, so the message names the
        // first thing that blocks the model.
        if (OnlineModelRef.Parse(reference) is not { } parsed)
        {
            return "No online model chosen.";
        }
        if (!Settings.Enabled)
        {
            return "Online models are turned off (Ralrorex → Online models).";
        }

        var provider = Settings.Providers.FirstOrDefault(p => p.Id == parsed.ProviderId);
        if (provider is null)
        {
            return "That provider was removed (Ralrorex → Online models).";
        }
        if (!provider.Enabled)
        {
            return provider.Name + " is turned off (Ralrorex → Online models).";
        }
        return provider.Models.Any(m => m.Id == parsed.ModelId)
            ? null
            : parsed.ModelId + " is no longer in " + provider.Name + "'s models (Ralrorex → Online models).";
    }
}
