using System.Text.Json.Serialization;

namespace Ralrorex.Letters.Core;

/// <summary>Eine Briefakte: der eingelesene Text, woher er kam, die Erklärung und die Antworten.
/// Gespeichert als <c>letter.json</c> in ihrem Ordner.</summary>
public sealed class Letter
{
    /// <summary>Zeitstempel plus Zufall — eindeutig und als Ordnername brauchbar.</summary>
    public string Id { get; set; } = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..22];

    public string Text { get; set; } = string.Empty;

    /// <summary>Was den Text gelesen hat (PDF-Text, Windows OCR, ein Modell, eingefügt).</summary>
    public string TextSource { get; set; } = string.Empty;

    /// <summary>Dateiname der Eingangsdatei im Ordner der Akte.</summary>
    public string? OriginalFile { get; set; }

    public DateTime Added { get; set; } = DateTime.Now;

    public LetterStatus Status { get; set; } = LetterStatus.Processing;

    public string? Error { get; set; }

    public LetterAnalysis? Analysis { get; set; }

    /// <summary>Das Modell, das den Brief erklärt hat.</summary>
    public string Model { get; set; } = string.Empty;

    public List<LetterReply> Replies { get; set; } = [];

    /// <summary>Der Tag der letzten Erinnerung, damit sie höchstens einmal am Tag kommt.</summary>
    public DateOnly? RemindedOn { get; set; }

    /// <summary>Absender aus der Erklärung, sonst der Tag des Eingangs.</summary>
    [JsonIgnore]
    public string Title => Analysis?.Sender is { Length: > 0 } sender ? sender : $"Letter of {Added:dd.MM.yyyy}";

    [JsonIgnore]
    public string? Subject => Analysis?.Subject is { Length: > 0 } subject ? subject : null;

    /// <summary>Die nächste datierte Frist ab heute; sind alle vorbei, die zuletzt verstrichene.</summary>
    public LetterDeadline? NextDeadline(DateOnly today)
    {
        var dated = (Analysis?.Deadlines ?? []).Where(d => d.Date is not null).OrderBy(d => d.Date).ToList();
        return dated.FirstOrDefault(d => d.Date >= today) ?? dated.LastOrDefault();
    }
}

/// <summary>Die Erklärung eines Briefes, wie das Modell sie als JSON liefert.</summary>
public sealed class LetterAnalysis
{
    /// <summary>Die Antwort des Modells, wenn sie kein JSON war; null, wenn das JSON gelesen wurde.</summary>
    public string? RawText { get; set; }

    public string Sender { get; set; } = string.Empty;
    public string SenderAddress { get; set; } = string.Empty;
    public string LetterDate { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Consequences { get; set; } = string.Empty;

    /// <summary>low, medium oder high.</summary>
    public string Urgency { get; set; } = "medium";

    public List<string> Actions { get; set; } = [];
    public List<string> Documents { get; set; } = [];
    public List<LetterReference> References { get; set; } = [];
    public List<LetterDeadline> Deadlines { get; set; } = [];
    public List<LetterAmount> Amounts { get; set; } = [];
}

/// <summary>Eine Frist oder ein Termin; das Datum fehlt, wenn es nicht zu lesen war.</summary>
public sealed class LetterDeadline
{
    public DateOnly? Date { get; set; }
    public string What { get; set; } = string.Empty;
}

/// <summary>Aktenzeichen, Kundennummer und dergleichen, wörtlich übernommen.</summary>
public sealed class LetterReference
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed class LetterAmount
{
    public string Amount { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
}

/// <summary>Ein Antwortschreiben auf Deutsch mit seiner arabischen Übersetzung.</summary>
public sealed class LetterReply
{
    public string Intent { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string German { get; set; } = string.Empty;
    public string Arabic { get; set; } = string.Empty;
    public DateTime Created { get; set; } = DateTime.Now;
}
