using SkiaSharp;
using Trail.Engine.Documents;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>Renders an <see cref="InvoiceModel"/> — the commercial sheet an invoice and a
/// proforma share — to paper: the identities head the sheet, the facts follow, the purchase
/// takes a ruled table, the totals stand below it, and the notes close the column.</summary>
public static class InvoicePdf
{
    static readonly TextStyle Head = new(8, Weight.SemiBold, false, Inks.Quiet, 0.6f, true);
    static readonly TextStyle Cell = new(10);
    static readonly TextStyle Small = new(9, Ink: Inks.Soft);
    /// <summary>
    /// Mm converts millimetres to points, so 2 mm is about 5.67 pt.
    /// </summary>
    const float CellPad = 2.0f * Mm; // 2 mm either side of every cell

    public static byte[] Pdf(InvoiceModel model, PdfInfo info) => Paper.Pdf(Body(model), info);

    public static Block Body(InvoiceModel model) => new Stack(
        [
            Parts.Header(model.Counterparty ?? model.DocumentLabel, null,
                [model.Counterparty is null ? null : model.DocumentLabel, model.Reference]),
            Facts(model.Facts),
            Table(model),
            Totals(model),
            Footer(model)
        ]);

    /// <summary>The fact line: label in quiet ink, value in text ink, separated by
    /// three spaces.</summary>
    static Block? Facts(IReadOnlyList<InvoiceFact> facts)
    {
        // Empty input yields null, so the stack gets no block for it.
        if (facts.Count == 0) return null;
        var spans = new List<Span>();
        foreach (var fact in facts)
        {
            // The separator goes before every fact but the first, so the line neither starts nor
            // ends with spaces.
            if (spans.Count > 0) spans.Add(new Span("   ", Small, null, null, true));
            spans.Add(Parts.S(fact.Label + " ", Small with { Ink = Inks.Quiet }));
            spans.Add(new Span(Parts.Page(fact.Value), Small with { Ink = Inks.Text }, null, null, true));
        }
        return new Text(spans, Align.Left) { MarginBottom = 5 * Mm };
    }

    /// <summary>The purchase: a table under a ruled head, each line closed by a thin rule.</summary>
    static Block? Table(InvoiceModel model)
    {
        if (model.Lines.Count == 0) return null;
        var columns = new List<(string Heading, Func<InvoiceLine, string> Value, bool Right)>
        {
            (model.ItemHeading, l => l.Label, false)
        };
        // Quantity, unit price and line total columns appear only when the sheet names a heading;
        // a missing cell value prints empty.
        if (model.QuantityHeading is { } q) columns.Add((q, l => l.Quantity ?? "", true));
        if (model.UnitPriceHeading is { } p) columns.Add((p, l => l.UnitPrice ?? "", true));
        if (model.LineTotalHeading is { } t) columns.Add((t, l => l.LineTotal ?? "", true));

        // Only the first column stretches; each other column is fixed at the wider of its heading
        // and its widest cell, plus one point, so figures never wrap.
        var widths = columns.Select((c, i) => i == 0
                ? (Column)new Column.Star(1)
                : new Column.Fixed(Math.Max(
                        TextLines.Natural([new Span(c.Heading, Head, null, null, false)]),
                        model.Lines.Max(l => TextLines.Natural([new Span(Parts.Page(c.Value(l)), Cell, null, null, false)]))) + 1))
            .ToList();
        // The third parameter is ignored; cells pair with widths by position, so a row must carry
        // exactly one cell per column.
        Row Row(IEnumerable<Block> cells, Stroke rule, TextStyle? _ = null) => new(
            [..cells.Select((b, i) => (widths[i], b))])
        {
            CellPadRight = CellPad,
            PadTop = 1.2f * Mm,
            PadBottom = 1.2f * Mm,
            RuleBelow = rule
        };
        // The head row takes the heavier 0.5 pt text-ink rule; item rows take a 0.3 pt hairline.
        var head = Row(columns.Select(c => (Block)new Text([Parts.S(c.Heading, Head)],
            c.Right ? Align.Right : Align.Left) { BreakWords = false }),
            new Stroke(0.5f, Inks.Text), null);
        var lines = model.Lines.Select(l => (Block)Row(columns.Select(c => (Block)new Text(
            [new Span(Parts.Page(c.Value(l)), Cell, null, null, c.Right)],
            c.Right ? Align.Right : Align.Left)), new Stroke(0.3f, Inks.Hairline)));
        return new Stack([head, .. lines]);
    }

    /// <summary>The computed totals, right-aligned: label then value, each row ruled above;
    /// the last amount carries the currency where the sheet names one.</summary>
    static Block? Totals(InvoiceModel model)
    {
        if (model.Totals.Count == 0) return null;
        var figure = new TextStyle(11, Weight.SemiBold, LineHeight: 1.45f);
        return Parts.RightAligned(new Stack(model.Totals.Select((t, i) =>
        {
            // Only the last total takes the currency, written after the amount with one space.
            var amount = i == model.Totals.Count - 1 && model.Currency is { } cur
                ? t.Amount + " " + cur : t.Amount;
            return (Block)new Row(
            [
                (new Column.Star(1), new Text([Parts.S(t.Label, figure)], Align.Left)),
                (new Column.Auto(), new Text([new Span(Parts.Page(amount), figure, null, null, true)], Align.Right))
            ])
            {
                Gap = 4 * Mm,
                PadTop = 1.5f * Mm,
                PadBottom = 0.8f * Mm,
                RuleAbove = new Stroke(0.8f, Inks.Text),
                MarginTop = 1.0f * Mm
            };
        })) { Keep = true }, 80f * Mm, 3f * Mm);
    }

    /// <summary>The notes: titled groups, each group's entries bulleted.</summary>
    static Block? Footer(InvoiceModel model)
    {
        // Notes need both a heading and at least one group; otherwise the section is left out.
        if (model.FooterHeading is not { } heading || model.Footer.Count == 0) return null;
        var groups = model.Footer.Select(g => (Block)new Stack(
        [
            Parts.Line(g.Label, Parts.Bold, 0.8f * Mm, 0f),
            Parts.Bullets(g.Entries, Cell, 0f, 3f * Mm)
        ]));
        return Parts.Section(heading, groups);
    }
}
