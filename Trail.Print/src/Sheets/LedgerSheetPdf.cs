/*
 * Builds the layout blocks for four finance sheets (report, bank statement, budget and retirement
 * projection) and hands each block tree to Paper.Pdf, with the budget and retirement sheets in
 * landscape. Each public Body method stacks a header, an optional stats row, the sheet's tables,
 * its notes and the shared footer, passing null where a part is absent. The statement measures its
 * figures with TextLines.Natural before fixing its money column widths. Budget rows all share one
 * 17-column grid, with the months before ClosedThrough shaded. The retirement projection is split
 * twice, into pages of year columns and into row sections, and each pair gets its own table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// The finance sheets (report, bank statement, budget and retirement projection), laid out as
/// blocks and rendered to PDF.
/// </summary>
public static class LedgerSheetPdf
{
    /// <summary>
    /// Ink for every negative figure on all four sheets: stats, report amounts, statement balances,
    /// budget and retirement figures.
    /// </summary>
    static readonly SKColor Red = SKColor.Parse("#b3261e");

    static readonly TextStyle ReportCell = new(9.5f);
    static readonly TextStyle ReportDetail = new(8f, Ink: Inks.Quiet);
    static readonly TextStyle StatementCell = new(8.8f);
    static readonly TextStyle StatementHead = new(8f, Weight.SemiBold, Ink: Inks.Body);
    static readonly TextStyle BudgetCell = new(6.6f, LineHeight: 1.25f);
    /// <summary>
    /// Derived from BudgetCell with a with-expression, so it keeps BudgetCell's size and line
    /// height.
    /// </summary>
    static readonly TextStyle BudgetMark = BudgetCell with { Italic = true, Ink = Inks.Quiet };
    /// <summary>
    /// Background of the closed months, used by the month header cells and by the budget figure
    /// cells alike.
    /// </summary>
    static readonly SKColor ClosedFill = SKColor.Parse("#f1f2f4");
    static readonly TextStyle RetirementCell = new(8.5f, LineHeight: 1.25f);

    /// <summary>Years of projection on one page.</summary>
    public const int RetirementYearsPerPage = 10;

    /// <summary>
    /// Returns null for an empty list, and callers put that straight into their Stack. Otherwise
    /// each stat gets a 40 mm fixed column with a 1 pt rule on top, its value in 13 pt semi-bold
    /// (Red when Negative) and its label beneath.
    /// </summary>
    static Block Stats(IReadOnlyList<LedgerStat> stats)
    {
        if (stats.Count == 0)
            return null;
        return new Row(stats.Select(stat => ((Column)new Column.Fixed(40 * Paper.Millimetre),
            (Block)new Box(new Stack(
                new Text([new Span(Parts.Page(stat.Value), new TextStyle(13f, Weight.SemiBold,
                    Ink: stat.Negative ? Red : null, LineHeight: 1.45f), null, null, true)], Align.Left),
                new Text([Parts.S(stat.Label, new TextStyle(8f, Weight.Regular, Ink: Inks.Quiet, LineHeight: 1.45f))], Align.Left)))
            { Top = new Stroke(1.0f, Inks.Text), PadTop = 1.2f * Paper.Millimetre }))
            .ToList()) { Gap = 6 * Paper.Millimetre, MarginBottom = 5 * Paper.Millimetre };
    }

    /// <summary>
    /// Stacks the Truth line, then the currency line only when Currency is not null, then the
    /// credit, all above a thin rule.
    /// </summary>
    static Block Footer(LedgerFooter footer)
    {
        var style = new TextStyle(8.5f, Ink: Inks.Quiet);
        return new Box(new Stack(
            new Text([Parts.S(footer.Truth, style)], Align.Left) { MarginBottom = 1 * Paper.Millimetre },
            footer.Currency == null
                ? null
                : new Text([Parts.S(footer.Currency, style)], Align.Left) { MarginBottom = 1 * Paper.Millimetre },
            Parts.Credit(footer.Credit, style)))
        { PadTop = 2 * Paper.Millimetre, Top = new Stroke(0.5f, Inks.Rule), MarginTop = 6 * Paper.Millimetre };
    }

    // --- Finance report ---------------------------------------------------------------------------

    public static byte[] Report(ReportSheet sheet, PdfInfo info) =>
        Paper.Pdf(ReportBody(sheet), info);

    /// <summary>
    /// Notes are left out entirely when empty. Stats and Footer supply their own blocks, or null
    /// for no stats.
    /// </summary>
    public static Block ReportBody(ReportSheet sheet) => new Stack(
        Parts.Header(sheet.Title, null, [.. sheet.Meta]),
        Stats(sheet.Stats),
        new Stack(sheet.Sections.Select(ReportSection)),
        sheet.Notes.Count == 0 ? null : new Stack(sheet.Notes.Select(n =>
            Parts.Line(n, new TextStyle(8.5f, Ink: Inks.Soft, LineHeight: 1.45f), below: 2 * Paper.Millimetre))),
        Footer(sheet.Footer));

    /// <summary>
    /// The total line is appended after the section's own rows with a semi-bold style and total
    /// set, so it gets the heavy rule above.
    /// </summary>
    static Block ReportSection(ReportSheetSection section)
    {
        var rows = section.Rows.Select(ReportRow).ToList();
        rows.Add(ReportLine(section.TotalLabel, null, section.Total, section.Negative, false, 0,
            new TextStyle(9.5f, Weight.SemiBold, LineHeight: 1.45f), total: true));
        // The first two lines are grouped into one Stack ahead of the rest. With three rows plus
        // the total, Parts.Section gets [Stack(row1,row2), row3, total]. With no rows, the Stack
        // holds only the total.
        return Parts.Section(section.Title, [new Stack(rows.Take(2)), .. rows.Skip(2)]);
    }

    static Block ReportRow(ReportSheetRow row) => ReportLine(row.Label, row.Detail, row.Amount,
        row.Negative, row.Outside, row.Depth, row.IsGroup ? ReportCell with { Weight = Weight.SemiBold } : ReportCell, false);

    /// <summary>
    /// Indentation is 4 mm per depth level, capped at level 4, so depth 6 indents 16 mm, the same
    /// as depth 4. For the amount, negative takes precedence: a negative amount is Red even if
    /// outside. A non-negative outside amount is quiet and italic. Total lines get a 0.8 pt rule
    /// above and none below; all other lines get a hairline below.
    /// </summary>
    static Block ReportLine(string label, string detail, string amount, bool negative, bool outside,
        int depth, TextStyle style, bool total) => new Row([
        (new Column.Star(1), new Box(new Stack(
            new Text([Parts.S(label, style)], Align.Left),
            detail == null ? null : new Text([Parts.S(detail, ReportDetail)], Align.Left))) { PadLeft = Math.Min(depth, 4) * 4 * Paper.Millimetre }),
        (new Column.Fixed(34 * Paper.Millimetre), new Text([new Span(Parts.Page(amount), style with
        {
            Ink = negative ? Red : outside ? Inks.Quiet : style.Ink, Italic = outside
        }, null, null, true)], Align.Right))])
    { PadTop = 0.9f * Paper.Millimetre, PadBottom = 0.9f * Paper.Millimetre,
      RuleAbove = total ? new Stroke(0.8f, Inks.Text) : null, RuleBelow = total ? null : new Stroke(0.3f, Inks.Hairline) };

    // --- Voucher (bank statement) -------------------------------------------------------------------

    public static byte[] Statement(StatementSheet sheet, PdfInfo info) =>
        Paper.Pdf(StatementBody(sheet), info);

    public static Block StatementBody(StatementSheet sheet)
    {
        Block table;
        // When Empty is set, its message replaces the whole table, and the rows are not measured.
        if (sheet.Empty != null)
            table = Parts.Line(sheet.Empty, new TextStyle(9, Ink: Inks.Soft));
        else
        {
            // The money columns are as wide as their widest figure, the opening and closing
            // balances included; the text columns share what is left over.
            var moneyWidth = Math.Max(sheet.Rows.Select(r => Math.Max(Math.Max(Natural(r.Inward),
                    Natural(r.Outward)), Natural(r.Balance))).DefaultIfEmpty(0f).Max(),
                Math.Max(NaturalBold(sheet.Opening), NaturalBold(sheet.Closing)))
                + 2 * Paper.Millimetre;
            // moneyWidth is the widest measured figure plus 2 mm, matching the 2 mm CellPadRight
            // each row sets below. DefaultIfEmpty(0) keeps Max from throwing when there are no
            // rows, so the opening and closing balances alone then decide it. The date column is
            // 22 mm, and the text and counterpart columns split what remains 3 to 2.
            var widths = new Column[]
            {
                new Column.Fixed(22 * Paper.Millimetre), new Column.Star(3), new Column.Star(2),
                new Column.Fixed(moneyWidth), new Column.Fixed(moneyWidth), new Column.Fixed(moneyWidth)
            };
            var bold = StatementCell with { Weight = Weight.SemiBold };
            // Pairs each cell with the width at the same index, so every call passes at most six
            // blocks in column order; a seventh would index past widths. The header row gets a 0.8
            // pt rule below, and other rows a hairline.
            Row cells(IReadOnlyList<Block> cells, bool head = false, bool edge = false) => new(
                cells.Select((c, i) => (widths[i], c)).ToList())
                { CellPadRight = Paper.Millimetre * 2, PadTop = .8f * Paper.Millimetre, PadBottom = .8f * Paper.Millimetre,
                  RuleBelow = head ? new Stroke(0.8f, Inks.Text) : new Stroke(0.3f, Inks.Hairline) };
            // Balance rows put the label in the text column and the value, semi-bold and
            // right-aligned, in the balance column. The other four columns are empty Space blocks.
            Block balance(string label, string value) => cells([new Space(0), Cell(label, bold), new Space(0), new Space(0),
                new Space(0), Cell(value, bold, true)]);
            var l = sheet.Labels;
            var header = cells([Cell(l.Date, StatementHead), Cell(l.Text, StatementHead), Cell(l.Other, StatementHead),
                Cell(l.Inward, StatementHead, true), Cell(l.Outward, StatementHead, true), Cell(l.Balance, StatementHead, true)], head: true);
            // The opening balance is always the first body row and the closing balance the last,
            // around the transactions.
            var rows = new List<Block> { balance(l.Opening, sheet.Opening) };
            // The reference is stacked under the text only when it is non-empty; otherwise null is
            // passed to the Stack. The balance turns Red when NegativeBalance is set.
            rows.AddRange(sheet.Rows.Select(r => cells([
                Cell(r.Date, StatementCell), new Stack(Cell(r.Text, StatementCell),
                    r.Reference is { Length: > 0 } ? Cell(r.Reference, new TextStyle(7.5f, Ink: Inks.Quiet)) : null),
                Cell(r.Other, StatementCell), Cell(r.Inward, StatementCell, true), Cell(r.Outward, StatementCell, true),
                Cell(r.Balance, StatementCell with { Ink = r.NegativeBalance ? Red : null }, true)])));
            rows.Add(balance(l.Closing, sheet.Closing));
            table = new Table(header, rows);
        }
        return new Stack(
            Parts.Header(sheet.Title, null, [.. sheet.Meta]),
            Stats(sheet.Stats),
            table,
            Footer(sheet.Footer));
    }

    /// <summary>
    /// Right-aligned cells never break words, so a figure stays whole. Left-aligned text may break
    /// long words to fit its column.
    /// </summary>
    static Block Cell(string text, TextStyle style, bool right = false) =>
        new Text([new Span(Parts.Page(text), style, null, null, right)], right ? Align.Right : Align.Left) { BreakWords = !right };

    /// <summary>
    /// A value's natural width in points, unwrapped. Used for the money columns of the voucher,
    /// which are as wide as their widest figure.
    /// </summary>
    static float Natural(string text) =>
        TextLines.Natural([new Span(Parts.Page(text), StatementCell, null, null, false)]);

    // The natural width of a balance figure, which is drawn semi-bold.
    static float NaturalBold(string text) =>
        TextLines.Natural([new Span(Parts.Page(text), StatementCell with { Weight = Weight.SemiBold }, null, null, false)]);

    // --- Planning sheets ---------------------------------------------------------------------------

    public static byte[] Budget(BudgetSheet sheet, PdfInfo info) =>
        Paper.Pdf(BudgetBody(sheet), info, Paper.Landscape);

    /// <summary>
    /// The balances section starts on a new page and is built only when there are balance rows. The
    /// flow table and its notes are always present.
    /// </summary>
    public static Block BudgetBody(BudgetSheet sheet)
    {
        var heading = new Box(new Stack(
            new Text([Parts.S(sheet.Title, new TextStyle(15, Weight.SemiBold))], Align.Left) { MarginBottom = 1 * Paper.Millimetre },
            Parts.MetaLine(sheet.Meta))) { PadBottom = 2 * Paper.Millimetre, Bottom = new Stroke(1, Inks.Text), MarginBottom = 3 * Paper.Millimetre };
        var notes = new TextStyle(7.5f, Ink: Inks.Soft);
        return new Stack(heading,
            Parts.Heading(sheet.Labels.Flows), FlowTable(sheet),
            new Stack(sheet.FlowNotes.Select(n => Parts.Line(n, notes, below: .8f * Paper.Millimetre))),
            sheet.Balances.Count == 0 ? null : new NewPage(new Stack(Parts.Heading(sheet.Labels.Balances),
                BalanceTable(sheet), new Stack(sheet.BalanceNotes.Select(n => Parts.Line(n, notes, below: .8f * Paper.Millimetre))))),
            Footer(sheet.Footer));
    }

    /// <summary>
    /// Seventeen columns in all: label 42 mm, opening 15.5 mm, twelve equal month columns, then
    /// total, plan and variance at 15.5 mm each. A fresh array is built on each call.
    /// </summary>
    static Column[] BudgetWidths() =>
    [
        new Column.Fixed(42 * Paper.Millimetre), new Column.Fixed(15.5f * Paper.Millimetre),
        .. Enumerable.Repeat((Column)new Column.Star(1), 12),
        new Column.Fixed(15.5f * Paper.Millimetre), new Column.Fixed(15.5f * Paper.Millimetre),
        new Column.Fixed(15.5f * Paper.Millimetre)
    ];

    /// <summary>
    /// Colour precedence is negative over projected: a negative projected figure is Red but still
    /// italic. Closed figures are wrapped in the ClosedFill shading.
    /// </summary>
    static Block Figure(string value, bool negative, bool closed = false, bool projected = false,
        bool bold = false)
    {
        var text = new Text([new Span(Parts.Page(value), BudgetCell with
        {
            Ink = negative ? Red : projected ? Inks.Soft : null,
            Italic = projected, Weight = bold ? Weight.SemiBold : Weight.Regular
        }, null, null, true)], Align.Right)
        { BreakWords = false };
        return closed ? new Shaded(text, ClosedFill) : text;
    }

    /// <summary>
    /// Each mark follows the label after two spaces in the quiet italic style. The text never wraps
    /// and is clipped to the column, so a long label is cut off rather than pushing the row taller.
    /// Indent is 2.6 mm per depth level.
    /// </summary>
    static Block Label(string label, int depth, IReadOnlyList<string> marks, bool bold)
    {
        var spans = new List<Span> { new(Parts.Page(label), BudgetCell with { Weight = bold ? Weight.SemiBold : Weight.Regular }, null, null, true) };
        spans.AddRange(marks.Select(m => new Span("  " + Parts.Page(m), BudgetMark, null, null, true)));
        return new Box(new Clipped(new Text(spans, Align.Left) { BreakWords = false })) { PadLeft = depth * 2.6f * Paper.Millimetre };
    }

    /// <summary>
    /// Account, Result and Net rows get a 0.8 pt rule above. Result, Net and header rows get a 0.8
    /// pt rule below; the rest get a hairline. MonthHead passes Account, so the header also gets
    /// the rule above.
    /// </summary>
    static Row BudgetRow(IReadOnlyList<Block> cells, BudgetRowKind kind, bool head = false)
    {
        var widths = BudgetWidths();
        var group = kind is BudgetRowKind.Account or BudgetRowKind.Result or BudgetRowKind.Net;
        return new Row([.. cells.Select((c, i) => (widths[i], c))])
        {
            CellPadRight = 1.4f * Paper.Millimetre, PadTop = .55f * Paper.Millimetre, PadBottom = .55f * Paper.Millimetre,
            RuleAbove = group ? new Stroke(0.8f, Inks.Text) : null,
            RuleBelow = head || kind is BudgetRowKind.Result or BudgetRowKind.Net
                ? new Stroke(0.8f, Inks.Text) : new Stroke(0.3f, Inks.Hairline)
        };
    }

    /// <summary>
    /// The small capitals line above each month marks where actuals end. With ClosedThrough 3,
    /// month 0 carries Labels.Actual, month 3 carries Labels.Planned, and months 0 to 2 are shaded.
    /// With ClosedThrough 0 only month 0 gets Planned and nothing is shaded. With ClosedThrough 12
    /// no month gets Planned, because m never reaches 12 inside the loop.
    /// </summary>
    static Row MonthHead(BudgetSheet sheet, IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        var head = BudgetCell with { Weight = Weight.SemiBold, Ink = Inks.Body };
        var cap = BudgetCell with { Size = 6.2f, Ink = Inks.Quiet, Upper = true, Tracking = .4f };
        var cells = new List<Block> { new Space(0) };
        cells.AddRange(before.Select(b => Fit(b, head)));
        // The loop reads MonthLabels[0] to [11], so twelve month labels are needed.
        for (var m = 0; m < 12; m++)
        {
            var note = m == 0 && sheet.ClosedThrough > 0 ? sheet.Labels.Actual
                : m == sheet.ClosedThrough && m < 12 ? sheet.Labels.Planned : "";
            var column = new Stack(Fit(note, cap), Fit(sheet.MonthLabels[m], head));
            cells.Add(m < sheet.ClosedThrough ? new Shaded(column, ClosedFill) : column);
        }
        // Padding to 17 matches BudgetWidths. The flow header already has 1+1+12+3 = 17 cells,
        // while the balance header has 14 and gains three empty ones.
        cells.AddRange(after.Select(a => Fit(a, head)));
        while (cells.Count < 17) cells.Add(new Space(0));
        return BudgetRow(cells, BudgetRowKind.Account, head: true);
    }

    /// <summary>
    /// Negative is indexed 0 to 11 for the months, then 12, 13 and 14 for total, plan and variance.
    /// Flow rows leave the opening column empty. Months must hold twelve values for the totals to
    /// land in their own columns.
    /// </summary>
    static Block FlowTable(BudgetSheet sheet)
    {
        var l = sheet.Labels;
        var rows = sheet.Flows.Select(row =>
        {
            var bold = row.Kind is not BudgetRowKind.Account;
            var cells = new List<Block> { Label(row.Label, row.Depth, row.Marks, bold), new Space(0) };
            cells.AddRange(row.Months.Select((v, i) => Figure(v, row.Negative[i], i < sheet.ClosedThrough, bold: bold)));
            cells.Add(Figure(row.Total, row.Negative[12], bold: bold));
            cells.Add(Figure(row.Plan, row.Negative[13], bold: bold));
            cells.Add(Figure(row.Variance, row.Negative[14], bold: bold));
            return BudgetRow(cells, row.Kind);
        }).ToList();
        return new Table(MonthHead(sheet, [l.Opening], [l.Total, l.Plan, l.Variance]), rows);
    }

    /// <summary>
    /// Here Negative is shifted by one: index 0 is the opening figure and i+1 is month i. Closed
    /// months are shaded, and later months are drawn as projected. The three trailing Space cells
    /// fill the total, plan and variance columns, which balances do not use.
    /// </summary>
    static Block BalanceTable(BudgetSheet sheet)
    {
        var rows = sheet.Balances.Select(row =>
        {
            var bold = row.Kind is not BudgetRowKind.Account;
            var cells = new List<Block>
            {
                Label(row.Label, row.Depth, row.Marks, bold),
                Figure(row.Opening, row.Negative[0], projected: sheet.OpeningProjected, bold: bold)
            };
            cells.AddRange(row.Months.Select((v, i) => Figure(v, row.Negative[i + 1], i < sheet.ClosedThrough,
                i >= sheet.ClosedThrough, bold)));
            cells.AddRange([new Space(0), new Space(0), new Space(0)]);
            return BudgetRow(cells, row.Kind);
        }).ToList();
        return new Table(MonthHead(sheet, [sheet.Labels.Opening], []), rows);
    }

    public static byte[] Retirement(RetirementSheet sheet, PdfInfo info) =>
        Paper.Pdf(RetirementBody(sheet), info, Paper.Landscape);

    public static Block RetirementBody(RetirementSheet sheet)
    {
        var heading = new Box(new Stack(
            new Text([Parts.S(sheet.Title, new TextStyle(15, Weight.SemiBold))], Align.Left) { MarginBottom = 1 * Paper.Millimetre },
            Parts.MetaLine(sheet.Meta))) { PadBottom = 2 * Paper.Millimetre, Bottom = new Stroke(1, Inks.Text), MarginBottom = 3 * Paper.Millimetre };
        var notes = new TextStyle(8f, Ink: Inks.Soft);
        // Ten years a page, so a long projection runs on over several pages rather than off the
        // right edge: the label column repeats on each page, and each page repeats the sections.
        var pages = RetirementColumnPages(sheet.YearLabels.Count, sheet.Leading, sheet.Trailing);
        // Every table is given the largest page's column count, so the year columns keep the same
        // width on each page, even on a shorter last page.
        var slots = pages.Max(p => p.Count);
        // Every column page repeats every row section. Two pages with two sections give four
        // tables, and only the very first is not wrapped in NewPage.
        return new Stack(heading,
            new Stack(pages.SelectMany((columns, n) => RetirementSections(sheet.Rows)
                .Select((rows, m) => n == 0 && m == 0 ? (Block)RetirementTable(sheet, rows, columns, slots)
                    : new NewPage(RetirementTable(sheet, rows, columns, slots))))),
            new Stack(sheet.Notes.Select(n => Parts.Line(n, notes, below: 1 * Paper.Millimetre))),
            Footer(sheet.Footer));
    }

    /// <summary>
    /// The year columns split into pages of at most <paramref name="perPage"/>, the leading
    /// columns joined to the first page and the trailing ones to the last.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> RetirementColumnPages(int count, int leading, int trailing, int perPage = RetirementYearsPerPage)
    {
        // Clamping keeps leading within count, and trailing within what leading leaves. Example:
        // count 25, leading 2, trailing 1, perPage 10. The middle years 2 to 23 chunk into 10, 10
        // and 2. Page 0 then gains 0 and 1 for 12 columns, and the last page gains 24 for 3. So a
        // page can exceed perPage.
        leading = Math.Clamp(leading, 0, count);
        trailing = Math.Clamp(trailing, 0, count - leading);
        var pages = Enumerable.Range(leading, count - leading - trailing).Chunk(perPage)
            .Select(c => c.ToList()).ToList();
        // When no middle columns remain, including count 0, one empty page is made so the leading
        // and trailing columns still have somewhere to go.
        if (pages.Count == 0) pages.Add([]);
        pages[0].InsertRange(0, Enumerable.Range(0, leading));
        pages[^1].AddRange(Enumerable.Range(count - trailing, trailing));
        return pages;
    }

    /// <summary>
    /// The rows cut into sections at each row that asks for a new page; each section is drawn
    /// as its own table.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<RetirementSheetRow>> RetirementSections(IReadOnlyList<RetirementSheetRow> rows)
    {
        // The first section starts empty. A PageBefore on the first row therefore opens no extra
        // empty section. Rows A, B (PageBefore) and C give [A] and [B, C]. No rows give one empty
        // section, so each page still draws one header-only table.
        var sections = new List<List<RetirementSheetRow>> { new() };
        foreach (var row in rows)
        {
            if (row.PageBefore && sections[^1].Count > 0) sections.Add([]);
            sections[^1].Add(row);
        }
        return sections;
    }

    /// <summary>
    /// The label column is 80 mm and the year columns share the rest equally. line pads every row
    /// with empty cells up to the full width count, so a page with fewer columns than slots keeps
    /// the same grid.
    /// </summary>
    static Table RetirementTable(RetirementSheet sheet, IReadOnlyList<RetirementSheetRow> sheetRows, IReadOnlyList<int> columns, int slots)
    {
        Column[] widths = [new Column.Fixed(80 * Paper.Millimetre), .. Enumerable.Repeat((Column)new Column.Star(1), Math.Max(slots, columns.Count))];
        var headStyle = RetirementCell with { Weight = Weight.SemiBold, Ink = Inks.Body };
        Row line(IReadOnlyList<Block> cells, RetirementSheetRowKind kind, bool head = false)
        {
            var padded = cells.Concat(Enumerable.Repeat<Block>(new Space(0), widths.Length - cells.Count));
            return new Row([.. padded.Select((c, i) => (widths[i], c))])
            {
                CellPadRight = 1.6f * Paper.Millimetre, PadTop = .7f * Paper.Millimetre, PadBottom = .7f * Paper.Millimetre,
                RuleAbove = kind is RetirementSheetRowKind.Total or RetirementSheetRowKind.Result
                    ? new Stroke(0.6f, Inks.Text) : null,
                RuleBelow = head ? new Stroke(0.8f, Inks.Text) : new Stroke(0.3f, Inks.Hairline)
            };
        }
        Block yearCell(int c) => YearFigure(sheet.YearLabels[c], headStyle);
        var rows = new List<Block> { new Space(0) };
        rows.AddRange(columns.Select(yearCell));
        var table = new Table(line(rows, RetirementSheetRowKind.Row, head: true), sheetRows
            .Select(row =>
            {
                // Total and Result rows are semi-bold with a rule above. Part rows are soft and
                // indented 4 mm.
                var group = row.Kind is RetirementSheetRowKind.Total or RetirementSheetRowKind.Result;
                var part = row.Kind == RetirementSheetRowKind.Part;
                var style = RetirementCell with
                {
                    Weight = group ? Weight.SemiBold : Weight.Regular,
                    Ink = part ? Inks.Soft : null
                };
                var label = new Box(new Text([new Span(Parts.Page(row.Label), style, null, null, false)], Align.Left))
                { PadLeft = part ? 4 * Paper.Millimetre : 0 };
                // i is the absolute year index from the page's column list, not the position on
                // the page. A row with fewer Years than the sheet shows empty cells, and Negative
                // is read at the same index.
                Block value(int i) => i >= row.Years.Count ? new Space(0)
                    : YearFigure(row.Years[i], style with { Ink = row.Negative[i] ? Red : style.Ink });
                var cells = new List<Block> { label };
                cells.AddRange(columns.Select(value));
                return line(cells, row.Kind);
            }).ToList());
        return table;
    }

    /// <summary>
    /// Right-aligned and never wrapped. Used for the budget header labels, including the empty note
    /// of months with no marker.
    /// </summary>
    static Block Fit(string text, TextStyle style) =>
        new Text([new Span(Parts.Page(text), style, null, null, true)], Align.Right) { BreakWords = false };

    // A year figure, right-aligned and never wrapped.
    static Block YearFigure(string text, TextStyle style) =>
        new Text([new Span(Parts.Page(text), style, null, null, true)], Align.Right) { BreakWords = false };
}
