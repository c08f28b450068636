/*
 * Builds the model prompts for reading an official letter and for drafting a reply, and turns the
 * model's answers into stored data and a finished letter. BuildAnalysis asks for one JSON object
 * whose keys ParseAnalysis then reads leniently; when no object can be parsed, ParseAnalysis falls
 * back to dates found in the letter itself. For a reply, BuildReplyBody asks only for body
 * paragraphs. ComposeLetter then wraps that body in a frame built from the user profile, the
 * analysis and the chosen ReplyIntent, after StripFrame removes any salutation, subject or closing
 * the model added anyway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.Letters.Core;

/// <summary>
/// A kind of reply: its Arabic label for the user, the instruction for the model and the German subject line.
/// </summary>
public sealed record ReplyIntent(string Id, string Name, string Instruction, string Subject);

/// <summary>
/// Prompts for both ends. Analysis returns JSON because the result is stored as structured data — deadlines are the
/// whole point and they have to be dates, not paragraphs. The reply's frame is never
/// generated: an address and a reference number copied from a model are the worst
/// place to accept a typo.
/// </summary>
public static partial class LetterPrompts
{
    /// <summary>
    /// Upper bound on the letter text placed in a prompt; Trim cuts anything longer at exactly this
    /// many characters, even mid-word.
    /// </summary>
    public const int MaxLetterChars = 9000;

    /// <summary>
    /// The last entry, "custom", is also the fallback that Intent returns, so it must stay last.
    /// </summary>
    public static IReadOnlyList<ReplyIntent> Intents { get; } =
    [
        new("confirm", "تأكيد الاستلام أو الموافقة", "Confirm that the letter was received and, where it asks for it, agree or confirm.", "Bestätigung"),
        new("documents", "إرسال المستندات المطلوبة", "Say that the requested documents are enclosed, listing them; for any the user says will follow, say when.", "Einreichung der angeforderten Unterlagen"),
        new("extension", "طلب تمديد المهلة", "Politely ask for an extension of the deadline, give the reason from the user's notes and propose a new date if the user gave one.", "Antrag auf Fristverlängerung"),
        new("objection", "اعتراض (Widerspruch)", "Write a formal objection (Widerspruch) against the decision in the letter, with the reasons from the user's notes. Name the decision with its date and reference number, and ask for a written confirmation of receipt.", "Widerspruch"),
        new("question", "طلب توضيح أو استفسار", "Ask the questions from the user's notes clearly and politely.", "Rückfrage"),
        new("appointment", "تأجيل أو إلغاء موعد", "Ask to move or cancel the appointment mentioned in the letter, with the reason and any new dates from the user's notes.", "Terminverlegung"),
        new("installments", "طلب تقسيط أو تأجيل الدفع", "Ask to pay the amount in installments or later, with the proposed plan from the user's notes.", "Antrag auf Ratenzahlung"),
        new("cancel", "إلغاء عقد أو اشتراك (Kündigung)", "Cancel (Kündigung) the contract or membership named in the letter at the next possible date, and ask for a written confirmation with the end date.", "Kündigung"),
        new("custom", "رد حسب ملاحظاتي فقط", "Write the reply the user describes in the notes.", "Ihr Schreiben"),
    ];

    /// <summary>
    /// An unknown or empty id does not fail; Intent("foo") yields the "custom" intent.
    /// </summary>
    public static ReplyIntent Intent(string id) =>
        Intents.FirstOrDefault(i => i.Id == id) ?? Intents[^1];

    /// <summary>
    /// The keys named in this prompt are the ones ParseAnalysis reads, so renaming one here means
    /// renaming it there too. Today's date is included so the model can turn a relative deadline
    /// into a YYYY-MM-DD date.
    /// </summary>
    public static LlmPrompt BuildAnalysis(string letterText, DateOnly today)
    {
        string system =
            "You help an Arabic-speaking person in Germany understand official letters "
            + "(authorities, Jobcenter, health insurance, landlord, bank, employer, telecom). "
            + "Read the letter and answer with ONE JSON object only — no text before or after it, no code fences. "
            + "Keys: "
            + "\"sender\" (organisation or person who wrote it, in its original language), "
            + "\"senderAddress\", "
            + "\"letterDate\" (as written), "
            + "\"subject\" (short, original language), "
            + "\"references\" (array of {\"label\",\"value\"} such as Aktenzeichen, Kundennummer, BG-Nummer, Rechnungsnummer — copy values exactly), "
            + "\"summary\" (2–4 sentences in clear Arabic: what the letter is about), "
            + "\"actions\" (array, Arabic: each thing the reader must do; empty if nothing), "
            + "\"deadlines\" (array of {\"date\":\"YYYY-MM-DD\",\"what\":\"Arabic\"} for every deadline or appointment; compute the date if the letter says e.g. \"within two weeks of this letter\"), "
            + "\"amounts\" (array of {\"amount\":\"as written with currency\",\"purpose\":\"Arabic, say if it must be paid or will be received\"}), "
            + "\"documents\" (array, Arabic: documents the reader must send or bring), "
            + "\"consequences\" (Arabic: what happens if the reader does nothing; empty if not stated), "
            + "\"urgency\" (\"low\", \"medium\" or \"high\"). "
            + "Rules: use only what is in the letter; never invent dates, amounts, names or numbers. "
            + "Write Arabic in simple Modern Standard Arabic. "
            + $"Today is {today:yyyy-MM-dd}.";

        // The letter is normalised and capped by Trim, then fenced in <letter> tags so it stays
        // apart from the instructions.
        string user = "<letter>\n" + Trim(letterText) + "\n</letter>";
        return new LlmPrompt([new LlmMessage("system", system), new LlmMessage("user", user)], 1400, 0.1);
    }

    public static LetterAnalysis ParseAnalysis(string raw, string letterText)
    {
        // ExtractJson keeps only the span from the first '{' to the last '}', so prose or code
        // fences around the object do not stop parsing.
        string? json = ExtractJson(raw);
        JsonObject? obj = null;
        if (json is not null)
        {
            try
            {
                // Trailing commas and comments are tolerated because model output often contains
                // them and would otherwise throw.
                System.Text.Json.JsonDocumentOptions options = new() { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip };
                // A top-level array or scalar also becomes null here and takes the fallback path
                // below.
                obj = JsonNode.Parse(json, documentOptions: options) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                obj = null;
            }
        }

        if (obj is null)
        {
            // The model did not follow the prompt. Keep its text rather than
            // discard a whole request, and still offer the dates found in the
            // letter — a deadline the user can see is better than a clean failure.
            return new LetterAnalysis
            {
                RawText = LlmOutputSanitizer.Sanitize(raw),
                Deadlines = GermanDates.Find(letterText)
                    .Distinct()
                    .Select(d => new LetterDeadline { Date = d, What = "تاريخ مذكور في الرسالة" })
                    .ToList(),
            };
        }

        // Urgency is normalised to exactly one of three values: "HIGH" becomes "high", while
        // "urgent" or a missing key becomes "medium".
        LetterAnalysis analysis = new()
        {
            Sender = Str(obj, "sender"),
            SenderAddress = Str(obj, "senderAddress"),
            LetterDate = Str(obj, "letterDate"),
            Subject = Str(obj, "subject"),
            Summary = Str(obj, "summary"),
            Consequences = Str(obj, "consequences"),
            Urgency = Str(obj, "urgency").ToLowerInvariant() is "low" or "high"
                ? Str(obj, "urgency").ToLowerInvariant()
                : "medium",
            Actions = Strings(obj, "actions"),
            Documents = Strings(obj, "documents"),
        };

        // A reference without a value is dropped. A value without a label is kept and later
        // printed on its own line.
        foreach (JsonObject r in Objects(obj, "references"))
        {
            string value = Str(r, "value");
            if (value.Length > 0)
                analysis.References.Add(new LetterReference { Label = Str(r, "label"), Value = value });
        }

        // A deadline is kept if its date parses or it has a description. An unparseable date with
        // text stays as an entry with a null date.
        foreach (JsonObject d in Objects(obj, "deadlines"))
        {
            DateOnly? date = GermanDates.Parse(Str(d, "date"));
            string what = Str(d, "what");
            if (date is not null || what.Length > 0)
                analysis.Deadlines.Add(new LetterDeadline { Date = date, What = what });
        }

        foreach (JsonObject a in Objects(obj, "amounts"))
        {
            string amount = Str(a, "amount");
            if (amount.Length > 0)
                analysis.Amounts.Add(new LetterAmount { Amount = amount, Purpose = Str(a, "purpose") });
        }

        // Undated deadlines sort last through DateOnly.MaxValue. OrderBy is stable, so undated
        // entries keep the model's order.
        analysis.Deadlines = analysis.Deadlines
            .OrderBy(d => d.Date ?? DateOnly.MaxValue)
            .ToList();
        return analysis;
    }

    /// <summary>
    /// A letter without an analysis still gets a prompt, built from a fresh empty LetterAnalysis.
    /// </summary>
    public static LlmPrompt BuildReplyBody(Letter letter, ReplyIntent intent, string? notes)
    {
        LetterAnalysis analysis = letter.Analysis ?? new LetterAnalysis();
        // The prompt forbids a frame because ComposeLetter adds its own; StripFrame removes one
        // anyway if the model ignores this.
        string system =
            "You write the body of formal German letters for an Arabic-speaking person living in Germany, "
            + "addressed to an office or company. "
            + "Output only the body paragraphs in clear, polite, correct German — no addresses, no date, no subject line, "
            + "no salutation and no closing formula. Write in the first person (ich). Refer to their letter by its date. "
            + "Rules: say only what the user wants to say; never invent facts, reasons, dates or promises; "
            + "copy names, numbers, dates and amounts exactly; "
            + "if something needed is missing, write a short placeholder in square brackets such as [Datum]. "
            + "The user's notes may be Arabic and may contain German words written in Arabic letters (for example لوهن أبريشنونغ means "
            + "Lohnabrechnung, كونتو أوسسوغ means Kontoauszüge). "
            + "Keep it short: usually 2 to 4 short paragraphs.";

        StringBuilder user = new();
        user.Append("What the reply should do: ").Append(intent.Instruction).Append("\n\n");
        // Null or whitespace notes are sent as "(none)" so the model sees that none were given.
        user.Append("The user's notes: ")
            .Append(string.IsNullOrWhiteSpace(notes) ? "(none)" : notes!.Trim())
            .Append("\n\n");
        user.Append("Their letter: from ").Append(analysis.Sender)
            .Append(", dated ").Append(analysis.LetterDate)
            .Append(", subject \"").Append(analysis.Subject).Append("\".\n");
        user.Append("<letter>\n").Append(Trim(letter.Text)).Append("\n</letter>");
        return new LlmPrompt([new LlmMessage("system", system), new LlmMessage("user", user.ToString())], 900, 0.3);
    }

    /// <summary>
    /// The whole letter: sender block, recipient (the sender of the original
    /// letter and its address lines, or a "[Empfänger]" placeholder when
    /// neither is known), place and date, subject with the reference lines,
    /// salutation, body, closing and name.
    /// </summary>
    public static string ComposeLetter(
        UserProfile profile,
        LetterAnalysis analysis,
        ReplyIntent intent,
        string body,
        DateOnly today)
    {
        // Recipient lines are the sender plus its address, split on '·', '|', ',' or newlines and
        // trimmed, with empty pieces removed. A sender S with address "X · Y" gives the lines S,
        // X, Y.
        string recipient = string.Join(
            "\n",
            new[] { analysis.Sender }
                .Concat(analysis.SenderAddress.Split(['·', '|', ',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(l => l.Length > 0));
        if (recipient.Length == 0)
            recipient = "[Empfänger]";

        // For "custom" the subject is "Ihr Schreiben vom D", or just "Ihr Schreiben" without a
        // date. Other intents use their own subject: "Widerspruch" with date D and original
        // subject T becomes "Widerspruch – Ihr Schreiben vom D (T)".
        string subject = intent.Id == "custom"
            ? (analysis.LetterDate.Length > 0 ? "Ihr Schreiben vom " + analysis.LetterDate : "Ihr Schreiben")
            : intent.Subject + (analysis.LetterDate.Length > 0 ? " – Ihr Schreiben vom " + analysis.LetterDate : string.Empty);
        if (analysis.Subject.Length > 0 && intent.Id != "custom")
            subject += " (" + analysis.Subject + ")";

        // Each reference becomes "Label: Value", or just the value when the label is empty; these
        // lines go directly under the Betreff line.
        List<string> refLines = analysis.References
            .Where(r => r.Value.Length > 0)
            .Select(r => r.Label.Length > 0 ? r.Label + ": " + r.Value : r.Value)
            .ToList();

        // A missing city or name is written as a bracketed placeholder, the same convention the
        // body prompt uses for missing facts.
        string city = string.IsNullOrWhiteSpace(profile.City) ? "[Ort]" : profile.City.Trim();
        string name = string.IsNullOrWhiteSpace(profile.Name) ? "[Vorname Nachname]" : profile.Name.Trim();

        // The order here is the letter's layout: sender block, blank line, recipient, blank line,
        // then place and date, subject, salutation, body, closing and name.
        List<string> lines = [profile.SenderBlock(), string.Empty, recipient, string.Empty];
        lines.Add($"{city}, {today:dd.MM.yyyy}");
        lines.Add(string.Empty);
        lines.Add("Betreff: " + subject);
        lines.AddRange(refLines);
        lines.Add(string.Empty);
        lines.Add("Sehr geehrte Damen und Herren,");
        lines.Add(string.Empty);
        lines.Add(StripFrame(body));
        lines.Add(string.Empty);
        lines.Add("Mit freundlichen Grüßen");
        lines.Add(string.Empty);
        lines.Add(name);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Takes the model's frame off its body: leading blank, "Sehr geehrte…"
    /// and "Betreff" lines, and everything from the closing formula onward,
    /// since <see cref="ComposeLetter"/> adds its own.
    /// </summary>
    internal static string StripFrame(string body)
    {
        // The body is sanitised and trimmed by Clean, CRLF is normalised, and the text is split
        // into single lines.
        List<string> paragraphs = Clean(body).Replace("\r\n", "\n").Split('\n').ToList();

        // Leading blank, salutation and "Betreff" lines are removed in any order until a real line
        // appears. The same lines further down the body are left alone.
        while (paragraphs.Count > 0 && (paragraphs[0].Trim().Length == 0
            || paragraphs[0].TrimStart().StartsWith("Sehr geehrte", StringComparison.OrdinalIgnoreCase)
            || paragraphs[0].TrimStart().StartsWith("Betreff", StringComparison.OrdinalIgnoreCase)))
        {
            paragraphs.RemoveAt(0);
        }

        // The first line that starts with either closing formula cuts off everything after it,
        // including a signature name. A body without a closing formula is kept whole.
        int closing = paragraphs.FindIndex(l =>
            l.TrimStart().StartsWith("Mit freundlichen Grüßen", StringComparison.OrdinalIgnoreCase)
            || l.TrimStart().StartsWith("Freundliche Grüße", StringComparison.OrdinalIgnoreCase));
        if (closing >= 0)
            paragraphs.RemoveRange(closing, paragraphs.Count - closing);

        return string.Join("\n", paragraphs).Trim();
    }

    /// <summary>
    /// The given German text goes to the model unchanged; only the system message frames it as a
    /// translation into Arabic.
    /// </summary>
    public static LlmPrompt BuildReplyTranslation(string german)
    {
        return new LlmPrompt(
        [
            new LlmMessage(
                "system",
                "Translate the German letter into clear Modern Standard Arabic so the sender understands exactly what it says. "
                + "Keep names, numbers, dates and reference numbers as they are. "
                + "Output only the translation."),
            new LlmMessage("user", german),
        ], 1400, 0.2);
    }

    /// <summary>
    /// Every model answer passes through the shared sanitizer before its surrounding whitespace is
    /// trimmed.
    /// </summary>
    public static string Clean(string output) => LlmOutputSanitizer.Sanitize(output).Trim();

    /// <summary>
    /// CRLF becomes LF before the length check, so the limit counts the normalised text.
    /// </summary>
    internal static string Trim(string text)
    {
        text = text.Replace("\r\n", "\n").Trim();
        return text.Length <= MaxLetterChars ? text : text[..MaxLetterChars];
    }

    /// <summary>
    /// Fence markers such as "```json" are removed first. If there is no '{', or the last '}' comes
    /// before the first '{', the result is null.
    /// </summary>
    internal static string? ExtractJson(string raw)
    {
        string cleaned = Fence().Replace(raw, string.Empty);
        int start = cleaned.IndexOf('{');
        int end = cleaned.LastIndexOf('}');
        return start >= 0 && end > start ? cleaned[start..(end + 1)] : null;
    }

    /// <summary>
    /// A string value is returned trimmed, and a number or boolean as its JSON text: {"amount":
    /// 12.5} gives "12.5". A missing key, array or object gives an empty string.
    /// </summary>
    private static string Str(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<string>(out string? s) ? s.Trim()
            : obj[key] is JsonValue n ? n.ToString().Trim()
            : string.Empty;

    /// <summary>
    /// The model may send a list or a single string; both become a list, and blank entries are
    /// dropped.
    /// </summary>
    private static List<string> Strings(JsonObject obj, string key)
    {
        return obj[key] switch
        {
            JsonArray a => a.Select(Text).Where(s => s.Length > 0).ToList(),
            JsonValue v when v.TryGetValue<string>(out string? s) && s.Trim().Length > 0 => [s.Trim()],
            _ => [],
        };
    }

    /// <summary>
    /// An object inside a list is reduced to its first non-empty string property, so {"text":"x"}
    /// becomes "x".
    /// </summary>
    private static string Text(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out string? s) => s.Trim(),
        JsonObject o => o.Select(p => p.Value is JsonValue v && v.TryGetValue<string>(out string? s) ? s.Trim() : string.Empty)
            .FirstOrDefault(s => s.Length > 0) ?? string.Empty,
        null => string.Empty,
        _ => node.ToString().Trim(),
    };

    /// <summary>
    /// Array elements that are not objects are skipped, and a missing key or non-array value yields
    /// no items.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonObject obj, string key) =>
        obj[key] is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>
    /// Matches three backticks and an optional language tag, so opening and closing fences are both
    /// removed.
    /// </summary>
    [GeneratedRegex("```[a-zA-Z]*")]
    private static partial Regex Fence();
}
