using Ralrorex.Shared;

namespace Ralrorex.Pdf.App;

/// Owns the "PDF" side mode — the PDF tools page and the signing window.
internal static class PdfModule
{
    private static string _folder = string.Empty;
    private static byte[]? _font;

    public static PdfSettings Settings { get; private set; } = new();
    public static bool IsRunning { get; private set; }

    private static string SettingsFile => Path.Combine(_folder, "settings.json");

    /// <summary>The signature the person drew or loaded last, as PNG.</summary>
    public static string SignatureFile => Path.Combine(_folder, "signature.png");

    /// <summary>The font of the invisible OCR text layer: Cairo, which has Latin and Arabic glyphs.</summary>
    public static byte[] Font => _font ??= ReadFont();

    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.PdfDir;
        Directory.CreateDirectory(_folder);
        Settings = JsonFile.LoadOrDefault(SettingsFile, () => new PdfSettings());
        IsRunning = true;
        Log.Info("PDF starting");
        return null;
    }

    public static void SaveNow()
    {
        if (!IsRunning) return;
        try { JsonFile.Save(SettingsFile, Settings); }
        catch (Exception ex) { Log.Warn("Saving PDF settings failed", ex); }
    }

    public static void Stop()
    {
        if (!IsRunning) return;
        SaveNow();
        IsRunning = false;
    }

    /// <summary>
    /// A new file next to the original, "name tag.pdf"; when that exists, "name tag (2).pdf" and so
    /// on, so nothing is ever overwritten.
    /// </summary>
    public static string OutputPath(string source, string tag, string extension = ".pdf")
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(source))!;
        var name = Path.GetFileNameWithoutExtension(source) + " " + tag;
        var path = Path.Combine(folder, name + extension);

        for (var i = 2; File.Exists(path); i++)
        {
            path = Path.Combine(folder, $"{name} ({i}){extension}");
        }

        return path;
    }

    private static byte[] ReadFont()
    {
        using var font = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Fonts/Cairo.ttf"))!.Stream;
        using var bytes = new MemoryStream();
        font.CopyTo(bytes);
        return bytes.ToArray();
    }
}
