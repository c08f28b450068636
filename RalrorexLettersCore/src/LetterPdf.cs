using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Ralrorex.Letters.Core;

/// <summary>
/// PDF support for letters. Reading uses <b>PdfPig</b> — text per page in
/// reading order. Writing produces the <b>reply letter</b> on A4 pages in a
/// given TrueType font, laid out line by line with wrapping and paging done
/// here, because PdfPig does no layout of its own.
/// </summary>
public static class LetterPdf
{
    // A4 portrait, in PDF user-space points (1 pt = 1/72 inch). PdfPig uses a
    // bottom-left origin, so lines are placed from the top margin downwards.
    private const double PageWidth = 595.28;  // 210 mm
    /// <summary>
    /// The page is 595.28 by 841.89 points. PdfPig measures from the bottom-left corner, so the
    /// first baseline sits at 841.89 - 70 = 771.89.
    /// </summary>
    private const double PageHeight = 841.89; // 297 mm

    /// <summary>
    /// The text column is 595.28 - 70.87 - 56.69 = 467.72 points wide.
    /// </summary>
    private const double Left = 70.87;  // 25 mm
    private const double Right = 56.69; // 20 mm
    /// <summary>
    /// Lines are drawn while the baseline is still at or above Bottom. From 771.89 in steps of 15,
    /// the last line to fit is at 66.89, so a page holds 48 lines.
    /// </summary>
    private const double Top = 70;
    private const double Bottom = 60;

    private const double FontSize = 11;

    // Baseline step between lines. Lines are placed by hand, and overflow is
    // paginated by hand too (see WriteLetter).
    private const double LineHeight = 15;

    /// <summary>
    /// The letter's text, page by page up to <paramref name="maxPages"/>, in
    /// reading order. Each page is grouped into lines by its baseline, the
    /// lines ordered top-down and the words within a line left-to-right,
    /// because a content stream's own order is whatever the producer wrote.
    /// </summary>
    public static string ExtractText(string path, int maxPages = 12)
    {
        using PdfDocument document = PdfDocument.Open(path);
        // Pages are separated by a blank line. The final Trim makes a PDF of blank pages return an
        // empty string.
        List<string> pages = [];
        foreach (UglyToad.PdfPig.Content.Page page in document.GetPages().Take(maxPages))
            pages.Add(PageText(page));
        return string.Join("\n\n", pages).Trim();
    }

    /// <summary>
    /// Whether a PDF with too little embedded text needs to be run through
    /// OCR: fewer than 40 letters per page. Counts letters rather than all
    /// characters, so stray punctuation or page numbers don't masquerade as
    /// readable text.
    /// </summary>
    public static bool NeedsOcr(string extractedText, int pageCount) =>
        extractedText.Count(char.IsLetter) < 40 * Math.Max(1, pageCount);

    public static int PageCount(string path)
    {
        using PdfDocument document = PdfDocument.Open(path);
        return document.NumberOfPages;
    }

    /// <summary>
    /// An A4 PDF of the reply letter, set in the given TrueType font. Text
    /// that runs past the bottom margin continues on a new page.
    /// </summary>
    public static byte[] WriteLetter(string text, byte[] trueTypeFont)
    {
        PdfDocumentBuilder builder = new();
        PdfDocumentBuilder.AddedFont font = builder.AddTrueTypeFont(trueTypeFont);

        PdfPageBuilder page = builder.AddPage(PageWidth, PageHeight);
        double y = PageHeight - Top;
        double width = PageWidth - Left - Right;
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // The text is converted to WinAnsi before it is measured, so the measured string is
            // the one that gets drawn.
            List<string> lines = Wrap(ToWinAnsi(raw), width, w => Measure(page, w, font));
            // A blank line still spaces the letter out.
            if (lines.Count == 0)
                lines.Add(string.Empty);
            foreach (string line in lines)
            {
                // The page check runs before a line is placed, so a new page opens only when
                // another line is actually due.
                if (y < Bottom)
                {
                    page = builder.AddPage(PageWidth, PageHeight);
                    y = PageHeight - Top;
                }
                // Empty lines draw nothing but still move the baseline down.
                if (line.Length > 0)
                    page.AddText(line, FontSize, new PdfPoint(Left, y), font);
                y -= LineHeight;
            }
        }

        return builder.Build();
    }

    /// <summary>
    /// Width of <paramref name="text"/> in points, as the page itself would
    /// draw it: from the first letter's start to the last letter's end.
    /// </summary>
    private static double Measure(
        PdfPageBuilder page,
        string text,
        PdfDocumentBuilder.AddedFont font)
    {
        if (text.Length == 0)
            return 0;
        // Only the distance from the first letter to the last matters, so measuring at the origin
        // gives the same width.
        IReadOnlyList<UglyToad.PdfPig.Content.Letter> letters = page.MeasureText(text, FontSize, new PdfPoint(0, 0), font);
        return letters.Count == 0 ? 0 : letters[^1].EndBaseLine.X - letters[0].StartBaseLine.X;
    }

    /// <summary>
    /// Greedy-packs a paragraph into lines of at most <paramref name="width"/>.
    /// A single word wider than the line cannot be broken, so it gets its own
    /// line.
    /// </summary>
    private static List<string> Wrap(string text, double width, Func<string, double> measure)
    {
        List<string> lines = [];
        StringBuilder line = new();
        // Consecutive spaces yield empty words, which stay as extra spaces. An empty paragraph
        // produces no lines at all.
        foreach (string word in text.Split(' '))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            // The non-empty check lets an over-wide word start a line, where it then stands alone.
            if (line.Length > 0 && measure(candidate) > width)
            {
                lines.Add(line.ToString());
                line.Clear().Append(word);
            }
            else
            {
                line.Clear().Append(candidate);
            }
        }
        if (line.Length > 0)
            lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// The letter's text reduced to WinAnsi characters: tabs, non-breaking
    /// spaces and control characters become spaces, Unicode hyphens become
    /// '-', and anything outside Latin-1 and the WinAnsi extras becomes '?'.
    /// </summary>
    internal static string ToWinAnsi(string text)
    {
        StringBuilder encoded = new(text.Length);
        foreach (char c in text)
        {
            // Arm order matters. The no-break space sits in Latin-1 and would pass through
            // unchanged if the Latin-1 arm came first.
            encoded.Append(c switch
            {
                '\t' => ' ',
                '‐' or '‑' => '-',
                '\u00A0' => ' ',
                < ' ' => ' ',
                <= '\u00FF' => c,
                _ when "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ".Contains(c) => c,
                _ => '?',
            });
        }
        return encoded.ToString();
    }

    // A page's words grouped into lines by baseline (rounded to 3 pt), lines
    // top-down, words left-to-right.
    private static string PageText(UglyToad.PdfPig.Content.Page page)
    {
        List<UglyToad.PdfPig.Content.Word> words = page.GetWords().ToList();
        // Nothing to read on a blank page.
        return words.Count == 0
            ? string.Empty
            : string.Join("\n", words
                .GroupBy(w => Math.Round((w.Letters.Count > 0 ? w.Letters[0].StartBaseLine.Y : w.BoundingBox.Bottom) / 3.0))
                .OrderByDescending(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
    }
}
