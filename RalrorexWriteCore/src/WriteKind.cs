namespace Ralrorex.Write.Core;

/// <summary>What a writing action's result is for.</summary>
public enum WriteKind
{
    /// <summary>The result replaces the text it was made from.</summary>
    Rewrite,

    /// <summary>The result is about the text (a summary, an explanation, a reply) and is shown beside it.</summary>
    Answer,
}
