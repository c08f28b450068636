using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Ralrorex.Snap.App.Services;

/// <summary>Reads text with Windows' own OCR, in whichever installed language reads the image best.</summary>
public static class WindowsOcr
{
    /// <summary>The installed OCR languages, by name.</summary>
    public static IReadOnlyList<string> InstalledLanguages =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName).ToList();

    /// <summary>The largest width or height Windows OCR reads.</summary>
    public static uint MaxImageDimension => OcrEngine.MaxImageDimension;

    /// <summary>The text in the PNG, line by line; throws when no OCR language is installed.</summary>
    public static async Task<string> RecognizeAsync(byte[] png)
    {
        using var memory = new InMemoryRandomAccessStream();
        await memory.WriteAsync(png.AsBuffer());
        memory.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(memory);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        var engines = Engines();
        if (engines.Count == 0)
            throw new InvalidOperationException("Windows OCR has no language installed. Add one in Windows Settings → Time & language → Language (Optical character recognition).");

        // Every engine reads; the one with most letters of its own script wins, so an Arabic
        // screen is not taken from an English reader's guesses.
        var best = string.Empty;
        var bestScore = -1;
        foreach (var (engine, arabic) in engines)
        {
            var result = await engine.RecognizeAsync(bitmap);
            var text = string.Join("\n", result.Lines.Select(l => l.Text));
            var score = text.Count(c => arabic ? c is >= '\u0600' and <= '\u06FF' : char.IsLetter(c) && c < '\u0600');
            if (score > bestScore)
            {
                bestScore = score;
                best = text;
            }
        }
        return best.Trim();
    }

    private static List<(OcrEngine Engine, bool Arabic)> Engines()
    {
        var list = new List<(OcrEngine, bool)>();
        foreach (var prefix in new[] { "ar", "de", "en" })
        {
            var language = OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(l => l.LanguageTag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (language is not null && OcrEngine.TryCreateFromLanguage(new Language(language.LanguageTag)) is { } engine)
                list.Add((engine, prefix == "ar"));
        }
        if (list.Count == 0 && OcrEngine.TryCreateFromUserProfileLanguages() is { } any) list.Add((any, false));
        return list;
    }
}
