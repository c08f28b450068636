namespace Ralrorex.X.Core;

/// <summary>How much of a model's context window one call may fill.</summary>
/// <param name="BatchChars">All contents of one selection handoff together.</param>
/// <param name="ItemChars">One single page, once it has to be split.</param>
/// <param name="MaxItemsPerBatch">Items in one batch, however small they are.</param>
public sealed record Budget(int BatchChars, int ItemChars, int MaxItemsPerBatch)
{
    /// <summary>A local model: about 2.5 characters a token, with room kept back for the answer.</summary>
    public static Budget Local(int contextTokens)
    {
        // Reserves 4000 characters for the answer but never goes below 3000; for example 8192
        // tokens give 20480 - 4000 = 16480 characters.
        var batchChars = Math.Max(3000, (int)(contextTokens * 2.5) - 4000);
        // One item per 400 characters, held between 8 and 25; 16480 characters give 41, clamped to
        // 25.
        return new Budget(batchChars, 360, Math.Clamp(batchChars / 400, 8, 25));
    }

    /// <summary>A large-context model: a whole batch of search results in one call.</summary>
    public static Budget Online { get; } = new(40000, 700, 60);
}
