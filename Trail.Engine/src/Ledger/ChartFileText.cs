using System.Globalization;
using System.Text;

namespace Trail.Engine.Ledger;

/// <summary>The language a chart file's headers and kind words are written in.</summary>
public enum ChartLanguage { En, De }

/// <summary>
/// A chart of accounts as a CSV file, one account a row: reading one (with what didn't read), planning what it
/// changes in the current chart, and writing the chart back out. Headers and kinds are English or German; the
/// delimiter is whichever of <c>;</c>, <c>,</c> or tab the header row uses.
/// </summary>
public static class ChartFile
{
    // Field key, English header, German header.
    private static readonly (string Key, string En, string De)[] Columns =
    [
        ("number", "Number", "Nummer"), ("name", "Name", "Bezeichnung"), ("kind", "Kind", "Art"),
        ("group", "Group", "Gruppe"), ("currency", "Currency", "Währung"), ("iban", "IBAN", "IBAN"),
        ("bankAccount", "Bank account", "Bankkonto"), ("opening", "Opening", "Eröffnung"),
        ("openingDate", "Opening date", "Eröffnungsdatum"), ("closed", "Closed", "Geschlossen"),
    ];

    private static readonly (AccountKind Kind, string En, string De)[] Kinds =
    [
        (AccountKind.Asset, "asset", "Aktiv"), (AccountKind.Liability, "liability", "Passiv"),
        (AccountKind.Equity, "equity", "Eigenkapital"), (AccountKind.Income, "income", "Ertrag"),
        (AccountKind.Expense, "expense", "Aufwand"),
    ];

    /// <summary>The file's text: UTF-8 (with or without its byte-order mark), else Windows Latin-1 as spreadsheets save it.</summary>
    public static string Decode(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>The text as UTF-8 with a byte-order mark, so spreadsheets read its umlauts.</summary>
    public static byte[] Encode(string text) => [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)];

    /// <summary>An account's name: its title without the number it starts with.</summary>
    public static string NameOf(Account account)
    {
        var number = account.Number.ToString(CultureInfo.InvariantCulture);
        var title = Chart.TrimJs(account.Title);
        return title.StartsWith(number + " ", StringComparison.Ordinal) ? title[(number.Length + 1)..].Trim() : title;
    }

    /// <summary>
    /// The accounts a chart file holds, in file order. A row without a number, a name or a kind (none written and
    /// none from <see cref="Chart.KindForNumber"/>), a repeated number, or a value that doesn't read is a problem
    /// instead; a file without its header or number or name column is one problem on line 0.
    /// </summary>
    public static ChartFileContent Read(string text)
    {
        var lines = text.TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var headerAt = lines.FindIndex(l => l.Trim().Length > 0);
        if (headerAt < 0) return new([], [new ChartProblem(0, "noHeader")]);

        var delimiter = new[] { ';', '\t', ',' }.MaxBy(d => lines[headerAt].Count(c => c == d));
        var header = Statement.SplitCsvLine(lines[headerAt], delimiter);
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var c = 0; c < header.Count; c++)
            if (Columns.FirstOrDefault(k => Same(k.En, header[c]) || Same(k.De, header[c])) is { Key: { } key })
                at.TryAdd(key, c);
        if (at.Count == 0) return new([], [new ChartProblem(0, "noHeader")]);
        if (!at.ContainsKey("number")) return new([], [new ChartProblem(0, "noNumberColumn")]);
        if (!at.ContainsKey("name")) return new([], [new ChartProblem(0, "noNameColumn")]);

        var read = new List<ChartLine>();
        var problems = new List<ChartProblem>();
        var seen = new HashSet<int>();
        for (var i = headerAt + 1; i < lines.Count; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            var line = i + 1;
            var cells = Statement.SplitCsvLine(lines[i], delimiter);
            string? Cell(string key) =>
                at.TryGetValue(key, out var c) && c < cells.Count && Chart.TrimJs(cells[c]) is { Length: > 0 } value ? value : null;

            var numberText = Cell("number") ?? "";
            if (!int.TryParse(numberText, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            { problems.Add(new ChartProblem(line, "badNumber", numberText)); continue; }
            var numberWord = number.ToString(CultureInfo.InvariantCulture);
            if (Cell("name") is not { } name) { problems.Add(new ChartProblem(line, "noName", numberWord)); continue; }
            AccountKind kind;
            if (Cell("kind") is { } word)
            {
                if (KindOf(word) is not { } written) { problems.Add(new ChartProblem(line, "badKind", word)); continue; }
                kind = written;
            }
            else if (Chart.KindForNumber(number) is { } ranged) kind = ranged;
            else { problems.Add(new ChartProblem(line, "noKind", numberWord)); continue; }

            var currency = Cell("currency")?.ToUpperInvariant();
            if (currency is not null && (currency.Length != 3 || !currency.All(char.IsAsciiLetter)))
            { problems.Add(new ChartProblem(line, "badCurrency", currency)); continue; }
            decimal? opening = null;
            if (Cell("opening") is { } amount)
            {
                if (Statement.ParseStatementAmount(amount) is not { } value) { problems.Add(new ChartProblem(line, "badAmount", amount)); continue; }
                opening = value;
            }
            if (DayOf(Cell("openingDate"), out var openingDate) is { } badOpening) { problems.Add(new ChartProblem(line, "badDate", badOpening)); continue; }
            if (DayOf(Cell("closed"), out var closed) is { } badClosed) { problems.Add(new ChartProblem(line, "badDate", badClosed)); continue; }
            if (!seen.Add(number)) { problems.Add(new ChartProblem(line, "duplicate", numberWord)); continue; }

            read.Add(new ChartLine(line, number, name, kind, Cell("group"), currency, Cell("iban"), Cell("bankAccount"),
                opening, openingDate, closed));
        }
        return new(read, problems);
    }

    /// <summary>
    /// What each line does to the chart: a number the chart lacks is new; one of another kind is a conflict and
    /// is left alone; otherwise the fields the line names and that differ are changed, and none is the same.
    /// An opening on an account that holds no balance (income, expense, equity) is ignored and noted.
    /// </summary>
    public static IReadOnlyList<ChartChange> Plan(IReadOnlyList<ChartLine> lines, IReadOnlyList<Account> accounts)
    {
        var byNumber = Chart.AccountsByNumber(accounts);
        var changes = new List<ChartChange>();
        foreach (var line in lines)
        {
            var holds = line.Kind is AccountKind.Asset or AccountKind.Liability;
            var note = line.Opening is not null && !holds ? "openingIgnored" : null;
            var title = line.Number.ToString(CultureInfo.InvariantCulture) + " " + line.Name;
            if (!byNumber.TryGetValue(line.Number, out var existing))
            {
                var fresh = new Dictionary<string, object?>
                {
                    ["number"] = line.Number,
                    ["title"] = title,
                    ["kind"] = line.Kind.ToString().ToLowerInvariant(),
                    ["group"] = line.Group ?? "",
                };
                if (line.Currency is not null) fresh["currency"] = line.Currency;
                if (line.Iban is not null) fresh["iban"] = line.Iban;
                if (line.BankAccount is not null) fresh["bankAccount"] = line.BankAccount;
                if (holds && line.Opening is { } opening and not 0m)
                {
                    fresh["opening"] = opening;
                    if (line.OpeningDate is not null) fresh["openingDate"] = line.OpeningDate;
                }
                if (line.Closed is not null) fresh["closed"] = line.Closed;
                changes.Add(new ChartChange(line, null, ChartChangeKind.New, fresh, note));
                continue;
            }
            if (existing.Kind != line.Kind)
            {
                changes.Add(new ChartChange(line, existing, ChartChangeKind.KindConflict, new Dictionary<string, object?>(), note));
                continue;
            }
            var fields = new Dictionary<string, object?>();
            if (line.Name != NameOf(existing)) fields["title"] = title;
            if (line.Group is not null && line.Group != existing.Group) fields["group"] = line.Group;
            if (line.Currency is not null && line.Currency != existing.Currency) fields["currency"] = line.Currency;
            if (line.Iban is not null && line.Iban != existing.Iban) fields["iban"] = line.Iban;
            if (line.BankAccount is not null && line.BankAccount != existing.BankAccount) fields["bankAccount"] = line.BankAccount;
            if (holds && line.Opening is { } changed && changed != existing.Opening) fields["opening"] = changed;
            if (holds && line.OpeningDate is not null && line.OpeningDate != existing.OpeningDate) fields["openingDate"] = line.OpeningDate;
            if (line.Closed is not null && line.Closed != existing.Closed) fields["closed"] = line.Closed;
            changes.Add(new ChartChange(line, existing, fields.Count > 0 ? ChartChangeKind.Changed : ChartChangeKind.Same, fields, note));
        }
        return changes;
    }

    /// <summary>The chart as a file in <paramref name="language"/>, accounts by number.</summary>
    public static string Write(IEnumerable<Account> accounts, ChartLanguage language)
    {
        var delimiter = language == ChartLanguage.De ? ';' : ',';
        var text = new StringBuilder();
        text.Append(string.Join(delimiter, Columns.Select(c => Quote(language == ChartLanguage.De ? c.De : c.En, delimiter)))).Append("\r\n");
        foreach (var account in accounts.OrderBy(a => a.Number))
        {
            var holds = account.Kind is AccountKind.Asset or AccountKind.Liability;
            string?[] cells =
            [
                account.Number.ToString(CultureInfo.InvariantCulture), NameOf(account), KindWord(account.Kind, language),
                account.Group, account.Currency, account.Iban, account.BankAccount,
                holds && account.Opening != 0m ? account.Opening.ToString("0.00", CultureInfo.InvariantCulture) : null,
                holds ? account.OpeningDate : null, account.Closed,
            ];
            text.Append(string.Join(delimiter, cells.Select(c => Quote(c ?? "", delimiter)))).Append("\r\n");
        }
        return text.ToString();
    }

    /// <summary>A kind as the file writes it.</summary>
    public static string KindWord(AccountKind kind, ChartLanguage language) =>
        Kinds.First(k => k.Kind == kind) is var (_, en, de) && language == ChartLanguage.De ? de : en;

    private static AccountKind? KindOf(string word) =>
        Kinds.FirstOrDefault(k => Same(k.En, word) || Same(k.De, word) || Same(k.Kind.ToString(), word)) is { En: not null } found
            ? found.Kind : null;

    /// <summary>Null when the cell is blank or a day (<c>yyyy-MM-dd</c> or <c>dd.MM.yyyy</c>, given back as ISO); the cell when it is neither.</summary>
    private static string? DayOf(string? cell, out string? day)
    {
        day = null;
        if (cell is null) return null;
        if (DateOnly.TryParseExact(cell, ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            day = IsoDays.Format(parsed);
            return null;
        }
        return cell;
    }

    private static bool Same(string a, string b) => string.Equals(Chart.TrimJs(a), Chart.TrimJs(b), StringComparison.OrdinalIgnoreCase);

    private static string Quote(string cell, char delimiter) =>
        cell.IndexOfAny([delimiter, '"', '\r', '\n']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
}

/// <summary>The built-in chart a household starts from.</summary>
public static class ChartTemplates
{
    // Number, kind, English name and group, German name and group.
    private static readonly (int Number, AccountKind Kind, string En, string EnGroup, string De, string DeGroup)[] Accounts =
    [
        (1000, AccountKind.Asset, "Cash", "Liquid funds", "Bargeld", "Flüssige Mittel"),
        (1020, AccountKind.Asset, "Bank account", "Liquid funds", "Bankkonto", "Flüssige Mittel"),
        (1060, AccountKind.Asset, "Savings account", "Liquid funds", "Sparkonto", "Flüssige Mittel"),
        (1400, AccountKind.Asset, "Securities", "Investments", "Wertschriften", "Anlagen"),
        (1500, AccountKind.Asset, "Pillar 3a", "Pension", "Säule 3a", "Vorsorge"),
        (2000, AccountKind.Liability, "Credit card", "Short-term debt", "Kreditkarte", "Kurzfristige Schulden"),
        (2400, AccountKind.Liability, "Mortgage", "Long-term debt", "Hypothek", "Langfristige Schulden"),
        (2800, AccountKind.Equity, "Equity", "Equity", "Eigenkapital", "Eigenkapital"),
        (3000, AccountKind.Income, "Salary", "Work", "Lohn", "Arbeit"),
        (3400, AccountKind.Income, "Other income", "Other", "Übrige Erträge", "Übrige"),
        (4000, AccountKind.Expense, "Groceries", "Household", "Lebensmittel", "Haushalt"),
        (4100, AccountKind.Expense, "Rent", "Housing", "Miete", "Wohnen"),
        (4150, AccountKind.Expense, "Utilities", "Housing", "Nebenkosten", "Wohnen"),
        (4200, AccountKind.Expense, "Insurance", "Insurance", "Versicherungen", "Versicherungen"),
        (4300, AccountKind.Expense, "Health", "Health", "Gesundheit", "Gesundheit"),
        (4400, AccountKind.Expense, "Transport", "Transport", "Verkehr", "Verkehr"),
        (4500, AccountKind.Expense, "Leisure", "Leisure", "Freizeit", "Freizeit"),
        (4600, AccountKind.Expense, "Taxes", "Taxes", "Steuern", "Steuern"),
        (4900, AccountKind.Expense, "Other expenses", "Other", "Übriger Aufwand", "Übrige"),
    ];

    /// <summary>The household chart as a file in <paramref name="language"/>.</summary>
    public static string Household(ChartLanguage language) => ChartFile.Write(
        Accounts.Select(a => new Account
        {
            Number = a.Number,
            Title = $"{a.Number} {(language == ChartLanguage.De ? a.De : a.En)}",
            Kind = a.Kind,
            Group = language == ChartLanguage.De ? a.DeGroup : a.EnGroup,
            Currency = "CHF",
        }), language);

    /// <summary>The name the template is saved under.</summary>
    public static string FileName(ChartLanguage language) => language == ChartLanguage.De ? "kontenplan.csv" : "chart-of-accounts.csv";
}
