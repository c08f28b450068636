/*
 * Turns an attached file into a ChatAttachment that holds its text, choosing a reader by file
 * extension. IsImage and CanRead let a caller sort paths before reading, and CanRead accepts the
 * same formats that Read handles. Read sends each path to a format reader: text and code are
 * decoded as UTF-8 with a Latin-1 fallback, PDFs are read page by page with PdfPig, and .docx
 * files are read from the document.xml inside their zip. It then trims the result, rejects it when
 * empty and caps its length.
 */
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Ralrorex.Chat.Core;

/// <summary>Pulls the readable text out of an attached file — plain text and code as-is, PDFs, and Word documents (.docx).</summary>
public static class AttachmentReader
{
    /// <summary>
    /// Entries are lowercase, so IsImage lowercases the extension before it compares.
    /// </summary>
    public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>
    /// The set ignores case, so ".TXT" and ".Txt" match without lowercasing.
    /// </summary>
    static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".ts", ".tsx", ".jsx",
        ".py", ".cs", ".java", ".c", ".cpp", ".h", ".hpp", ".go", ".rs", ".php", ".rb", ".sh", ".ps1", ".bat", ".cmd",
        ".sql", ".yaml", ".yml", ".toml", ".ini", ".cfg", ".log", ".srt", ".vtt", ".xaml", ".csproj", ".props"
    };

    /// <summary>
    /// A path with no extension gives an empty string here, so it is not an image.
    /// </summary>
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool CanRead(string path)
    {
        var ext = Path.GetExtension(path);
        // These are the same formats Read accepts, so a path that passes here avoids
        // NotSupportedException but can still fail as empty or unreadable.
        return TextExtensions.Contains(ext) || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Extracts text. Throws <see cref="InvalidDataException"/> for an empty file or an image-only PDF, <see cref="NotSupportedException"/> for unknown formats.</summary>
    public static ChatAttachment Read(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Images fall to the last arm and throw, because this reader extracts only text.
        string text = ext switch
        {
            ".pdf" => Pdf(path),
            ".docx" => Docx(path),
            _ when TextExtensions.Contains(ext) => ReadText(path),
            _ => throw new NotSupportedException("This kind of file cannot be read. Text, code, PDF and Word (.docx) files work.")
        };
        // Trimming comes before the check, so a whitespace-only file counts as empty.
        text = text.Trim();
        if (text.Length == 0)
            throw new InvalidDataException(ext == ".pdf"
                ? "This PDF has no text (a scan?). Make it searchable with PDF tools → Make searchable, then attach it again."
                : "This file is empty.");
        // Text is capped at 200,000 characters. A 250,000-character text keeps its first 200,000
        // and sets Truncated.
        return new ChatAttachment
        {
            Kind = AttachmentKind.File,
            Name = Path.GetFileName(path),
            Text = text.Length > 200_000 ? text[..200_000] : text,
            Truncated = text.Length > 200_000
        };
    }

    /// <summary>UTF-8 when the bytes decode cleanly, otherwise Latin-1.</summary>
    static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The strict decoder throws on any invalid byte. A leading BOM is removed by hand because
        // GetString keeps it. Latin-1 maps every byte, so the fallback cannot fail.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    static string Pdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var sb = new StringBuilder();
        // Each page is followed by a blank line, so page text does not run together.
        foreach (var page in document.GetPages())
            sb.AppendLine(ContentOrderTextExtractor.GetText(page)).AppendLine();
        return sb.ToString();
    }

    static string Docx(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // A zip without this entry is rejected here. A file that is not a zip at all fails
        // earlier, in OpenRead.
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("This is not a Word document.");
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // one paragraph per <w:p>, the runs (<w:t>) concatenated — formatting is not needed for the text
        var paragraphs = doc.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value)));
        // Paragraphs are joined with single newlines, and empty paragraphs stay as blank lines.
        return string.Join("\n", paragraphs);
    }
}
