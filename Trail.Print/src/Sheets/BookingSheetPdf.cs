using SkiaSharp;
using Trail.Engine.Travel.Sheets;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

// The booking/instruction sheets rendered into the house layout: a title header, the
// travellers block, each table, a totals box, the open items and the footer.
public static class BookingSheetPdf
{
    // Header row: small-caps quiet labels, slightly tracked.
    private static readonly TextStyle Head = new(7.5f, Weight.SemiBold, false, Inks.Quiet, 0.5f, Upper: true);

    private static readonly TextStyle Cell = new(9);
    private static readonly TextStyle Sub = new(8, Ink: Inks.Quiet);

    // Open cells are italic in their own ink.
    private static readonly TextStyle OpenCell = new(9, Italic: true, Ink: Inks.Open);

    public static byte[] Pdf(BookingSheet sheet, PdfInfo info) =>
        Layout.Paper.Pdf(Body(sheet), info);

    /// <summary>
    /// Tables with no rows are dropped, and the open-items section appears only when it has items.
    /// </summary>
    public static Block Body(BookingSheet sheet) =>
        new Stack([
            Parts.Header(sheet.Title, null, [sheet.Subtitle, sheet.DateRange]),
            Travellers(sheet.Travellers),
            .. sheet.Tables.Where(t => t.Rows.Count > 0).Select(Table),
            Totals(sheet.Totals),
            sheet.Open is { Items.Count: > 0 } o
                ? Parts.Section(o.Heading, Parts.Bullets(o.Items, new TextStyle(10) with { LineHeight = 1.45f }))
                : null,
            Parts.Footer(sheet.Caveat, sheet.Footer)]);

    /// <summary>
    /// Numeric headers are right-aligned to sit over their numbers, and labels never break
    /// mid-word.
    /// </summary>
    private static Row HeadRow(IEnumerable<(Column Column, string Label, bool Num)> columns) =>
        new([.. columns.Select(c => (c.Column, (Block)new Text([Parts.S(c.Label, Head)],
            c.Num ? Align.Right : Align.Left) { BreakWords = false }))])
        {
            CellPadRight = 4.5354333f,
            PadTop = 3.401575f,
            PadBottom = 3.401575f,
            RuleBelow = new Stroke(0.5f, Inks.Text)
        };

    /// <summary>
    /// Padding matches the header row so the columns line up; only the rule below is lighter.
    /// </summary>
    private static Row BodyRow(IEnumerable<(Column Column, Block Block)> cells, float? minHeight = null) =>
        new([.. cells])
        {
            CellPadRight = 4.5354333f,
            PadTop = 3.401575f,
            PadBottom = 3.401575f,
            RuleBelow = new Stroke(0.3f, Inks.Hairline),
            MinHeight = minHeight
        };

    private static Block Travellers(BookingSheetTravellers travellers)
    {
        // Equal-width columns.
        var width = 100f / Math.Max(1, travellers.Columns.Count);
        // With no names, two blank rows are drawn to be filled in by hand; names only ever go in
        // the first column, the rest stay empty.
        IReadOnlyList<string> names = travellers.Names.Count > 0 ? travellers.Names : ["", ""];
        return Parts.Section(travellers.Heading,
            new Stack([
                HeadRow(travellers.Columns.Select(
                    c => ((Column)new Column.Percent(width), c, false))),
                .. names.Select(name => (Block)BodyRow(
                    travellers.Columns.Select((_, i) => ((Column)new Column.Percent(width),
                        (Block)new Text([Parts.S(i == 0 ? name : "", Cell)]))),
                    minHeight: 19.84252f))]));
    }

    private static Block Table(BookingSheetTable table)
    {
        var columns = table.Columns
            .Select(c => ((Column)new Column.Percent(c.Width), c.Label, c.Num))
            .ToList();
        var body = table.Rows.Select(row => (Block)BodyRow(row.Select((cell, i) =>
        {
            // Numeric cells are right-aligned, so figures line up down the column.
            var num = i < table.Columns.Count && table.Columns[i].Num;
            Block main = cell.Main is null ? null
                : new Text([new Span(Parts.Page(cell.Main), cell.Open ? OpenCell : Cell,
                    Pill: null, Link: null)],
                    num ? Align.Right : Align.Left);
            Block sub = cell.Sub is null ? null
                : new Text([Parts.S(cell.Sub, Sub)], num ? Align.Right : Align.Left)
                    { MarginTop = 1.1338583f };
            // Cells beyond the declared columns reuse the last column's width, and the numeric check
            // above treats them as non-numeric.
            return (columns[Math.Min(i, columns.Count - 1)].Item1,
                (Block)new Stack(main, sub));
        }))).ToList();

        // The header row, and the first body row beside it, kept together.
        var head = new Stack(HeadRow(columns), body.Count > 0 ? body[0] : null);
        return Parts.Section(table.Heading, [head, .. body.Skip(1)]);
    }

    /// <summary>
    /// The first amount gets 1.5 × 2.8346457 ≈ 4.25 pt padding above and a 0.8 rule; later ones get
    /// 0.8 × 2.8346457 ≈ 2.27 pt and no rule.
    /// </summary>
    private static Block Totals(BookingSheetTotals? totals)
    {
        // Nothing is drawn when totals are missing or hold no amounts.
        if (totals is null || totals.Amounts.Count == 0) return null;
        var style = new TextStyle(10) with { LineHeight = 1.45f };

        // One row per amount; the label sits on the first.
        var amounts = totals.Amounts.Select((amount, i) => (Block)new Row(
            [(new Column.Star(1), new Text([Parts.S(i == 0 ? totals.Label : "", i == 0 ? style with { Weight = Weight.SemiBold } : style)])),
             (new Column.Auto(), new Text([new Span(Parts.Page(amount),
                 i == 0 ? style with { Weight = Weight.SemiBold } : style, Pill: null,
                 Link: null)], Align.Right))])
        { Gap = 11.338583f, PadTop = (i == 0 ? 1.5f : 0.8f) * Mm, PadBottom = 2.2677166f,
            RuleAbove = i == 0 ? new Stroke(0.8f, Inks.Text) : null }).ToList();

        // The note joins the amounts stack, so it is kept together with them.
        if (totals.Note is not null)
            amounts.Add(Parts.Line(totals.Note, new TextStyle(8.5f, Ink: Inks.Quiet)));

        // Right-aligned, capped in width, and kept together.
        return Parts.RightAligned(new Stack(amounts) { Keep = true }, 255.11812f, 5.6692915f);
    }
}
