namespace Ralrorex.Media.Core;

/// <summary>A suggested short clip cut from the main video — a standalone moment worth posting.</summary>
/// <param name="Start">Where the moment begins.</param>
/// <param name="End">Where it ends.</param>
/// <param name="Title">A catchy title for the moment.</param>
/// <param name="Reason">Why it will hold a viewer, in a few words.</param>
/// <param name="Score">How strong the moment is, 1–10.</param>
/// <param name="Hashtags">Tags to post it with.</param>
public sealed record ClipCandidate(TimeSpan Start, TimeSpan End, string Title, string Reason, int Score, string Hashtags)
{
    /// <summary>How long the clip runs.</summary>
    public TimeSpan Length => End - Start;
}
