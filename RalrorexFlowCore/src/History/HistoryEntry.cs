using System.Text.Json.Serialization;

namespace Ralrorex.Flow.Core.History;

/// <summary>One finished dictation, as the history and the Activity page show it.</summary>
public sealed class HistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ProfileName { get; set; } = string.Empty;
    /// <summary>The text that was produced; empty when the dictation failed.</summary>
    public string Text { get; set; } = string.Empty;
    public string RawTranscript { get; set; } = string.Empty;
    public string? SpokenLanguage { get; set; }
    public string? OutputLanguage { get; set; }
    public string? Message { get; set; }
    public bool UsedAi { get; set; }
    public bool Inserted { get; set; }
    public double AudioSeconds { get; set; }
    public long TranscribeMs { get; set; }
    public long AiMs { get; set; }
    /// <summary>"heard → written" for each dictionary correction.</summary>
    public List<string> Corrections { get; set; } = [];

    /// <summary>The AI step's share of the details line, with its own separator; empty without AI.</summary>
    [JsonIgnore]
    public string AiText => UsedAi ? $" · AI {AiMs} ms" : string.Empty;
}
