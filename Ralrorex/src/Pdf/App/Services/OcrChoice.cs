namespace Ralrorex.Pdf.App.Services;

/// <summary>Which language OCR reads: picked automatically, or a fixed one.</summary>
public enum OcrChoice
{
    Automatic,
    Arabic,
    German,
    English,
}
