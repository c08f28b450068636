namespace Ralrorex.Flow.Core.Ai.Online;

using System;

/// <summary>
/// Addresses one model offered by one configured provider.
/// </summary>
/// <remarks>
/// Models are not globally unique. "Llama-3.1-8B" means something different on each provider that
/// serves it, so a bare model name cannot say which provider is meant, and two entries could not be
/// told apart in a picker that shows both.
/// </remarks>
public readonly record struct OnlineModelRef(string ProviderId, string ModelId)
{
    /// <summary>
    /// Split at the first occurrence, so a model id may itself contain this separator.
    /// </summary>
    const string Separator = "::";

    /// <summary>Serialized form carried anywhere a model is chosen.</summary>
    public override string ToString() => ProviderId + Separator + ModelId;

    /// <summary>Parses the serialized form back, or null for anything that is not one, so a stale local path carried over from before is simply unresolved rather than misread.</summary>
    public static OnlineModelRef? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The comparison is ordinal so that culture rules cannot affect where the separator is
        // found.
        var index = text.IndexOf(Separator, StringComparison.Ordinal);
        // Both sides must be non-empty: "::x" and "p::" parse to null, and "p::a::b" gives
        // provider "p", model "a::b".
        return index <= 0 || index + Separator.Length >= text.Length ? null
            : new OnlineModelRef(text[..index], text[(index + Separator.Length)..]);
    }
}
