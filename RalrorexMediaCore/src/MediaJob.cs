namespace Ralrorex.Media.Core;

/// <summary>One finished media job.</summary>
public sealed class MediaJob
{
    /// <summary>
    /// A 32-character hex id with no dashes, from the "N" format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Finished { get; set; } = DateTime.Now;
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// May stay null; unlike the other strings, it has no default.
    /// </summary>
    public string Language { get; set; }

    /// <summary>The transcript or summary, whatever the job produced.</summary>
    public string Preview { get; set; } = string.Empty;

    public string Summary { get; set; }

    public List<string> Outputs { get; set; } = [];
}
