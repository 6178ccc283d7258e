using SkiaSharp;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// Lays a <see cref="HealthReportSheet"/> into a paper block and renders it through the page engine: the
/// header of title and facts, then one rounded card section per slice — its lines, its chart and its summary
/// table where they exist — and the footer over a rule.
/// </summary>
public static class HealthReportPdf
{
    /// The vertical padding of a table row.
    private const float RowPad = 0.8f * Mm;

    /// <summary>
    /// Renders the sheet to PDF.
    /// </summary>
    /// <param name="sheet">The sheet to print.</param>
    /// <param name="info">The document metadata stamped into the file.</param>
    public static byte[] Pdf(HealthReportSheet sheet, PdfInfo info) => Paper.Pdf(Body(sheet), info);

    /// <summary>
    /// Lays the sheet out as one block: header, sections, footer.
    /// </summary>
    /// <param name="sheet">The sheet to lay out.</param>
    public static Block Body(HealthReportSheet sheet)
    {
        // Header first, sections in sheet order, then the footer; its top stroke and margin set it
        // apart from the last card.
        Block[] children = [Parts.Header(sheet.Title, null, [.. sheet.Meta]),
            .. sheet.Sections.Select(Section),
            new Box(new Text([Parts.S(sheet.Footer, new TextStyle(8.5f, Weight.Regular, false,
                    Inks.Quiet))], Align.Left)) {
                PadTop = 2 * Mm, Top = new Stroke(0.5f, Inks.Rule), MarginTop = 6 * Mm}];
        return new Stack(children);
    }

    /// One section: its title over its lines, then its chart and its table where present.
    private static Block Section(HealthReportSection section)
    {
        var children = new List<Block>();
        children.AddRange(section.Lines.Select(line => Parts.Line(line, Sum, 1.2f * Mm, 0)));
        // Absent chart or table is added as null and left for the section builder; the chart's
        // margins separate it from the lines above and the table below.
        children.Add(section.Chart is null ? null : new Chart(section.Chart) { MarginTop = 2 * Mm, MarginBottom = 3 * Mm });
        children.Add(section.Table is null ? null : Table(section.Table));

        return Parts.Section(section.Title, [.. children]);
    }

    /// The summary table: the item column reads in full, the other columns run right aligned.
    private static Block Table(HealthReportTable table)
    {
        Row head = Row(table.Head, HeadCell, head: true);

        var rows = new List<Block>();
        rows.AddRange(table.Rows.Select(r => Row(r, Cell, head: false)));
        return new Table(head, rows);
    }

    /// One table row — the first cell gets the larger share; the rest share evenly.
    internal static Row Row(IReadOnlyList<string> cells, TextStyle style, bool head) =>
        new(cells.Select((c, i) => ((Column)(i == 0 ? new Column.Star(1.6f) : new Column.Star(1)),
            (Block)new Text([Parts.S(c, style)], i == 0 ? Align.Left : Align.Right))).ToList())
        {
            // The head row gets a heavier rule in body ink than the hairline under each body row,
            // so the head reads as separate.
            PadTop = RowPad, PadBottom = RowPad, CellPadRight = 2 * Mm, RuleBelow = new Stroke(head ? 0.6f : 0.3f,
                head ? Inks.Text : Inks.Hairline)
        };

    /// The charted partners' ink colours — indices past the end take the last one.
    public static readonly SKColor[] LineInks = [SKColor.Parse("#c2185b"), SKColor.Parse("#1565c0"),
        SKColor.Parse("#757575")];

    /// Table body cell.
    private static readonly TextStyle Cell = new(8.8f);

    /// Table head cell — bolder, body ink, so it reads as the column's name.
    private static readonly TextStyle HeadCell = new(8, Weight.SemiBold, Ink: Inks.Body);

    /// A section's plain line.
    private static readonly TextStyle Sum = new(10);

    /// The chart block — every partner's value for the section's field over the period.
    private sealed class Chart(HealthReportChart chart) : Block
    {
        /// <summary>
        /// The 48 mm slice holds the 36 mm plot, the axis labels under it and the legend row.
        /// </summary>
        private const float Height = 48 * Mm;

        public override IReadOnlyList<Slice> Slices(float width) => [new Slice(Height,
            (canvas, x, y) => Draw(canvas, x, y, width))];

        private void Draw(SKCanvas canvas, float x, float y, float width)
        {
            // The marks join the value set so a target level outside every partner's readings
            // still falls inside the plot.
            List<double> values = [.. chart.Lines.SelectMany(l => l.Points.Select(p => p.Value)).Concat(chart.Marks)];
            if (values.Count == 0)
                return;

            double min = values.Min();
            double max = values.Max();

            // A flat or single-value series would divide by zero in Y; widening a span under 1 to
            // at least 2 keeps it finite, e.g. all values 5 plot over 4 to 6 before padding.
            if (max - min < 1)
            { min -= 1; max += 1; }

            // Eight percent headroom on each side keeps dots and lines off the plot edges; with 4
            // to 6 the pad is 0.16, so the axis runs 3.84 to 6.16.
            double pad = (max - min) * 0.08;
            min -= pad;
            max += pad;

            float left = x + 10 * Mm;
            float plotW = width - 10 * Mm;
            float top = y + Mm;
            float plotH = 36 * Mm;

            float X(double fraction) => left + (float)fraction * plotW;
            // Y grows downward on the canvas, so the value is measured up from the plot's bottom
            // edge; min lands at top + plotH and max at top.
            float Y(double value) => top + plotH - (float)((value - min) / (max - min)) * plotH;

            // A small label; a right aligned one ends at the given x.
            void Label(string text, float lx, float baseline, Align align)
            {
                var style = new TextStyle(7.5f, Ink: Inks.Quiet);
                // Labels are laid in a 40 mm box; a right aligned one starts 40 mm to the left so
                // its text ends at lx.
                Slice.Whole(new Text([new Span(text, style)], align).Slices(40 * Mm)).Draw(canvas,
                    align == Align.Right ? lx - 40 * Mm : lx, baseline);
            }

            using var rule = new SKPaint { Color = Inks.Rule, StrokeWidth = 0.5f, IsAntialias = true, Style = SKPaintStyle.Stroke };
            canvas.DrawLine(left, top + plotH, left + plotW, top + plotH, rule);
            canvas.DrawLine(left, top, left, top + plotH, rule);

            using var mark = new SKPaint { Color = Inks.Quiet, StrokeWidth = 0.6f, IsAntialias = true,
                Style = SKPaintStyle.Stroke, PathEffect = SKPathEffect.CreateDash([3, 2], 0) };
            foreach (double m in chart.Marks)
                canvas.DrawLine(left, Y(m), left + plotW, Y(m), mark);

            foreach (var line in chart.Lines)
            {
                // Ink indices outside the palette are clamped, so a negative index takes the first
                // ink and any past the end share the last.
                SKColor ink = LineInks[Math.Clamp(line.Ink, 0, LineInks.Length - 1)];
                using var stroke = new SKPaint { Color = ink, StrokeWidth = 1, IsAntialias = true,
                    Style = SKPaintStyle.Stroke };
                using var dot = new SKPaint { Color = ink, IsAntialias = true, Style = SKPaintStyle.Fill };
                using var path = new SKPath();

                for (int i = 0; i < line.Points.Count; i++)
                {
                    float px = X(line.Points[i].Fraction), py = Y(line.Points[i].Value);
                    if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
                    canvas.DrawCircle(px, py, 1f, dot);
                }

                canvas.DrawPath(path, stroke);
            }

            // The axis labels undo the padding, so they show the widened data range rather than
            // the padded edges, e.g. 6 and 4 in the example above.
            Label(Math.Round(max - pad).ToString("0", System.Globalization.CultureInfo.InvariantCulture), x, top - 1, Align.Left);
            Label(Math.Round(min + pad).ToString("0", System.Globalization.CultureInfo.InvariantCulture), x, top + plotH - 4 * Mm, Align.Left);
            Label(chart.FirstLabel, left, top + plotH + Mm, Align.Left);
            Label(chart.LastLabel, left + plotW, top + plotH + Mm, Align.Right);

            // The legend below — ink first, then the partner's name.
            float lx = left;

            foreach (var line in chart.Lines)
            {
                using var paint = new SKPaint { Color = LineInks[Math.Clamp(line.Ink, 0, LineInks.Length - 1)],
                    IsAntialias = true };

                float ly = top + plotH + 6 * Mm;
                canvas.DrawCircle(lx + 1.2f, ly + Mm * 1.8f, 1.4f, paint);
                Label(line.Name, lx + 3 * Mm, ly, Align.Left);
                // Each legend entry advances by an estimate of 1.9 mm per character, capped at 30
                // mm, so a long name cannot push the following entries too far.
                lx += 3 * Mm + Math.Min(30 * Mm, line.Name.Length * 1.9f * Mm);
            }
        }
    }
}
