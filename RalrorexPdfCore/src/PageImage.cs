namespace Ralrorex.Pdf.Core;

/// <summary>
/// One page as a picture: the image bytes (JPEG or PNG), its size in pixels, the page size it
/// fills in points, and the words OCR found on it, in image pixels.
/// </summary>
public sealed record PageImage(
    byte[] Image,
    bool IsJpeg,
    int PixelWidth,
    int PixelHeight,
    double WidthPt,
    double HeightPt,
    IReadOnlyList<OcrWord>? Words = null);

/// <summary>A recognised word and its box in image pixels, top-left origin.</summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>How pictures become pages: fitted on A4, or each page the picture's own size.</summary>
public enum PageFit
{
    A4,
    PerImage,
}
