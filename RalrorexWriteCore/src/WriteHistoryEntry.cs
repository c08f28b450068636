namespace Ralrorex.Write.Core;

/// <summary>One writing action that ran, as the Activity page shows it.</summary>
public sealed class WriteHistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ActionName { get; set; } = string.Empty;
    public string Original { get; set; } = string.Empty;
    /// <summary>The new text, or the error message when <see cref="Failed"/>.</summary>
    public string Result { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool Failed { get; set; }
}
