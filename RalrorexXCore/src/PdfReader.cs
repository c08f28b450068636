using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Ralrorex.X.Core;

/// <summary>Turning a PDF into the text it shows, page by page.</summary>
public static class PdfReader
{
    /// <summary>The text of a PDF (its first pages), in reading order.</summary>
    public static string Text(byte[] pdf, int maxPages = 80, int maxChars = 80_000)
    {
        // Failures yield an empty string, never an exception, so callers must take "" to mean no
        // readable text. Exception types not listed here still propagate.
        try
        {
            using var document = PdfDocument.Open(pdf);
            var text = new System.Text.StringBuilder();
            foreach (var page in document.GetPages().Take(maxPages))
            {
                // Each page gets a "--- page N ---" header with the page's own number, so later
                // prompts can tell the pages apart.
                text.Append("--- page ").Append(page.Number).Append(" ---\n").Append(ContentOrderTextExtractor.GetText(page)).Append('\n');
                // The length is checked only after a whole page is added, so the result can pass
                // maxChars by up to one page. Pages are never cut in the middle.
                if (text.Length > maxChars) break;
            }
            return text.ToString();
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or System.IO.IOException or PdfDocumentFormatException or IndexOutOfRangeException)
        {
            return "";  // a damaged or encrypted file
        }
    }
}
