using SkiaSharp;
using Trail.Engine.Travel.Sheets;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// Turns a <see cref="CostSheet"/> into a PDF. The page holds the header, the summary cells, the
/// per-currency lines, the operations table with its totals, the optional extras, the settlement
/// section and the footer. Amounts arrive as display strings and are only set on the page. All copy
/// comes in through <see cref="CostSheetLabels"/>, so nothing here picks a language.
/// </summary>
public static class CostSheetPdf
{
    private const float CellPad = 2f * Geometry.Mm;

    private static readonly TextStyle Head = new(8f, Weight.SemiBold, Ink: Inks.Quiet, Tracking: 0.6f,
        Upper: true);

    private static readonly TextStyle Cell = new(9.5f);

    private static readonly TextStyle Rates = new(9f, Weight.Regular, Ink: Inks.Soft);

    /// <summary>
    /// The five operations columns: booking widest, then category, status and date as stars, and the
    /// amount column, which <see cref="RowsTable"/> fixes to its widest value.
    /// </summary>
    private static readonly Column[] Widths =
    [
        new Column.Star(3f),
        new Column.Star(1.5f),
        new Column.Star(1.3f),
        new Column.Star(1.6f),
        new Column.Auto(),
    ];

    /// <summary>
    /// The summary cells: bordered, rounded boxes with a small upper-case label over the value,
    /// flowed across the page. Empty when the sheet has none.
    /// </summary>
    private static Block Summary(IReadOnlyList<CostSheetSummary> summary)
    {
        // Returning null here, as in the other builders, drops the block from the page body.
        if (summary.Count == 0)
        {
            return null;
        }

        var rule = new Stroke(0.5f, Inks.Rule);
        var cells = summary.Select(cell => (Block)new Box(new Stack(
            Parts.Line(cell.Label, new(7.5f, Ink: Inks.Quiet, Tracking: 0.6f, Upper: true, LineHeight: 1.45f), 0f, 0f),
            new Text([new(Parts.Page(cell.Value), new TextStyle(12f), Bold: true)], Align.Left)))
        {
            PadTop = 1.5f * Geometry.Mm,
            PadBottom = 1.5f * Geometry.Mm,
            PadLeft = 3f * Geometry.Mm,
            PadRight = 3f * Geometry.Mm,
            Top = rule,
            Right = rule,
            Bottom = rule,
            Left = rule,
            Radius = 1.5f * Geometry.Mm,
        }).ToList();
        // Cells flow across the page with the same padding as the table cells; 34 mm is passed
        // as the width each cell flows at.
        return new Stack(new Flow(cells, CellPad, 34f * Geometry.Mm)) { MarginBottom = 3f * Geometry.Mm };
    }

    /// <summary>
    /// The operations table: a header row and one row per booking (its label with reference and
    /// document beneath, category, status, date and amount). The amount column gets the width its
    /// header or widest amount reads at. Empty when there are no rows.
    /// </summary>
    private static Block RowsTable(CostSheet sheet)
    {
        if (sheet.Rows.Count == 0)
        {
            return null;
        }

        var labels = sheet.Labels;
        // The column array is copied because the fifth entry is replaced per sheet; writing into
        // Widths itself would carry one sheet's amount width into the next.
        var widths = Widths.ToArray();
        // Measuring starts from the header text, so the column is never narrower than its own
        // heading, even when every amount is short or missing.
        var total = TextLines.Natural([new(labels.Amount, Head)]);
        foreach (var row in sheet.Rows)
        {
            // A missing amount counts as an empty string, adds no width and prints as a blank
            // cell.
            total = Math.Max(total, TextLines.Natural([new(Parts.Page(row.Amount ?? ""), Cell, Bold: true)]));
        }

        // The amount column is fixed to the widest of its header and every row's amount, plus one
        // point of slack, so no figure wraps and all amounts line up on the right. A copy of
        // Widths is changed, so the shared array keeps its Auto entry for later sheets.
        widths[4] = new Column.Fixed(total + 1f);

        // Header cells never break words, so a long heading keeps to one line in its column.
        Block head = new Row(
        [
            (widths[0], new Text([Parts.S(labels.Booking, Head)], Align.Left) { BreakWords = false }),
            (widths[1], new Text([Parts.S(labels.Category, Head)], Align.Left) { BreakWords = false }),
            (widths[2], new Text([Parts.S(labels.Status, Head)], Align.Left) { BreakWords = false }),
            (widths[3], new Text([Parts.S(labels.Date, Head)], Align.Left) { BreakWords = false }),
            (widths[4], new Text([Parts.S(labels.Amount, Head)], Align.Right) { BreakWords = false }),
        ])
        {
            CellPadRight = CellPad,
            PadTop = 1.2f * Geometry.Mm,
            PadBottom = 1.2f * Geometry.Mm,
            RuleBelow = new Stroke(0.5f, Inks.Text),
        };
        var lines = sheet.Rows.Select(row =>
        {
            // Reference and document name are joined with a middle dot, and null or empty parts
            // are dropped. With both missing the line below the label is left out, not drawn
            // blank.
            var meta = string.Join(" · ",
                new[] { row.Reference, row.DocumentName }.Where(p => !string.IsNullOrEmpty(p)).Select(Parts.Page));
            return (Block)new Row(
            [
                (widths[0], new Stack(
                    new Text([Parts.S(row.Label, Cell)], Align.Left),
                    meta == "" ? null : new Text([new(meta, Rates)], Align.Left))),
                (widths[1], new Text([Parts.S(row.Category, Cell)], Align.Left)),
                (widths[2], new Text([Parts.S(row.Status, Cell)], Align.Left)),
                (widths[3], new Text([Parts.S(row.Date ?? "", Cell)], Align.Left)),
                (widths[4], new Text([new(Parts.Page(row.Amount ?? ""), Cell, Bold: true)], Align.Right)),
            ])
            {
                CellPadRight = CellPad,
                PadTop = 1.2f * Geometry.Mm,
                PadBottom = 1.2f * Geometry.Mm,
                RuleBelow = new Stroke(0.3f, Inks.Hairline),
            };
        }).ToList();
        return new Stack([head, .. lines]);
    }

    /// <summary>
    /// The totals block, right-aligned: each label (with an optional small-print note) on the left,
    /// its figure bold on the right. A strong row sits under a rule and a little apart from the rows
    /// above it; a caveat row is set in soft ink.
    /// </summary>
    private static Block Totals(IReadOnlyList<CostSheetTotalRow> totals)
    {
        if (totals.Count == 0)
        {
            return null;
        }

        return Parts.RightAligned(new Stack(totals.Select(total =>
        {
            // Anything that is neither Strong nor Caveat is set in plain 10-point ink.
            var style = total.Emphasis switch
            {
                CostSheetEmphasis.Strong => new TextStyle(10f, Weight.SemiBold),
                CostSheetEmphasis.Caveat => new TextStyle(10f, Ink: Inks.Soft),
                _ => new TextStyle(10f),
            };
            var label = new List<Span> { Parts.S(total.Label, style) };
            // The note is optional and follows the label after one space, in smaller quiet ink.
            if (total.Note is { } note)
            {
                label.Add(new Span(" " + Parts.Page(note), new TextStyle(8.5f, Ink: Inks.Quiet)));
            }

            // Only a strong row gets the rule above, the extra top padding and the small top
            // margin, which sets the grand total apart from the rows above it.
            var strong = total.Emphasis == CostSheetEmphasis.Strong;
            return new Row(
            [
                (new Column.Star(1f), new Text(label, Align.Left)),
                (new Column.Auto(), new Text([new(Parts.Page(total.Amount), style, Bold: true)], Align.Right)),
            ])
            {
                Gap = 4f * Geometry.Mm,
                PadTop = (strong ? 1.5f : 0.8f) * Geometry.Mm,
                PadBottom = 0.8f * Geometry.Mm,
                RuleAbove = strong ? new Stroke(0.8f, Inks.Text) : null,
                MarginTop = strong ? 1f * Geometry.Mm : 0f,
            };
        }).ToArray())
        { Keep = true },
            width: 90f * Geometry.Mm, below: 3f * Geometry.Mm);
    }

    /// <summary>
    /// The optional-extras section: each option a row with its price on the right, in soft ink.
    /// Empty when the sheet carries no options.
    /// </summary>
    private static Block Optional(CostSheetOptional optional)
    {
        // A null Optional and one with no lines are treated alike: the section is left out.
        if (optional is not { Lines.Count: > 0 })
        {
            return null;
        }

        var style = new TextStyle(10f, Ink: Inks.Soft);
        var lines = new Stack(optional.Lines.Select(l => (Block)new Row(
        [
            (new Column.Star(1f), new Text([Parts.S(l.Label, style)], Align.Left)),
            (new Column.Auto(), new Text([new(Parts.Page(l.Amount), style, Bold: true)], Align.Right)),
        ])
        {
            Gap = 4f * Geometry.Mm,
            PadTop = 0.8f * Geometry.Mm,
            PadBottom = 0.8f * Geometry.Mm,
            RuleBelow = new Stroke(0.3f, Inks.Hairline),
        })
                .ToArray())
        { MarginTop = 1f * Geometry.Mm, MarginBottom = 3f * Geometry.Mm };
        return Parts.Section(optional.Label, [lines]);
    }

    /// <summary>
    /// The settlement section: the balances, then the transfers, each as a bullet list, kept
    /// together. Empty when the sheet has neither.
    /// </summary>
    private static Block Settlement(CostSheet sheet)
    {
        // The section is dropped only when both lists are empty; if just one has entries, only
        // that bullet list is set.
        if (sheet.Balances.Count == 0 && sheet.Transfers.Count == 0)
        {
            return null;
        }

        var style = new TextStyle(10f);
        var section = Parts.Section(sheet.Labels.Settlement,
        [
            sheet.Balances.Count > 0 ? Parts.Bullets(sheet.Balances, style,
                    above: 1f * Geometry.Mm, below: 3f * Geometry.Mm)
                : null,
            sheet.Transfers.Count > 0 ? Parts.Bullets(sheet.Transfers, style,
                    above: 1f * Geometry.Mm, below: 3f * Geometry.Mm)
                : null,
        ]);
        // The section is kept together so balances and transfers are not split across pages.
        return section is null ? null : new Stack(section) { Keep = true };
    }

    /// <summary>
    /// The PDF for a sheet, laid out from <see cref="Body"/> with the given document information.
    /// </summary>
    public static byte[] Pdf(CostSheet sheet, PdfInfo info)
        => Paper.Pdf(Body(sheet), info);

    /// <summary>
    /// The whole sheet body: header, the optional summary cells, the per-currency lines, the
    /// operations rows and their totals, the optional block, the settlement section, and the footer
    /// with its caveat.
    /// </summary>
    public static Block Body(CostSheet sheet)
        => new Stack(
            Parts.Header(sheet.Title, null, [sheet.Subtitle, sheet.DateRange]),
            Summary(sheet.Summary),
            sheet.CurrencyLines.Count == 0
                ? null
                : new Stack(sheet.CurrencyLines
                    .Select(l => (Block)Parts.Line(l, Rates, 0.6f * Geometry.Mm, 0f)).ToArray())
                { MarginBottom = 3f * Geometry.Mm },
            Parts.Section(sheet.Labels.Bookings, [RowsTable(sheet), Totals(sheet.Totals)]),
            Optional(sheet.Optional),
            Settlement(sheet),
            Parts.Footer(sheet.Caveat, sheet.Footer));
}
