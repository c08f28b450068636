namespace Ralrorex.Flow.Core.Ai.Online;

/// <summary>A model offered by a configured provider.</summary>
public sealed class OnlineModel
{
    /// <summary>Model identifier exactly as the provider names it.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Whether the model accepts images as well as text. Defaults to true.</summary>
    public bool Vision { get; set; } = true;
}
