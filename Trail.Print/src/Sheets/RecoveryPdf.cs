using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// Rendering of a <see cref="RecoverySheet"/>.
/// </summary>
/// <remarks>
/// One page is printed per copy: the header, the copy's name, the code between
/// two rules in rows of four groups, then the sheet's lines.
/// </remarks>
public static class RecoveryPdf
{
    /// <summary>The copy's name under the header.</summary>
    private static readonly TextStyle CopyLine = new(12, Weight.SemiBold);

    /// <summary>
    /// The code reads off the page. 1.5pt between characters keeps each one
    /// its own glyph.
    /// </summary>
    private static readonly TextStyle CodeLine = new(20, Weight.SemiBold, Tracking: 1.5f);

    /// <summary>The instructions under the code.</summary>
    private static readonly TextStyle Paragraph = new(11);

    /// <summary>The sheet's pages as PDF bytes, one per copy.</summary>
    public static byte[] Pdf(RecoverySheet sheet, PdfInfo info)
        => Paper.Pdf(Body(sheet), info);

    /// <summary>
    /// The whole sheet as one block, one <see cref="NewPage"/> before each copy
    /// after the first.
    /// </summary>
    public static Block Body(RecoverySheet sheet)
    {
        // Every copy gets a full page built from the same sheet; only the copy's name differs
        // between them.
        List<Block> pages = [.. sheet.Copies.Select(copy => Page(sheet, copy))];
        // Copies must hold at least one entry: pages[0] throws on an empty list, so no sheet with
        // zero copies can be rendered.
        List<Block> parts = [pages[0]];
        // Wrapping every page after the first in NewPage starts each copy on its own page without
        // a blank page before the first one.
        parts.AddRange(pages.Skip(1).Select(page => (Block)new NewPage(page)));
        return new Stack(parts.ToArray());
    }

    /// <summary>
    /// Order on the page is fixed: header, copy name, the ruled code box, then the lines.
    /// </summary>
    private static Block Page(RecoverySheet sheet, string copy)
        => new Stack([
            Parts.Header(sheet.Title, null, [sheet.Subtitle]),
            Parts.Line(copy, CopyLine, 6 * Mm, 0),
            new Box(new Stack(Rows(sheet.Code).Select(row =>
                    (Block)new Text([new Span(row, CodeLine)]) { BreakWords = false })))
            {
                // 4 mm inside each rule keeps the code rows clear of the strokes above and below
                // them.
                PadTop = 4 * Mm,
                PadBottom = 4 * Mm,
                Top = new Stroke(0.5f, Inks.Rule),
                Bottom = new Stroke(0.5f, Inks.Rule),
                MarginBottom = 6 * Mm,
            },
            .. sheet.Lines.Select(line => Parts.Line(line, Paragraph, 2.5f * Mm, 0)),
        ]);

    /// <summary>
    /// The code split at its dashes, four groups to a line, two spaces between groups.
    /// </summary>
    static IEnumerable<string> Rows(string code)
    {
        // A code without dashes is one group on one row. An empty code is one empty group, so the
        // box still prints one blank row.
        var groups = code.Split('-');
        // Eight groups give two full rows. Nine give three rows, and the last row holds a single
        // group.
        for (var i = 0; i < groups.Length; i += 4)
            yield return string.Join("  ", groups.Skip(i).Take(4));
    }
}
