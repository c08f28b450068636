/*
 * Checks the letter-handling code against fixed inputs: a fake text model drives prompt building
 * and answer parsing, alongside German date finding, the on-disk letter store with its deadline
 * reminders, reply composition from a sender profile, and PDF text reading and writing. Each test
 * builds its own inputs. The store and PDF tests work in fresh temporary folders that they delete
 * in finally blocks, so no test depends on another's state. PDFs are built and read back with
 * PdfPig, using the shared PdfFiles helpers for the font and page pictures.
 */
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Letters.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Ralrorex.Tests;

public class LettersTests
{
    /// <summary>Answers every prompt with the same text and keeps the prompts it got.</summary>
    private sealed class CannedModel(string answer) : ITextProcessor
    {
        public List<LlmPrompt> Prompts { get; } = [];
        public string Status => "ready";

        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct)
        {
            // The prompt is recorded before answering, so a test can inspect in call order exactly
            // what was sent.
            Prompts.Add(prompt);
            return Task.FromResult(answer);
        }
    }

    /// <summary>
    /// The letter carries two dates in different styles, the numeric letter date and a deadline
    /// with a spelled month, so both styles reach the fallback in the prose test.
    /// </summary>
    private const string LetterText = "Jobcenter Berlin Mitte\nBescheid vom 03.03.2025\nBitte reichen Sie die Unterlagen bis zum 14. März 2025 ein.";

    [Fact]
    public async Task Model_answer_becomes_the_explanation()
    {
        // The answer wraps the JSON in prose and a code fence and leaves a trailing comma before
        // the closing brace. The test still expects a parsed result, with the empty reference and
        // the undatable deadline dropped.
        var model = new CannedModel("""
            Here it is:
            ```json
            {"sender":"Jobcenter Berlin Mitte","subject":"Mitwirkung","summary":"ملخص","urgency":"HIGH",
             "references":[{"label":"BG-Nummer","value":"123A456"},{"label":"leer","value":""}],
             "deadlines":[{"date":"2025-04-01","what":"موعد"},{"date":"14.03.2025","what":"المستندات"},{"date":"bald","what":""}],
             "amounts":[{"amount":"120,50 €","purpose":"دفع"}],
             "actions":"أرسل المستندات","documents":[{"name":"Kontoauszüge"}],}
            ```
            """);

        var raw = await model.CompleteAsync(LetterPrompts.BuildAnalysis(LetterText, new DateOnly(2025, 3, 5)), default);
        var analysis = LetterPrompts.ParseAnalysis(raw, LetterText);

        // The first message must carry today's date, which the analysis prompt is built with, and
        // the second message the letter itself.
        Assert.Contains("Today is 2025-03-05", model.Prompts[0].Messages[0].Content);
        Assert.Contains(LetterText, model.Prompts[0].Messages[1].Content);
        // A null RawText marks a successful JSON parse; the prose test shows it holding the
        // model's text when parsing fails.
        Assert.Null(analysis.RawText);
        // Urgency is lower-cased, so "HIGH" becomes "high".
        Assert.Equal(("Jobcenter Berlin Mitte", "high"), (analysis.Sender, analysis.Urgency));
        // Deadlines come back as dates sorted ascending. The German "14.03.2025" precedes the ISO
        // "2025-04-01", and "bald", which matches no date form, is dropped.
        Assert.Equal([new DateOnly(2025, 3, 14), new DateOnly(2025, 4, 1)], analysis.Deadlines.Select(d => d.Date!.Value));
        Assert.Equal("123A456", Assert.Single(analysis.References).Value);
        Assert.Equal("120,50 €", Assert.Single(analysis.Amounts).Amount);
        // A plain string for actions becomes a one-item list, and document objects are reduced to
        // their names.
        Assert.Equal(["أرسل المستندات"], analysis.Actions);
        Assert.Equal(["Kontoauszüge"], analysis.Documents);
    }

    [Fact]
    public void Prose_answer_keeps_its_text_and_the_letter_dates()
    {
        // An answer without JSON is kept whole as RawText. The deadlines then fall back to every
        // date found in the letter, in order: the letter date and then the spelled-month deadline.
        var analysis = LetterPrompts.ParseAnalysis("هذه رسالة من الجوب سنتر.", LetterText);

        Assert.Equal("هذه رسالة من الجوب سنتر.", analysis.RawText);
        Assert.Equal([new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 14)], analysis.Deadlines.Select(d => d.Date!.Value));
    }

    [Fact]
    public void German_dates_are_found_and_parsed()
    {
        // The text mixes an ISO date, a short day.month with a two-digit year, a spelled month and
        // an abbreviated month. 31.02.2025 is not a real day and must be skipped; the remaining
        // dates come back in text order.
        var dates = GermanDates.Find("vom 2025-01-31, Frist 1.2.25 oder 14. März 2025, Termin 3. Sept. 2025; kein 31.02.2025, 10.10.2025.");

        Assert.Equal([new DateOnly(2025, 1, 31), new DateOnly(2025, 2, 1), new DateOnly(2025, 3, 14), new DateOnly(2025, 9, 3), new DateOnly(2025, 10, 10)], dates);
        // Parse takes a single date string and returns null when nothing in it is a date.
        Assert.Equal(new DateOnly(2025, 12, 24), GermanDates.Parse("24.12.2025"));
        Assert.Equal(new DateOnly(2026, 5, 2), GermanDates.Parse("2. Mai 2026"));
        Assert.Null(GermanDates.Parse("bald"));
    }

    [Fact]
    public void Letters_are_stored_listed_and_due_within_the_reminder_days()
    {
        // A unique folder per run keeps runs apart, and the finally block removes it even when an
        // assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "letters-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new LetterStore(root);
            var today = new DateOnly(2025, 3, 10);
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(source, LetterText);

            // The store keeps its own copy of the source as "original" plus the source extension,
            // which is why the source can be deleted below and the original still read.
            var soon = store.Create(source);
            soon.Status = LetterStatus.Analyzed;
            // The loaded title is expected to come from the analysis sender.
            soon.Analysis = new LetterAnalysis { Sender = "Jobcenter", Deadlines = [new() { Date = today.AddDays(2), What = "Unterlagen" }] };
            store.Save(soon);
            // The five letters cover each reminder case against today: two days ahead, nine days
            // ahead, one day overdue, due today but done, and due today but already reminded
            // today.
            var later = Letter(store, today.AddDays(9), LetterStatus.Explained);
            var overdue = Letter(store, today.AddDays(-1), LetterStatus.Open);
            Letter(store, today, LetterStatus.Done);
            var reminded = Letter(store, today, LetterStatus.Ready);
            reminded.RemindedOn = today;
            store.Save(reminded);
            File.Delete(source);

            var loaded = store.Get(soon.Id)!;
            Assert.Equal(("Jobcenter", "Unterlagen", "original.txt"), (loaded.Title, loaded.Analysis!.Deadlines[0].What, loaded.OriginalFile));
            Assert.Equal(LetterText, File.ReadAllText(store.OriginalPath(loaded)!));
            Assert.Equal(5, store.All().Count);

            // With three reminder days, only the overdue letter and the two-days-ahead letter are
            // due, earliest first. The done letter and the one reminded today are left out, and
            // the nine-day letter falls outside the window.
            var due = LetterStore.DueSoon(store.All(), today, 3);
            Assert.Equal([overdue.Id, soon.Id], due.Select(d => d.Letter.Id));
            // Zero reminder days gives nothing, not even the overdue letter.
            Assert.Empty(LetterStore.DueSoon(store.All(), today, 0));
            // Widening the window to ten days brings in the nine-day letter.
            Assert.Contains(later.Id, LetterStore.DueSoon(store.All(), today, 10).Select(d => d.Letter.Id));
        }
        finally
        {
            Directory.Delete(root, true);
        }

        // Makes a letter from text alone, with no source file, and gives it one deadline and a
        // status before saving.
        static Letter Letter(LetterStore store, DateOnly deadline, LetterStatus status)
        {
            var letter = store.Create(null, "text");
            letter.Status = status;
            letter.Analysis = new LetterAnalysis { Deadlines = [new() { Date = deadline, What = "x" }] };
            store.Save(letter);
            return letter;
        }
    }

    [Fact]
    public void Reply_letter_is_composed_with_the_sender_profile()
    {
        var profile = new UserProfile { Name = "Amal Haddad", Street = "Hauptstr. 1", PostalCode = "10115", City = "Berlin", Email = "amal@example.org" };
        var analysis = new LetterAnalysis
        {
            Sender = "Jobcenter Berlin Mitte", SenderAddress = "Postfach 1 · 10100 Berlin", LetterDate = "03.03.2025", Subject = "Mitwirkung",
            References = [new() { Label = "BG-Nummer", Value = "123A456" }],
        };
        var body = "Sehr geehrte Damen und Herren,\n\nanbei sende ich die Unterlagen.\n\nMit freundlichen Grüßen\nAmal";

        // The "documents" intent supplies the subject wording. The sender address is split at " ·
        // " into lines, the date line takes the profile city, and each reference becomes a "label:
        // value" line under the subject.
        var letter = LetterPrompts.ComposeLetter(profile, analysis, LetterPrompts.Intent("documents"), body, new DateOnly(2025, 3, 10));

        // The body's last line, its short signature, is replaced by the profile's full name after
        // a blank line. The raw literal is normalised to \n so the comparison holds for either
        // line ending in this file.
        Assert.Equal("""
            Amal Haddad
            Hauptstr. 1
            10115 Berlin
            E-Mail: amal@example.org

            Jobcenter Berlin Mitte
            Postfach 1
            10100 Berlin

            Berlin, 10.03.2025

            Betreff: Einreichung der angeforderten Unterlagen – Ihr Schreiben vom 03.03.2025 (Mitwirkung)
            BG-Nummer: 123A456

            Sehr geehrte Damen und Herren,

            anbei sende ich die Unterlagen.

            Mit freundlichen Grüßen

            Amal Haddad
            """.Replace("\r\n", "\n"), letter);
        // An empty profile yields bracketed placeholders in the sender block instead of blank
        // lines.
        Assert.StartsWith("[Vorname Nachname]\n[Straße Hausnummer]\n[PLZ] [Ort]", LetterPrompts.ComposeLetter(new UserProfile(), analysis, LetterPrompts.Intent("custom"), "x", default));
    }

    [Fact]
    public void Pdf_text_is_read_and_a_scan_needs_ocr()
    {
        var dir = Directory.CreateTempSubdirectory("letters-pdf").FullName;
        try
        {
            // The lines are added out of reading order: the heading sits highest (y 750) though it
            // is added second, so extraction must order lines from top to bottom.
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddTrueTypeFont(PdfFiles.Font());
                var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
                page.AddText("Sehr geehrte Frau Haddad,", 11, new PdfPoint(70, 600), font);
                page.AddText("Jobcenter Berlin Mitte", 11, new PdfPoint(70, 750), font);
                page.AddText("bitte senden Sie uns die Kontoauszüge der letzten drei Monate.", 11, new PdfPoint(70, 585), font);
                File.WriteAllBytes(Path.Combine(dir, "text.pdf"), builder.Build());
            }

            File.WriteAllBytes(Path.Combine(dir, "scan.pdf"), ScannedPdf());

            var text = LetterPdf.ExtractText(Path.Combine(dir, "text.pdf"));
            Assert.Equal("Jobcenter Berlin Mitte\nSehr geehrte Frau Haddad,\nbitte senden Sie uns die Kontoauszüge der letzten drei Monate.", text);
            // NeedsOcr weighs the extracted text against the page count, and a page of real text
            // passes.
            Assert.False(LetterPdf.NeedsOcr(text, LetterPdf.PageCount(Path.Combine(dir, "text.pdf"))));

            var scanned = LetterPdf.ExtractText(Path.Combine(dir, "scan.pdf"));
            // The scan's only text is the small page number, too little for its page, so OCR is
            // called for.
            Assert.True(LetterPdf.NeedsOcr(scanned, LetterPdf.PageCount(Path.Combine(dir, "scan.pdf"))));
        }
        finally
        {
            Directory.Delete(dir, true);
        }

        // A page that is only a picture, with a page number as its one text.
        static byte[] ScannedPdf()
        {
            using var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            // The picture covers the whole A4 page, 595 by 842 points.
            page.AddPng(PdfFiles.Picture(40, 60).Image, new PdfRectangle(0, 0, 595, 842));
            page.AddText("Seite 1", 8, new PdfPoint(280, 20), font);
            return builder.Build();
        }
    }

    [Fact]
    public void Reply_is_written_as_a_pdf_and_read_back()
    {
        // A single line of 30 words is far wider than the page and must wrap. The 60 blank lines
        // then push the closing line onto a second page.
        var line = string.Join(" ", Enumerable.Repeat("Unterlagen", 30));
        var german = "Amal Haddad\n\nSehr geehrte Damen und Herren,\n" + line + "\n" + string.Concat(Enumerable.Repeat("\n", 60)) + "Mit freundlichen Grüßen – Straße\tEnde ش";

        var pdf = LetterPdf.WriteLetter(german, PdfFiles.Font());

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(2, document.NumberOfPages);
        var first = document.GetPage(1).GetWords().Select(w => w.Text).ToList();
        Assert.Equal(["Amal", "Haddad", "Sehr", "geehrte"], first.Take(4));
        Assert.Equal(30, first.Count(w => w == "Unterlagen"));
        // No word may pass the right margin: the A4 width of 595.28 pt less a 56.69 pt margin,
        // with half a point of slack.
        Assert.True(document.GetPage(1).GetWords().Select(w => w.BoundingBox.Right).Max() <= 595.28 - 56.69 + 0.5);
        // On page two the tab becomes a word break and the Arabic letter comes out as "?", while
        // the dash and the German letters survive.
        Assert.Equal("Mit freundlichen Grüßen – Straße Ende ?", string.Join(" ", document.GetPage(2).GetWords().Select(w => w.Text)));
    }
}
