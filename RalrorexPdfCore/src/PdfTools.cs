using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Ralrorex.Pdf.Core;

/// <summary>
/// The PDF work behind the PDF tools, on PdfPig: pages counted, merged, split, deleted and
/// rotated; pictures made into pages; page pictures with an invisible OCR text layer; and a
/// signature stamped onto a page. Everything works on bytes; pages are 1-based.
/// </summary>
public static class PdfTools
{
    // A4 portrait in points.
    private const double A4Width = 595.28;
    private const double A4Height = 841.89;

    public static int PageCount(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.NumberOfPages;
    }

    /// <summary>The documents one after the other.</summary>
    public static byte[] Merge(IReadOnlyList<byte[]> files) => PdfMerger.Merge(files, null);

    /// <summary>One PDF per group, holding the group's pages in its order.</summary>
    public static IReadOnlyList<byte[]> Split(byte[] pdf, IReadOnlyList<IReadOnlyList<int>> groups) =>
        groups.Select(group => PdfMerger.Merge([pdf], [group])).ToList();

    /// <summary>Every page as a group of its own.</summary>
    public static IReadOnlyList<IReadOnlyList<int>> EveryPage(int count) =>
        Enumerable.Range(1, count).Select(page => (IReadOnlyList<int>)[page]).ToList();

    /// <summary>The document without the given pages.</summary>
    public static byte[] DeletePages(byte[] pdf, IReadOnlySet<int> pages)
    {
        var keep = Enumerable.Range(1, PageCount(pdf)).Where(p => !pages.Contains(p)).ToList();

        if (keep.Count == 0)
        {
            throw new InvalidOperationException("A PDF needs at least one page; not every page can be deleted.");
        }

        return PdfMerger.Merge([pdf], [keep]);
    }

    /// <summary>The given pages turned by 90, 180 or 270 degrees clockwise, on top of their rotation.</summary>
    public static byte[] Rotate(byte[] pdf, int degrees, IReadOnlySet<int> pages)
    {
        using var document = PdfDocument.Open(pdf);
        using var builder = new PdfDocumentBuilder();

        for (var number = 1; number <= document.NumberOfPages; number++)
        {
            var page = builder.AddPage(document, number);
            var rotation = document.GetPage(number).Rotation.Value;
            page.SetRotation(new PageRotationDegrees(((rotation + (pages.Contains(number) ? degrees : 0)) % 360 + 360) % 360));
        }

        return builder.Build();
    }

    /// <summary>One picture a page: fitted and centred on A4 (turned to landscape for a wide
    /// picture), or a page of the picture's own size.</summary>
    public static byte[] ImagesToPdf(IReadOnlyList<PageImage> images, PageFit fit)
    {
        using var builder = new PdfDocumentBuilder();

        foreach (var image in images)
        {
            if (fit == PageFit.PerImage)
            {
                AddImage(builder.AddPage(image.WidthPt, image.HeightPt), image, new PdfRectangle(0, 0, image.WidthPt, image.HeightPt));
                continue;
            }

            var landscape = image.PixelWidth > image.PixelHeight;
            var (width, height) = landscape ? (A4Height, A4Width) : (A4Width, A4Height);
            const double margin = 28.35; // 10 mm
            var scale = Math.Min((width - 2 * margin) / image.PixelWidth, (height - 2 * margin) / image.PixelHeight);
            var (w, h) = (image.PixelWidth * scale, image.PixelHeight * scale);
            var (x, y) = ((width - w) / 2, (height - h) / 2);
            AddImage(builder.AddPage(width, height), image, new PdfRectangle(x, y, x + w, y + h));
        }

        return builder.Build();
    }

    /// <summary>
    /// A PDF whose pages are the given pictures, each filling a page of WidthPt × HeightPt. With a
    /// font, each page's OCR words are laid over the picture as invisible text, so the page looks
    /// the same but can be searched and copied.
    /// </summary>
    public static byte[] FromPageImages(IReadOnlyList<PageImage> pages, byte[]? font)
    {
        using var builder = new PdfDocumentBuilder();
        var added = font is null ? null : builder.AddTrueTypeFont(font);

        foreach (var image in pages)
        {
            var page = builder.AddPage(image.WidthPt, image.HeightPt);
            AddImage(page, image, new PdfRectangle(0, 0, image.WidthPt, image.HeightPt));

            if (added is null || image.Words is not { Count: > 0 } words)
            {
                continue;
            }

            // Pixels to points; the image's y runs down, the page's up.
            var scaleX = image.WidthPt / image.PixelWidth;
            var scaleY = image.HeightPt / image.PixelHeight;
            page.SetTextRenderingMode(TextRenderingMode.Neither);

            foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Height > 0))
            {
                var size = word.Height * scaleY;
                var baseline = image.HeightPt - (word.Y + word.Height) * scaleY;
                page.AddText(word.Text, size, new PdfPoint(word.X * scaleX, baseline), added);
            }
        }

        return builder.Build();
    }

    /// <summary>The PNG drawn on one page in the given area (points, bottom-left origin).</summary>
    public static byte[] Stamp(byte[] pdf, int page, byte[] png, PdfRectangle area)
    {
        using var document = PdfDocument.Open(pdf);
        using var builder = new PdfDocumentBuilder();

        for (var number = 1; number <= document.NumberOfPages; number++)
        {
            var copy = builder.AddPage(document, number);

            if (number == page)
            {
                copy.AddPng(png, area);
            }
        }

        return builder.Build();
    }

    private static void AddImage(PdfPageBuilder page, PageImage image, PdfRectangle area)
    {
        if (image.IsJpeg)
        {
            page.AddJpeg(image.Image, area);
        }
        else
        {
            page.AddPng(image.Image, area);
        }
    }
}
