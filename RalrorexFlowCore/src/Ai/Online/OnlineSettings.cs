namespace Ralrorex.Flow.Core.Ai.Online;

using System;
using System.Collections.Generic;
using System.Linq;
using Ralrorex.Shared;

/// <summary>
/// The user's online providers, and whether and how their models are offered.
/// </summary>
public sealed class OnlineSettings : ObservableObject
{
    /// <summary>Version of the stored shape of these settings.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Configured providers. None are offered by default because API keys are per person and per provider.</summary>
    public List<OnlineProvider> Providers { get; set; } = [];

    /// <summary>Whether online models are offered at all.</summary>
    public bool Enabled
    {
        // Defaults to false, so no online model is offered until the user turns this on.
        get; set => Set(ref field, value);
    }

    /// <summary>How long to wait for a response, in seconds.</summary>
    public int TimeoutSeconds
    {
        get => field;
        // Out-of-range values are clamped rather than rejected: 5 becomes 10 and 1000 becomes 600.
        set => Set(ref field, Math.Clamp(value, 10, 600));
    } = 120;

    /// <summary>Resolves a model selection back to its provider and model, or null when the provider was removed or the entry is not an online model.</summary>
    public (OnlineProvider Provider, OnlineModel Model)? Find(string? reference)
    {
        // When online use is switched off, every reference resolves to null, even a well-formed
        // one.
        if (!Enabled || OnlineModelRef.Parse(reference) is not { } r)
            return null;

        // A disabled provider resolves like a removed one, while its models and key stay stored.
        var provider = Providers.FirstOrDefault(p => p.Id == r.ProviderId && p.Enabled);
        var model = provider?.Models.FirstOrDefault(m => m.Id == r.ModelId);
        // Null if either lookup fails. With duplicate ids, the first match wins.
        return provider is null || model is null ? null : (provider, model);
    }

    /// <summary>Every model across the enabled providers, for the pickers.</summary>
    public IEnumerable<(OnlineProvider Provider, OnlineModel Model, string Reference)> Available() =>
        Enabled ? Providers.Where(p => p.Enabled).SelectMany(p => p.Models.Select(m => (p, m, new OnlineModelRef(p.Id, m.Id).ToString())))
                : [];
}
