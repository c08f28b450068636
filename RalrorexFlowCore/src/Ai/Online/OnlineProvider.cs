namespace Ralrorex.Flow.Core.Ai.Online;

using System.Collections.Generic;
using System.Linq;
using Ralrorex.Shared;

/// <summary>
/// A provider the user registered: which API it speaks, where it lives and which models they want
/// offered. Users add, edit and delete these by hand, so the shape has to be something a human can
/// fill in and understand.
/// </summary>
/// <remarks>
/// Models are plain entries rather than being discovered live from the provider, so the list is
/// whatever the user put there and nothing more.
/// </remarks>
public sealed class OnlineProvider : ObservableObject
{
    /// <summary>
    /// Backing field for Name; the setter turns null into an empty string, so readers never see
    /// null.
    /// </summary>
    string name = string.Empty;

    /// <summary>Short stable identifier, referenced by model references.</summary>
    public string Id { get; set; } = global::System.Guid.NewGuid().ToString("N")[..10];

    /// <summary>Display name, chosen by the user.</summary>
    public string Name { get => name; set => Set(ref this.name, value ?? string.Empty); }

    /// <summary>Which wire protocol this provider answers on.</summary>
    public OnlineApiKind Kind { get; set; }

    /// <summary>Base URL without a trailing path; endpoints are appended to it.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Encrypted API key. Empty for local servers, which need none.</summary>
    public string ProtectedKey { get; set; } = string.Empty;

    /// <summary>The models offered from this provider.</summary>
    public List<OnlineModel> Models { get; set; } = [];

    /// <summary>
    /// Starts true, so a newly added provider is offered until the user switches it off.
    /// </summary>
    bool enabled = true;

    /// <summary>
    /// Switched off when a provider is temporarily unwanted, which keeps its models and key around
    /// instead of making the user enter them again later.
    /// </summary>
    public bool Enabled { get => enabled; set => Set(ref this.enabled, value); }
}
