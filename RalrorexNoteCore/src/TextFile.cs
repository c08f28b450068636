using System.Text;

namespace Ralrorex.Note.Core;

/// <summary>A text encoding the app can open and save in.</summary>
public sealed record TextEncoding(string Id, string Name, int CodePage, bool Bom)
{
    public static readonly TextEncoding Utf8 = new("utf8", "UTF-8", 65001, Bom: false);
    public static readonly TextEncoding Utf8Bom = new("utf8bom", "UTF-8 with BOM", 65001, Bom: true);
    public static readonly TextEncoding Utf16Le = new("utf16le", "UTF-16 LE", 1200, Bom: true);
    public static readonly TextEncoding Utf16Be = new("utf16be", "UTF-16 BE", 1201, Bom: true);
    public static readonly TextEncoding Windows1252 = new("cp1252", "Windows-1252 (Western)", 1252, Bom: false);
    public static readonly TextEncoding Windows1256 = new("cp1256", "Windows-1256 (Arabic)", 1256, Bom: false);

    public static IReadOnlyList<TextEncoding> All { get; } =
        [Utf8, Utf8Bom, Utf16Le, Utf16Be, Windows1252, Windows1256];

    /// <summary>
    /// Unknown ids fall back to UTF-8 without a BOM.
    /// </summary>
    public static TextEncoding FromId(string id) => All.FirstOrDefault(e => e.Id == id) ?? Utf8;

    /// <summary>The actual encoder/decoder for this encoding.</summary>
    public Encoding Create()
    {
        TextFile.EnsureCodePages();
        return CodePage switch
        {
            1200 => new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
            1201 => new UnicodeEncoding(bigEndian: true, byteOrderMark: true),
            65001 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: Bom),
            _ => Encoding.GetEncoding(CodePage),
        };
    }
}

/// <summary>A loaded text file, normalized to LF internally.</summary>
public sealed record LoadedText(string Text, TextEncoding Encoding, LineEnding LineEnding);

/// <summary>
/// Detects and converts encodings and line endings. The editor always works in LF;
/// real encodings and line endings are translated only at the file boundary.
/// </summary>
public static class TextFile
{
    /// <summary>Refuse files above this size rather than read them into memory wholesale.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    private static bool _codePagesRegistered;

    /// <summary>
    /// Windows-1252 and Windows-1256 are available through Encoding.GetEncoding only after the
    /// code-pages provider is registered.
    /// </summary>
    internal static void EnsureCodePages()
    {
        if (_codePagesRegistered) return;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _codePagesRegistered = true;
    }

    public static LoadedText Load(string path)
    {
        // Checking the size first avoids reading an oversized file. The message rounds down, so
        // 70,000,000 bytes reports 66 MB.
        var size = new FileInfo(path).Length;
        if (size > MaxBytes)
            throw new IOException(
                $"The file is {size / 1024 / 1024} MB. Ralrorex Note opens files up to {MaxBytes / 1024 / 1024} MB.");
        return Decode(File.ReadAllBytes(path));
    }

    /// <summary>Decode raw bytes: detect encoding and line ending, normalize to LF.</summary>
    public static LoadedText Decode(byte[] bytes)
    {
        var encoding = DetectEncoding(bytes, out var bomLength);
        // Skipping bomLength bytes keeps the BOM out of the text instead of leaving a U+FEFF at
        // the start.
        var content = encoding.Create().GetString(bytes, bomLength, bytes.Length - bomLength);
        if (LooksBinary(content))
            throw new InvalidDataException("This looks like a binary file (not text).");
        var ending = DetectLineEnding(content);
        return new LoadedText(NormalizeLineEndings(content), encoding, ending);
    }

    /// <summary>
    /// Atomic save: write to a sibling temp file, then replace the target.
    /// A crash mid-write leaves either the old file or the new one, never a torn file.
    /// </summary>
    public static void Save(string path, string text, TextEncoding encoding, LineEnding lineEnding)
    {
        // Normalizing first stops existing CRLFs from becoming CR CR LF when CRLF is applied.
        var bytes = Encode(ApplyLineEnding(NormalizeLineEndings(text), lineEnding), encoding);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // Placing the temp file in the target's own directory keeps the final move on the same
        // volume.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".ralrorex-tmp");
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    public static byte[] Encode(string content, TextEncoding encoding)
    {
        var enc = encoding.Create();
        // GetBytes never emits the preamble, so it is added here, and only for encodings flagged
        // Bom.
        var bom = encoding.Bom ? enc.GetPreamble() : [];
        var body = enc.GetBytes(content);
        var result = new byte[bom.Length + body.Length];
        bom.CopyTo(result, 0);
        body.CopyTo(result, bom.Length);
        return result;
    }

    /// <summary>True when the encoding can represent the text without loss.</summary>
    public static bool CanEncode(string text, TextEncoding encoding)
    {
        // The Unicode encodings are treated as able to hold any text.
        if (encoding.CodePage is 1200 or 1201 or 65001) return true;
        EnsureCodePages();
        // Exception fallbacks make an unmappable character throw instead of silently becoming a
        // replacement character.
        var enc = Encoding.GetEncoding(encoding.CodePage,
            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        try { enc.GetBytes(text); return true; }
        catch (EncoderFallbackException) { return false; }
    }

    public static TextEncoding DetectEncoding(byte[] b, out int bomLength)
    {
        bomLength = 0;
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
        {
            bomLength = 3;
            return TextEncoding.Utf8Bom;
        }
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { bomLength = 2; return TextEncoding.Utf16Le; }
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { bomLength = 2; return TextEncoding.Utf16Be; }

        // No BOM: strict UTF-8 validation. Pure-ASCII content also passes and is treated as UTF-8.
        if (IsValidUtf8(b)) return TextEncoding.Utf8;

        // Not UTF-8. Windows-1252 vs Windows-1256 for a file that actually contains Arabic.
        return LooksArabicAnsi(b) ? TextEncoding.Windows1256 : TextEncoding.Windows1252;
    }

    public static LineEnding DetectLineEnding(string text)
    {
        int crlf = 0, lf = 0, cr = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                // Skipping the LF keeps one CRLF from also being counted as a lone LF.
                if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
                else cr++;
            }
            else if (text[i] == '\n') lf++;
        }
        // Text with no line breaks gets CRLF.
        if (crlf == 0 && lf == 0 && cr == 0) return LineEnding.CrLf; // Windows default
        // Ties go to CRLF. Equal LF and CRLF counts give CrLf, and CR wins only when it beats both
        // others outright.
        return lf > crlf && lf >= cr ? LineEnding.Lf
             : cr > crlf && cr > lf ? LineEnding.Cr
             : LineEnding.CrLf;
    }

    /// <summary>Editor working form: every separator is LF.</summary>
    public static string NormalizeLineEndings(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n');

    public static string ApplyLineEnding(string text, LineEnding ending) => ending switch
    {
        LineEnding.CrLf => text.Replace("\n", "\r\n"),
        LineEnding.Cr => text.Replace('\n', '\r'),
        _ => text,
    };

    public static string Label(LineEnding ending) => ending switch
    {
        LineEnding.CrLf => "Windows (CRLF)",
        LineEnding.Lf => "Unix (LF)",
        _ => "Mac (CR)",
    };

    // ---- detection primitives --------------------------------------------------

    private static bool IsValidUtf8(byte[] b)
    {
        var i = 0;
        while (i < b.Length)
        {
            var c = b[i];
            if (c < 0x80) { i++; continue; }
            int need;
            // need counts the continuation bytes that follow the lead byte. Capping the 4-byte
            // lead at 0xF4 keeps code points at or below U+10FFFF.
            if ((c & 0xE0) == 0xC0 && c >= 0xC2) need = 1;   // 0xC0 and 0xC1 would be overlong
            else if ((c & 0xF0) == 0xE0) need = 2;
            else if ((c & 0xF8) == 0xF0 && c <= 0xF4) need = 3;
            else return false;
            // Continuation bytes sit at i+1 through i+need, so a sequence cut off by the end of
            // the buffer fails. For example, a file ending in 0xE2 0x82 has need 2 and i+2 equal
            // to the length.
            if (i + need >= b.Length) return false;
            for (var j = 1; j <= need; j++)
                if ((b[i + j] & 0xC0) != 0x80) return false;
            i += need + 1;
        }
        return true;
    }

    /// <summary>
    /// Heuristic for Windows-1256 (Arabic ANSI). Windows-1256 puts the Arabic letters at
    /// 0xC1-0xDA, 0xDC-0xDF, 0xE1, 0xE3-0xE6 and 0xEC-0xED. A file counts as Arabic when it has
    /// several high bytes, nearly all of them in those ranges, and high bytes make up at least
    /// a quarter of the file.
    /// </summary>
    private static bool LooksArabicAnsi(byte[] b)
    {
        int high = 0, arabic = 0;
        foreach (var c in b)
        {
            if (c < 0x80) continue;
            high++;
            bool isArabicLetter = c is >= 0xC1 and <= 0xDA or >= 0xDC and <= 0xDF or 0xE1
                or >= 0xE3 and <= 0xE6 or 0xEC or 0xED;
            if (isArabicLetter) arabic++;
        }
        // A mostly-Arabic file: several high bytes, nearly all of them Arabic letters.
        return high >= 4 && arabic * 10 >= high * 7 && high * 4 >= b.Length;
    }

    /// <summary>
    /// Treat the file as binary when the first stretch has too many control characters to be
    /// prose. Text files have essentially none; binary files have many.
    /// </summary>
    private static bool LooksBinary(string text)
    {
        // Only the first 8192 decoded chars are scanned, which bounds the cost on large files.
        var sample = text.Length > 8192 ? text[..8192] : text;
        int control = 0;
        foreach (var ch in sample)
            if (ch == '\0' || ch < 32 && ch is not ('\t' or '\n' or '\r' or '\f' or '\v' or '\x1B'))
                control++;
        // More than 2% control characters means binary. For a full 8192-char sample, 164 gives
        // 16400 > 16384 and counts as binary, while 163 does not. Empty text is never binary.
        return sample.Length > 0 && control * 100 > sample.Length * 2;
    }
}

public enum LineEnding
{
    CrLf = 0,
    Lf = 1,
    Cr = 2,
}
