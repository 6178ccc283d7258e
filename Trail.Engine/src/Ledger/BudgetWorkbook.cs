/*
 * Converts budget books between held AccountBudget values and an .xlsx workbook, in both
 * directions. From builds a BudgetBook from budgets, and Write lays that book out as a settings
 * sheet followed by one sheet per year. Read parses such sheets back, finding columns by header
 * text in either language rather than by position, and pairs each year sheet with the settings row
 * for the same year. Rows that don't read become BudgetSkip entries carrying their 1-based sheet
 * row, so one bad row never fails the whole import.
 */
using System.Globalization;
using Trail.Engine.Text;

namespace Trail.Engine.Ledger;

/// <summary>
/// The budget books as a workbook: a "Budgets" sheet with one settings row per year (year, currency,
/// via), and one sheet per year named after it, one row per budget line. The columns a year's sheet
/// carries are the fields (and override months) an import takes from it; headers are English or German.
/// </summary>
public static class BudgetWorkbook
{
    /// <summary>Every field of a budget line a sheet can carry.</summary>
    public static readonly IReadOnlySet<string> AllFields = new HashSet<string>(StringComparer.Ordinal)
        { "amount", "rhythm", "startMonth", "fromMonth", "toMonth", "via", "note", "overrides" };

    /// <summary>Every month of the year, 1 to 12.</summary>
    public static readonly IReadOnlySet<int> AllMonths = Enumerable.Range(1, 12).ToHashSet();

    /// <summary>
    /// When reading, this name is matched ignoring case and surrounding spaces, so a sheet named
    /// "budgets" also counts as the settings sheet.
    /// </summary>
    private const string SettingsSheet = "Budgets";

    // Column key, English header, German header.
    private static readonly (string Key, string En, string De)[] Columns =
    [
        ("account", "Account", "Konto"), ("name", "Name", "Bezeichnung"), ("amount", "Amount", "Betrag"),
        ("rhythm", "Rhythm", "Rhythmus"), ("startMonth", "Start month", "Startmonat"), ("fromMonth", "From", "Von"),
        ("toMonth", "To", "Bis"), ("via", "Via", "Via"), ("note", "Note", "Notiz"),
    ];

    /// <summary>
    /// Month headers in column order. Read searches the English and then the German list as one
    /// list of 24 names, so the name at index m stands for month m % 12 + 1.
    /// </summary>
    private static readonly string[] MonthsEn = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
    /// <summary>
    /// Only Mär, Mai, Okt and Dez differ from the English names. For a shared name, FindIndex
    /// returns the English position, which gives the same month.
    /// </summary>
    private static readonly string[] MonthsDe = ["Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez"];

    /// <summary>
    /// Read requires only the year column. A missing currency or via column is recorded through
    /// HasCurrency and HasVia.
    /// </summary>
    private static readonly (string Key, string En, string De)[] Settings =
        [("year", "Year", "Jahr"), ("currency", "Currency", "Währung"), ("via", "Via", "Via")];

    /// <summary>The held budgets as a book: one year per budget that names its year, every field and month carried.</summary>
    public static BudgetBook From(IEnumerable<AccountBudget> budgets) =>
        new([.. budgets
            .Select(budget => (Year: Budget.BudgetYearOf(budget), Budget: budget))
            .Where(b => b.Year is not null)
            .OrderBy(b => b.Year)
            .Select(b => new BookYear(b.Year!.Value, b.Year.Value.ToString(CultureInfo.InvariantCulture),
                [.. b.Budget.Lines.Select((line, i) => new BookLine(line, i + 2))])
            {
                // Budgets whose year BudgetYearOf can't give are dropped, and the rest are sorted
                // by year. Line row numbers start at 2 because row 1 of each year sheet is the
                // header. Currency and Via are copied from the budget, even when null.
                Currency = b.Budget.Currency, Via = b.Budget.Via, HasCurrency = true, HasVia = true,
            })]);

    /// <summary>The book as an .xlsx file; <paramref name="name"/> gives an account's title for the name column.</summary>
    public static byte[] Write(BudgetBook book, bool german, Func<int, string?> name)
    {
        // Picks the English or German text for a column; Write emits only headers that Read
        // matches back.
        string Header((string Key, string En, string De) column) => german ? column.De : column.En;
        var months = german ? MonthsDe : MonthsEn;
        // The settings sheet always comes first: a header row, then one row per year in book order
        // with year, currency and via.
        var sheets = new List<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)>
        {
            (SettingsSheet, [
                [.. Settings.Select(Header)],
                .. book.Years.Select(y => (IReadOnlyList<object?>)[y.Year, y.Currency, y.Via]),
            ]),
        };
        foreach (var year in book.Years)
        {
            // The header row holds the nine columns in Columns order, then the twelve month names;
            // the data rows below must keep that same order.
            List<IReadOnlyList<object?>> rows = [[.. Columns.Select(Header), .. months]];
            // The name cell comes from the caller's function, and Read never reads it back. Rhythm
            // is written lowercased, and Read parses it ignoring case. A month with no override
            // stays an empty cell: an override only for March fills the third month column and
            // leaves the other eleven null.
            foreach (var line in year.Lines.Select(l => l.Line))
                rows.Add([
                    line.Account, name(line.Account), line.Amount, Word(line.Rhythm), line.StartMonth, line.FromMonth,
                    line.ToMonth, line.Via, line.Note,
                    .. Enumerable.Range(1, 12).Select(m => line.Overrides.TryGetValue(m, out var v) ? (object?)v : null),
                ]);
            // Each sheet is named by the year's Sheet; From sets that to the year in invariant
            // digits, so 2025 becomes "2025".
            sheets.Add((year.Sheet, rows));
        }
        return Xlsx.Write(sheets);
    }

    /// <summary>
    /// The book a workbook's sheets hold: every sheet named after a year, with the settings the "Budgets" sheet
    /// gives that year. Rows that can't be read are skipped and reported; null when no sheet is a budget year.
    /// </summary>
    public static BudgetBook? Read(IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> sheets)
    {
        var skipped = new List<BudgetSkip>();
        // Per year: the 1-based row it came from, its currency and via, and whether the header had
        // a currency or a via column at all.
        var settings = new Dictionary<int, (int Row, string? Currency, int? Via, bool HasCurrency, bool HasVia)>();
        // Every sheet named Budgets is read. When there are several, the first row seen for a year
        // wins, because of TryAdd below.
        foreach (var (sheetName, rows) in sheets.Where(s => Same(s.Name, SettingsSheet)))
        {
            if (rows.Count == 0) continue;
            // The settings header is matched against an empty list of month names, so month
            // columns on this sheet are ignored.
            var at = HeaderOf(rows[0], Settings, []).Fields;
            // Without a year column no row can be placed, so the whole sheet is reported once at
            // row 1 and skipped.
            if (!at.TryGetValue("year", out var yearColumn))
            {
                skipped.Add(new BudgetSkip(sheetName, 1, BudgetTrouble.WorkbookMalformed));
                continue;
            }
            for (var r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // Rows with no text in any cell are skipped without a report.
                if (row.All(cell => Xlsx.Text(cell) is null)) continue;
                // A missing column, or a row shorter than the header, reads as null instead of
                // going out of range.
                object? Cell(string key) => at.TryGetValue(key, out var c) && c < row.Count ? row[c] : null;
                var via = Whole(Cell("via"));
                // A row fails when its year is not a whole number from 1000 to 9999, or when via
                // holds text that isn't a whole number. An empty via is accepted and stays null.
                if (YearOf(Cell("year")) is not { } year || (Xlsx.Text(Cell("via")) is not null && via is null))
                {
                    skipped.Add(new BudgetSkip(sheetName, r + 1, BudgetTrouble.WorkbookMalformed));
                    continue;
                }
                // Currency is uppercased, so "eur" is stored as "EUR".
                settings.TryAdd(year, (r + 1, Xlsx.Text(Cell("currency"))?.ToUpperInvariant(), via,
                    at.ContainsKey("currency"), at.ContainsKey("via")));
            }
        }

        var years = new List<BookYear>();
        // Every sheet is scanned, but only sheets whose name reads as a year count. A second sheet
        // for a year already taken is passed over without a report.
        foreach (var (sheetName, rows) in sheets)
        {
            if (YearOf(sheetName) is not { } year || years.Any(y => y.Year == year)) continue;
            // An empty sheet gets no columns and therefore fails the account check below.
            var (at, months) = rows.Count == 0 ? ([], []) : HeaderOf(rows[0], Columns, [.. MonthsEn, .. MonthsDe]);
            if (!at.ContainsKey("account"))
            {
                skipped.Add(new BudgetSkip(sheetName, 1, BudgetTrouble.WorkbookMalformed));
                continue;
            }
            var lines = new List<BookLine>();
            for (var r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                if (row.All(cell => Xlsx.Text(cell) is null)) continue;
                object? Cell(string key) => at.TryGetValue(key, out var c) && c < row.Count ? row[c] : null;
                // A readable row keeps its 1-based row number in BookLine; an unreadable one
                // becomes a LineNotRecognised skip at that same row.
                if (ReadLine(Cell, row, months) is { } line) lines.Add(new BookLine(line, r + 1));
                else skipped.Add(new BudgetSkip(sheetName, r + 1, BudgetTrouble.LineNotRecognised));
            }
            // Fields keeps only keys in AllFields, which excludes account and name. "overrides" is
            // added when the header has any month column.
            var fields = at.Keys.Where(AllFields.Contains).ToHashSet();
            if (months.Count > 0) fields.Add("overrides");
            // A year with no settings row gets the default tuple: SettingsRow 0, null currency and
            // via, and both Has flags false.
            var set = settings.GetValueOrDefault(year);
            years.Add(new BookYear(year, sheetName, lines)
            {
                Currency = set.Currency, Via = set.Via, HasCurrency = set.HasCurrency, HasVia = set.HasVia,
                SettingsRow = set.Row, Fields = fields, Months = months.Keys.ToHashSet(),
            });
        }
        // Years come out sorted by year whatever the sheet order. When no sheet is a year, the
        // result is null.
        return years.Count == 0 ? null : new BudgetBook([.. years.OrderBy(y => y.Year)]) { Skipped = skipped };
    }

    /// <summary>One row as a budget line; null when its account, amount, rhythm or a month does not read.</summary>
    private static AccountBudgetLine? ReadLine(Func<string, object?> cell, IReadOnlyList<object?> row, IReadOnlyDictionary<int, int> months)
    {
        // The account cell must hold a whole number; otherwise the row is not a line.
        if (Whole(cell("account")) is not { } account) return null;
        var amount = Number(cell("amount"));
        // A blank amount counts as 0, but text that doesn't read as a number rejects the row.
        if (Xlsx.Text(cell("amount")) is not null && amount is null) return null;
        var rhythm = BudgetRhythm.Monthly;
        // A blank rhythm defaults to Monthly. Any other text must parse as a BudgetRhythm,
        // ignoring case, so "MONTHLY" is accepted.
        if (Xlsx.Text(cell("rhythm")) is { } word && !Enum.TryParse(word, ignoreCase: true, out rhythm)) return null;
        // Blank gives null and is accepted. Text that isn't a whole number, such as "2.5", or a
        // number outside 1 to 12, such as 13 or 0, sets bad.
        int? Month(string key, out bool bad)
        {
            var value = Whole(cell(key));
            bad = (Xlsx.Text(cell(key)) is not null && value is null) || value is < 1 or > 12;
            return value;
        }
        var start = Month("startMonth", out var badStart);
        var from = Month("fromMonth", out var badFrom);
        var to = Month("toMonth", out var badTo);
        var via = Whole(cell("via"));
        // One bad month or a non-numeric via rejects the whole row, not just that cell.
        if (badStart || badFrom || badTo || (Xlsx.Text(cell("via")) is not null && via is null)) return null;
        var overrides = new Dictionary<int, decimal>();
        // An empty month cell means no override, but a single unreadable figure rejects the line.
        // Readable figures go through Balances.RoundCents before they are kept.
        foreach (var (month, column) in months)
        {
            var value = column < row.Count ? row[column] : null;
            if (Xlsx.Text(value) is null) continue;
            if (Number(value) is not { } figure) return null;
            overrides[month] = Balances.RoundCents(figure);
        }
        // Note defaults to an empty string, and the amount goes through the same
        // Balances.RoundCents as the overrides.
        return new AccountBudgetLine
        {
            Account = account, Amount = Balances.RoundCents(amount ?? 0m), Rhythm = rhythm,
            StartMonth = start, FromMonth = from, ToMonth = to, Via = via,
            Note = Xlsx.Text(cell("note")) ?? "", Overrides = overrides,
        };
    }

    /// <summary>Where each known column and each month column stands in a header row.</summary>
    private static (Dictionary<string, int> Fields, Dictionary<int, int> Months) HeaderOf(
        IReadOnlyList<object?> header, (string Key, string En, string De)[] columns, string[] months)
    {
        // Both maps keep the first column found for a header; a repeated header is ignored because
        // of TryAdd.
        var fields = new Dictionary<string, int>(StringComparer.Ordinal);
        var found = new Dictionary<int, int>();
        for (var c = 0; c < header.Count; c++)
        {
            if (Xlsx.Text(header[c]) is not { } text) continue;
            // Known columns are tried before month names, so a field header is never taken as a
            // month. A month name at index m maps to m % 12 + 1: "Okt" at index 21 gives 21 % 12 +
            // 1 = 10.
            if (columns.FirstOrDefault(k => Same(k.En, text) || Same(k.De, text)) is { Key: { } key }) fields.TryAdd(key, c);
            else if (Array.FindIndex(months, m => Same(m, text)) is >= 0 and var m) found.TryAdd(m % 12 + 1, c);
        }
        return (fields, found);
    }

    /// <summary>
    /// Trims both sides and compares by ordinal rules ignoring case, so " KONTO " matches Konto.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the enum member name in lowercase.
    /// </summary>
    private static string Word(BudgetRhythm rhythm) => rhythm.ToString().ToLowerInvariant();

    /// <summary>
    /// Only whole numbers from 1000 to 9999 count as years, so names like "12" or "2024.5" are not
    /// years.
    /// </summary>
    private static int? YearOf(object? cell) => Whole(cell) is { } year and >= 1000 and <= 9999 ? year : null;

    /// <summary>
    /// Cells that are already double, decimal or int are used directly. Anything else is parsed
    /// from its text with invariant culture and NumberStyles.Number, so "1,250.50" reads as
    /// 1250.50.
    /// </summary>
    private static decimal? Number(object? cell) => cell switch
    {
        double d when double.IsFinite(d) => (decimal)d,
        decimal m => m,
        int i => i,
        _ => decimal.TryParse(Xlsx.Text(cell), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null,
    };

    /// <summary>
    /// Whole numbers within int range only: 12.0 gives 12, while 12.5 gives null.
    /// </summary>
    private static int? Whole(object? cell) =>
        Number(cell) is { } value && value == decimal.Truncate(value) && value is >= int.MinValue and <= int.MaxValue ? (int)value : null;
}
