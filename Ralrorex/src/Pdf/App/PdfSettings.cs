using Ralrorex.Pdf.App.Services;
using Ralrorex.Shared;

namespace Ralrorex.Pdf.App;

/// <summary>The PDF tools' choices, saved in the PDF folder.</summary>
public sealed class PdfSettings : ObservableObject
{
    private bool _imagesOnA4 = true;
    /// <summary>Pictures → PDF puts every picture on an A4 page; off, each page is the picture's size.</summary>
    public bool ImagesOnA4 { get => _imagesOnA4; set => Set(ref _imagesOnA4, value); }

    private OcrChoice _ocrLanguage = OcrChoice.Automatic;
    /// <summary>The language OCR reads, for Searchable and for Compress with text kept.</summary>
    public OcrChoice OcrLanguage { get => _ocrLanguage; set => Set(ref _ocrLanguage, value); }

    private int _compression = 1;
    /// <summary>How small Compress makes a PDF: 0 a little, 1 balanced, 2 as small as possible.</summary>
    public int Compression { get => _compression; set => Set(ref _compression, Math.Clamp(value, 0, 2)); }

    private bool _compressKeepsText = true;
    /// <summary>Compress lays OCR text over the pages so they stay searchable.</summary>
    public bool CompressKeepsText { get => _compressKeepsText; set => Set(ref _compressKeepsText, value); }
}
