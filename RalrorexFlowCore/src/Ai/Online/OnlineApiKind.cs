namespace Ralrorex.Flow.Core.Ai.Online;

using System.Text.Json.Serialization;

/// <summary>
/// The wire protocol a provider answers on.
/// </summary>
/// <remarks>
/// Covers two interfaces: the OpenAI chat protocol, which many providers imitate, and Anthropic's
/// native messages API. The distinction lets one implementation serve a whole family of hosts
/// instead of carrying a per-provider adapter for each of them.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<OnlineApiKind>))]
public enum OnlineApiKind
{
    /// <summary>The OpenAI chat protocol.</summary>
    OpenAi,

    /// <summary>Anthropic's messages API.</summary>
    Anthropic
}
