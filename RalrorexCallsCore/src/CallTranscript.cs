using System.Globalization;
using System.Text;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Calls.Core;

/// <summary>One sentence of a call, with its translation once the model has answered. A class:
/// the window finds a line's bubble by reference.</summary>
public sealed class CallLine
{
    public Speaker Speaker { get; init; }
    public DateTime Time { get; init; }
    public string Original { get; init; } = string.Empty;
    public string OriginalLanguage { get; init; } = string.Empty;
    public string TranslationLanguage { get; init; } = string.Empty;
    public string? Translation { get; set; }

    /// <summary>From the end of the speech to the translation.</summary>
    public long LatencyMs { get; set; }
}

/// <summary>A whole call: its lines, times, languages and summary.</summary>
public sealed class CallTranscript
{
    public string Id { get; init; } = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..4];

    /// <summary>Local time.</summary>
    public DateTime Started { get; init; } = DateTime.Now;
    public DateTime? Ended { get; set; }
    public string TheirLanguage { get; init; } = "de";
    public string MyLanguage { get; init; } = "ar";
    public List<CallLine> Lines { get; init; } = [];
    public string? Summary { get; set; }

    public string Title => "Call on " + Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The conversation as Markdown: the summary first, then each line with its translation.</summary>
    public string ToMarkdown()
    {
        var md = new StringBuilder();
        md.Append("# ").Append(Title).Append("\n\n");
        md.Append(LanguageInfo.EnglishName(TheirLanguage)).Append(" ⇄ ").Append(LanguageInfo.EnglishName(MyLanguage));
        if (Ended is { } ended)
            md.Append(" · ").Append((ended - Started).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
        md.Append("\n\n");
        if (!string.IsNullOrWhiteSpace(Summary))
            md.Append("## Summary\n\n").Append(Summary.Trim()).Append("\n\n");
        md.Append("## Conversation\n\n");
        foreach (var line in Lines)
        {
            md.Append("**").Append(line.Speaker == Speaker.Them ? "Them" : "Me").Append("** (")
              .Append(line.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append("): ")
              .Append(line.Original).Append('\n');
            if (!string.IsNullOrWhiteSpace(line.Translation))
                md.Append("> ").Append(line.Translation).Append('\n');
            md.Append('\n');
        }
        return md.ToString();
    }
}
