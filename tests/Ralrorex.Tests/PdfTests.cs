/*
 * Checks the PDF tools on documents made on the spot: merging, splitting and selecting pages by
 * typed ranges, deleting and rotating pages, turning pictures into pages with an optional hidden
 * OCR text layer, and stamping an image onto one page. Results are opened again with PdfPig and
 * compared by page text, size, rotation or image position. PdfFiles makes the inputs: pages
 * labelled by prefix and number, grey PNG page pictures, a TrueType font, and the page-text reader
 * the assertions rely on.
 */
using System.IO.Compression;
using Ralrorex.Pdf.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Ralrorex.Tests;

public class PdfTests
{
    [Fact]
    public void Merge_joins_documents_in_order()
    {
        var merged = PdfTools.Merge([PdfFiles.Pages("a", 2), PdfFiles.Pages("b", 3)]);

        Assert.Equal(5, PdfTools.PageCount(merged));
        Assert.Equal(["a1", "a2", "b1", "b2", "b3"], PdfFiles.Texts(merged));
    }

    [Fact]
    public void Split_by_typed_ranges_and_every_page()
    {
        var pdf = PdfFiles.Pages("p", 9);
        // Parse returns one group of pages per typed range, checked against 9 pages; the bang
        // asserts a non-null result.
        var groups = PageRanges.Parse("1-3, 4-9", 9)!;
        var parts = PdfTools.Split(pdf, groups);

        Assert.Equal(["p1", "p2", "p3"], PdfFiles.Texts(parts[0]));
        Assert.Equal(6, PdfTools.PageCount(parts[1]));
        // EveryPage makes one single-page group per page, so splitting gives nine documents.
        Assert.Equal(9, PdfTools.Split(pdf, PdfTools.EveryPage(9)).Count);
    }

    [Theory]
    [InlineData("1-3, x")]
    [InlineData("4-2")]
    [InlineData("0-3")]
    [InlineData("8-12")]
    [InlineData("")]
    public void Malformed_ranges_are_refused(string text)
    {
        Assert.Null(PageRanges.Parse(text, 9));
        Assert.Null(PageRanges.ParseSet(text, 9));
    }

    [Fact]
    public void Page_set_runs_an_open_range_to_the_end()
    {
        // The set has no order, hence Order(); "8-" runs to the last page, 9.
        Assert.Equal([1, 2, 3, 5, 8, 9], PageRanges.ParseSet("1-3, 5, 8-", 9)!.Order());
    }

    [Fact]
    public void Keep_delete_and_rotate_pages()
    {
        var pdf = PdfFiles.Pages("p", 5);
        var pages = PageRanges.ParseSet("2, 4-", 5)!;

        // Split with one group keeps just the chosen pages, while DeletePages removes them
        // instead.
        Assert.Equal(["p2", "p4", "p5"], PdfFiles.Texts(PdfTools.Split(pdf, [[.. pages.Order()]])[0]));
        Assert.Equal(["p1", "p3"], PdfFiles.Texts(PdfTools.DeletePages(pdf, pages)));

        // Rotations add up per page: page 2 gets 270 and then 180, which is 450, or 90. Pages 4
        // and 5 keep 270, and pages 1 and 3 stay at 0.
        var rotated = PdfTools.Rotate(PdfTools.Rotate(pdf, 270, pages), 180, new HashSet<int> { 2 });
        using var document = PdfDocument.Open(rotated);
        Assert.Equal([0, 90, 0, 270, 270], document.GetPages().Select(p => p.Rotation.Value));
    }

    [Fact]
    public void Pictures_on_A4_or_one_page_a_picture()
    {
        var wide = PdfFiles.Picture(300, 150);
        var tall = PdfFiles.Picture(100, 200);

        using (var a4 = PdfDocument.Open(PdfTools.ImagesToPdf([wide, tall], PageFit.A4)))
        {
            var pages = a4.GetPages().ToList();
            // The wide picture gets a landscape A4 page and the tall one a portrait page.
            Assert.Equal((842, 595), ((int)Math.Round(pages[0].Width), (int)Math.Round(pages[0].Height)));
            Assert.Equal((595, 842), ((int)Math.Round(pages[1].Width), (int)Math.Round(pages[1].Height)));
            Assert.Single(pages[1].GetImages());
        }

        using var own = PdfDocument.Open(PdfTools.ImagesToPdf([wide], PageFit.PerImage));
        // PerImage sizes the page from the picture: 300 x 150 px at 150 dpi is 144 x 72 pt.
        Assert.Equal((144, 72), ((int)own.GetPage(1).Width, (int)own.GetPage(1).Height));
    }

    [Fact]
    public void Page_images_get_an_invisible_text_layer_from_the_ocr_words()
    {
        // The 1000 x 500 px picture is a 480 x 240 pt page at 150 dpi; word boxes are given in
        // pixels as left, top, width and height.
        var page = PdfFiles.Picture(1000, 500) with
        {
            Words = [new OcrWord("Rechnung", 100, 100, 300, 50), new OcrWord("Betrag", 100, 300, 200, 40)],
        };

        var pdf = PdfTools.FromPageImages([page], PdfFiles.Font());

        using var document = PdfDocument.Open(pdf);
        var words = document.GetPage(1).GetWords().ToList();
        Assert.Equal(["Rechnung", "Betrag"], words.Select(w => w.Text));
        // 1000 px over 480 pt: the first word starts at 100 px = 48 pt, its box ends 150 px from the top.
        Assert.Equal(48, words[0].BoundingBox.Left, 0.5);
        // The baseline sits at the bottom of the box: 240 − 150 × 0.48 = 168 pt.
        Assert.Equal(240 - 150 * 0.48, words[0].Letters[0].StartBaseLine.Y, 0.5);
        // Without a font, no text layer is written.
        Assert.Empty(PdfFiles.Texts(PdfTools.FromPageImages([page], null))[0]);
    }

    [Fact]
    public void Signature_is_stamped_on_one_page()
    {
        var pdf = PdfFiles.Pages("p", 2);
        var area = new PdfRectangle(100, 100, 200, 150);

        // The area runs from (100, 100) to (200, 150), so the image's left edge is 100 and its top
        // 150 in PDF points.
        var signed = PdfTools.Stamp(pdf, 2, PdfFiles.Picture(20, 10).Image, area);

        using var document = PdfDocument.Open(signed);
        Assert.Empty(document.GetPage(1).GetImages());
        var image = Assert.Single(document.GetPage(2).GetImages());
        Assert.Equal(100, image.BoundingBox.Left, 0.5);
        Assert.Equal(150, image.BoundingBox.Top, 0.5);
        // Stamping leaves the page texts unchanged.
        Assert.Equal(["p1", "p2"], PdfFiles.Texts(signed));
    }
}

/// <summary>PDFs, pictures and a font that the PDF and Letters tests make.</summary>
internal static class PdfFiles
{
    /// <summary>A PDF whose pages say prefix1, prefix2, ….</summary>
    public static byte[] Pages(string prefix, int count)
    {
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        for (var i = 1; i <= count; i++)
        {
            // Each page's only text is the prefix plus its page number, which Texts reads back to
            // check order.
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(prefix + i, 12, new PdfPoint(50, 700), font);
        }

        return builder.Build();
    }

    public static List<string> Texts(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Returns one string per page, in page order.
        return document.GetPages().Select(p => p.Text).ToList();
    }

    /// <summary>A grey PNG page picture at 150 dpi.</summary>
    public static PageImage Picture(int width, int height)
    {
        // Each row is one filter byte, zeroed here, followed by three bytes per pixel at 128,
        // which gives an even grey.
        var raw = new byte[(width * 3 + 1) * height];
        Array.Fill(raw, (byte)128);
        for (var y = 0; y < height; y++) raw[y * (width * 3 + 1)] = 0;

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 2, 0, 0, 0]);
        using (var data = new MemoryStream())
        {
            // The zlib stream is disposed first, with the memory stream left open, so all
            // compressed bytes are written before they are read out.
            using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, true)) zlib.Write(raw);
            Chunk(png, "IDAT", data.ToArray());
        }

        Chunk(png, "IEND", []);
        // Point sizes are the pixels at 150 dpi, so 300 px becomes 144 pt.
        return new PageImage(png.ToArray(), false, width, height, width * 72d / 150, height * 72d / 150);
    }

    /// <summary>A TrueType font with Latin and Arabic glyphs: the app's Cairo, else DejaVu Sans.</summary>
    public static byte[] Font()
    {
        // Walks up from the test binaries' folder looking for the app's font asset, and falls back
        // to a fixed system font path.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var cairo = Path.Combine(dir.FullName, "Ralrorex", "Assets", "Fonts", "Cairo.ttf");
            if (File.Exists(cairo)) return File.ReadAllBytes(cairo);
        }

        return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }

    /// <summary>
    /// Writes the most significant byte first.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        // The chunk CRC is the reflected CRC-32 over the type and data, started from all ones and
        // inverted at the end; the length field counts the data only.
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }

        png.Write(BigEndian(data.Length));
        png.Write(body);
        png.Write(BigEndian((int)~crc));
    }
}
