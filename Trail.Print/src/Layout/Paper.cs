using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>
/// Turns a composition into pages and the pages into a PDF. The margins are kept on every page:
/// the flow is laid out once on the text measure and then cut at slice boundaries.
/// </summary>
public static class Paper
{
    /// <summary>The sheet the reports are printed onto: A4 with 12 mm at the sides and 14 mm at top and bottom.</summary>
    public static readonly PageSetup Portrait = new(
        Width: PageWidth, Height: PageHeight,
        MarginX: 12 * Mm, MarginY: 14 * Mm, BodyTop: 10 * Mm);

    /// <summary>A4 across, with smaller margins than a portrait sheet.</summary>
    public static readonly PageSetup Landscape = new(
        Width: PageHeight, Height: PageWidth,
        MarginX: 8 * Mm, MarginY: 9 * Mm, BodyTop: 4 * Mm);

    /// <summary>
    /// These duplicate the portrait setup; changing one without the other makes the two disagree.
    /// </summary>
    public const float MarginY = Mm * 14;
    public const float MarginX = Mm * 12;

    /// <summary>One millimetre, in points, as the finance sheets name it.</summary>
    public const float Millimetre = Mm;

    /// <summary>The space above the body on the first page.</summary>
    public const float BodyTop = 10 * Mm;

    public static float ContentWidth => PageWidth - 2 * MarginX;

    public static IReadOnlyList<IReadOnlyList<(Slice Slice, float Top)>> Pages(Block body) =>
        Pages(body, Portrait);

    public static IReadOnlyList<IReadOnlyList<(Slice Slice, float Top)>> Pages(Block body,
        PageSetup setup) => Pages(body, setup, null);

    public static IReadOnlyList<IReadOnlyList<(Slice Slice, float Top)>> Pages(
        Block body, PageSetup setup, PageFrame? frame, string name = "")
    {
        var (footer, header) = Bands(frame, setup, name);
        var height = setup.Height - 2 * setup.MarginY;
        // The first page reserves no header band, since the header is drawn only from the second
        // page on.
        var firstRoom = height - footer;
        var followRoom = height - footer - header;

        // A block that cannot be cut — a picture, say — sizes itself to the room of a page. The
        // smaller room, that of a following page, is the safe one: the block will fit wherever it lands.
        Block.PageRoom = followRoom;

        var pages = new List<List<(Slice Slice, float Top)>>();
        var page = new List<(Slice, float)>();
        // The first page starts BodyTop down; later pages start at zero.
        var top = setup.BodyTop;
        foreach (var slice in body.Slices(setup.ContentWidth))
        {
            var room = pages.Count == 0 ? firstRoom : followRoom;
            // Spacing is dropped at the top of a following page but kept on the first, where
            // BodyTop already applies.
            var before = page.Count == 0 && pages.Count > 0 ? 0 : slice.Before;
            // A slice that is too tall for an empty page is still placed alone there and
            // overflows, rather than looping forever.
            if (page.Count > 0 && (top + before + slice.Height > room || slice.PageBefore))
            {
                pages.Add(page);
                page = [];
                top = 0;
                before = 0;
                if (slice.RepeatHeader is { } repeated)
                {
                    // The repeated header takes the top of the new page, and the slice goes
                    // directly under it.
                    page.Add((repeated, 0f));
                    top = repeated.Height;
                }
            }
            top += before;
            page.Add((slice, top));
            top += slice.Height;
        }
        if (page.Count > 0) pages.Add(page);
        return pages;
    }

    static (float Footer, float Header) Bands(PageFrame? frame, PageSetup setup, string name)
    {
        if (frame is null) return (0, 0);
        return (
            PageFrame.Height(frame.Footer(name, 888, 888), setup.ContentWidth) + PageFrame.Gap,
            frame.HeaderFromSecond
                ? PageFrame.Height(frame.Header(name), setup.ContentWidth) + PageFrame.Gap
                : 0);
    }

    public static byte[] Pdf(Block body, PdfInfo info) => Pdf(body, info, Portrait);

    public static byte[] Pdf(Block body, PdfInfo info, PageSetup setup)
    {
        var frame = info.Frame;
        var pages = Pages(body, setup, frame, info.Title);
        // A header is laid out where it belongs, so it holds the band that body text must leave.
        var header = Bands(frame, setup, info.Title).Header;

        using var stream = new SKDynamicMemoryWStream();
        using (var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = info.Title,
            Author = info.Author ?? "",
            Creator = "NODAtrail",
            Producer = "NODAtrail",
            Creation = info.Created,
            Modified = info.Created,
            RasterDpi = 300,
            EncodingQuality = 95
        }))
        {
            for (var i = 0; i < pages.Count; i++)
            {
                var canvas = document.BeginPage(setup.Width, setup.Height);
                // Page tops are relative to the body; from the second page on, the body moves down
                // by the header band so it clears the header.
                var startY = setup.MarginY + (i > 0 ? header : 0);
                foreach (var (slice, top) in pages[i])
                    slice.Draw(canvas, setup.MarginX, startY + top);
                if (frame is not null) DrawFrame(canvas, frame, info.Title, i + 1, pages.Count, setup);
                document.EndPage();
            }
            // The document has to be closed before the stream is detached, or the PDF is left
            // unfinished.
            document.Close();
        }
        using var data = stream.DetachAsData();
        return data.ToArray();
    }

    static void DrawFrame(SKCanvas canvas, PageFrame frame, string name, int page, int count, PageSetup setup)
    {
        var footer = Slice.Whole(frame.Footer(name, page, count).Slices(setup.ContentWidth));
        // The footer hangs from the bottom margin, growing upward into the band reserved by Bands.
        footer.Draw(canvas, setup.MarginX, setup.Height - setup.MarginY - footer.Height);
        if (page > 1 && frame.HeaderFromSecond)
            Slice.Whole(frame.Header(name).Slices(setup.ContentWidth)).Draw(canvas, setup.MarginX, setup.MarginY);
    }
}
