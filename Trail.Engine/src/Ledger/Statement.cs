using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Trail.Engine.Ledger;

/// <summary>
/// Reading a bank's own statement export: a <see cref="StatementProfile"/> names the columns the bank uses.
/// </summary>
public static partial class Statement
{
    /// <summary>
    /// A Swiss e-banking CSV export: <c>;</c>-delimited, with separate debit and credit columns and no currency
    /// column, so the currency is read from the header. It lists its records newest first.
    /// </summary>
    public static readonly StatementProfile SwissEbankingProfile = new()
    {
        Id = "swiss-ebanking",
        Name = "Swiss e-banking (CSV)",
        Delimiter = ';',
        HeaderRows = 1,
        Columns = new StatementColumns
        {
            Date = 0, ValueDate = 1, Text = 2,
            Debit = 3, Credit = 4, Amount = -1, Fee = -1, Balance = 5,
            Currency = -1, Status = -1,
        },
        DateFormat = StatementDateFormat.DayMonthYearDotted,
        Currency = null,
        CurrencyInHeader = 5,
        NewestFirst = true,
        StatusAccepts = [],
        Strip =
        [
            @"^\s*Belastung e-banking\s*/?\s*",
            @"^\s*Zahlungseingang\s*/?\s*",
            @"^\s*Zahlungsauftrag e-banking\s*",
            @"\(Anzahl Buchungen:\s*\d+\s*/?\s*",
            @"Ref\.-Nr\.\s*\d+\s*",
            @"\)\s*$",
        ],
    };

    /// A card account's own CSV: <c>,</c>-delimited, with one signed amount column, a fee column, a currency
    /// column and a status column.
    public static readonly StatementProfile CardAccountProfile = new()
    {
        Id = "card-account",
        Name = "Card account (CSV)",
        Delimiter = ',',
        HeaderRows = 1,
        Columns = new StatementColumns
        {
            Date = 3, ValueDate = 2, Text = 4,
            Debit = -1, Credit = -1, Amount = 5, Fee = 6, Balance = 9,
            Currency = 7, Status = 8,
        },
        DateFormat = StatementDateFormat.YearMonthDay,
        Currency = null,
        CurrencyInHeader = -1,
        NewestFirst = false,
        StatusAccepts = ["ABGESCHLOSSEN", "COMPLETED"],
        Strip = [],
    };

    /// <summary>Every built-in statement format. A caller may supply its own profile as well.</summary>
    public static IReadOnlyList<StatementProfile> Profiles { get; } = [SwissEbankingProfile, CardAccountProfile];

    /// <summary>The built-in format with <paramref name="id"/>, or none.</summary>
    public static StatementProfile? ProfileById(string id) => Profiles.FirstOrDefault(profile => profile.Id == id);

    private const RegexOptions Loose = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    [GeneratedRegex(@"Anzahl Buchungen:\s*([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Batch();

    [GeneratedRegex(@"(?:Uebertrag|Übertrag)\s+(von|auf)\s+([0-9.-]+)\s+(.+?)\s*(?:/\s*Ref|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TransferPattern();

    [GeneratedRegex(@"Ref\.-Nr\.\s*([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferencePattern();

    // ECMAScript keeps \b to ASCII word characters.
    [GeneratedRegex(@"\b([A-Z]{3})\b", RegexOptions.ECMAScript)]
    private static partial Regex CurrencyCode();

    /// Imported text runs to any newline form.
    [GeneratedRegex("\r?\n")]
    private static partial Regex LineBreak();

    /// Runs of whitespace in the text column, cut down to single spaces.
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex RunOfSpace();

    /// Apostrophes (the Swiss thousands mark — straight or curved) and spaces of every kind.
    [GeneratedRegex(@"['’\s]")]
    private static partial Regex ThousandsAndSpace();

    /// Letters: the currency glyphs a value carries.
    [GeneratedRegex("[A-Za-z]")]
    private static partial Regex Letter();

    /// A number with at most one decimal point.
    [GeneratedRegex(@"^[+-]?[0-9]+(\.[0-9]+)?$")]
    private static partial Regex PlainNumber();

    /// The gap between a date and the time of day.
    [GeneratedRegex("[ T]")]
    private static partial Regex DateTimeSeparator();

    /// The separators a date can be written with.
    [GeneratedRegex("[./-]")]
    private static partial Regex DatePartSeparator();

    /// One numeric date component.
    [GeneratedRegex("^[0-9]+$")]
    private static partial Regex Digits();

    /// Where the payee's text ends: where "Mitteilung:" or "Ursprünglicher Auftraggeber:" begins.
    [GeneratedRegex(@"\s*(Mitteilung:|Urspr(ü|ue)nglicher Auftraggeber:)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CounterpartyEnds();

    /// <summary>
    /// Splits one CSV line on <paramref name="delimiter"/>: a quoted field may contain the delimiter, and a
    /// doubled double quote inside one is one quote.
    /// </summary>
    public static IReadOnlyList<string> SplitCsvLine(string line, char delimiter)
    {
        var fields = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cell.Append(c);
                }

                continue;
            }

            if (c == '"') { inQuotes = true; continue; }
            if (c == delimiter) { fields.Add(cell.ToString()); cell.Clear(); continue; }
            cell.Append(c);
        }

        fields.Add(cell.ToString());
        return fields;
    }

    /// <summary>
    /// Turns an amount as a bank writes it — "1'234.56 CHF", "-5,00", a bare number, or nonsense — into a number
    /// rounded to cents; null when it makes none.
    /// The last separator marks the decimal point (a statement may write "1,234.56" as well as "1.234,56"); the
    /// other is its digit-grouping.
    /// </summary>
    public static decimal? ParseStatementAmount(string text)
    {
        // Apostrophes, spaces and letters go first, so "1'234.56 CHF" becomes "1234.56" and
        // "-5,00" stays "-5,00" for the separator check below.
        var compact = Letter().Replace(ThousandsAndSpace().Replace(text, ""), "").Trim();
        if (compact == "") return null;

        var number = compact;
        // A comma after the last dot is the decimal mark: "1.234,56" drops its dots to "1234,56",
        // then that comma turns into a point, giving 1234.56.
        if (number.LastIndexOf(',') is var comma && comma >= 0 && comma > number.LastIndexOf('.'))
        {
            number = number.Replace(".", "");
            var sep = number.IndexOf(',');
            // The first comma is the one replaced. With several commas and no dot, "1,234,56"
            // becomes "1.234,56", which the plain-number check refuses, so the result is null.
            number = number[..sep] + "." + number[(sep + 1)..];
        }
        else
        {
            // Otherwise commas are digit grouping: "1,234.56" reads as 1234.56 and "1,234" as
            // 1234.
            number = number.Replace(",", "");
        }

        // Anything left beyond sign, digits and one point, such as a stray "+-" or a second point,
        // reads as no amount instead of a guess.
        if (!PlainNumber().IsMatch(number)) return null;
        return decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            ? Balances.RoundCents(value)
            : null;
    }

    /// <summary>
    /// A date a bank's export wrote, in its own <paramref name="format"/>, as a calendar date
    /// "YYYY-MM-DD". The export may write the time of day after the date — "21.06.2026 07:15:14" — so this
    /// keeps the part before it.
    ///
    /// The components are range-checked against the calendar, so an off-calendar day reads as none.
    /// </summary>
    public static string? ParseStatementDate(string text, StatementDateFormat format)
    {
        var head = DateTimeSeparator().Split(text.Trim())[0].Trim();
        var part = DatePartSeparator().Split(head).Select(s => s.Trim()).ToArray();
        // Exactly three all-digit parts are required, so "2026-06" or "21.Jun.2026" read as no
        // date.
        if (part.Length != 3 || part.Any(s => !Digits().IsMatch(s))) return null;

        // Digits alone can still overflow a long, so a very long run of digits reads as no date.
        if (!long.TryParse(part[0], out var first) || !long.TryParse(part[1], out var second) || !long.TryParse(part[2], out var third)) return null;

        long year;
        long month;
        long day;
        switch (format)
        {
            case StatementDateFormat.YearMonthDay: (year, month, day) = (first, second, third); break;
            case StatementDateFormat.MonthDayYear: (year, month, day) = (third, first, second); break;
            // Both day-first formats, dotted or not, take this branch because their order is the
            // same.
            default: (day, month, year) = (first, second, third); break;
        }

        // Two-digit years are taken as this century: "21.06.26" gives 2026-06-21.
        if (year < 100) year += 2000;
        if (month is < 1 or > 12 || day is < 1 or > 31) return null;

        // Years past 275760 are refused.
        if (year > 275760) return null;

        // This catches days such as 31 April and 29 February outside leap years, which pass the 1
        // to 31 check above.
        if (day > DaysInMonth(year, (int)month)) return null;

        return $"{year}-{month:00}-{day:00}";
    }

    private static int DaysInMonth(long year, int month)
    {
        // Gregorian rule: 2024 and 2000 are leap years, 1900 is not.
        var leap = year % 4 == 0 && year % 100 != 0 || year % 400 == 0;
        return month switch
        {
            2 => leap ? 29 : 28,
            4 or 6 or 9 or 11 => 30,
            _ => 31,
        };
    }

    /// <param name="text">The export, decoded.</param>
    /// <param name="profile">What its columns are called.</param>
    public static ParsedStatement ParseStatement(string text, StatementProfile profile)
    {
        // A byte-order mark would hide in the first cell of the header, and the first data row with it.
        if (text.StartsWith('\uFEFF')) text = text[1..];

        // The e-banking export is authored on Windows: its lines end in "\r\n".
        var lines = LineBreak().Split(text);
        // Only the header rows are searched for a currency; the profile's fixed currency applies
        // when they name none.
        var currency = CurrencyFromHeader(lines.Take(profile.HeaderRows).ToList(), profile) ?? profile.Currency;

        var rows = new List<BankStatementRow>();
        var problems = new List<StatementProblem>();
        for (var i = profile.HeaderRows; i < lines.Length; i++)
        {
            var raw = lines[i];
            // Skipped lines still advance the index, so the line numbers of later rows and
            // problems stay those of the export.
            if (raw.Trim() == "") continue; // blank line (and a final empty element after a trailing "\r\n")

            // The line number counts from 1 and includes header rows, so the first data row under
            // one header is line 2.
            var line = i + 1;
            var fields = SplitCsvLine(raw, profile.Delimiter);
            // A column of -1 or past the row's end reads as empty, never as an error.
            string At(int column) => column >= 0 && column < fields.Count ? fields[column].Trim() : "";

            var status = NullIfEmpty(At(profile.Columns.Status));
            var accepted = IsAccepted(status, profile);

            var valueDate = ParseStatementDate(At(profile.Columns.ValueDate), profile.DateFormat);
            var date = ParseStatementDate(At(profile.Columns.Date), profile.DateFormat);
            // Only a row that is not accepted and has an empty date cell falls back to its value
            // date. A date cell that is present but unreadable is still reported.
            if (date is null && !accepted && At(profile.Columns.Date) == "") date = valueDate;
            if (date is null)
            {
                problems.Add(new StatementProblem(line, raw, StatementProblemReason.NoDate));
                continue;
            }

            // A row whose amount reads as no number is reported, not imported.
            var amount = SignedAmount(At, profile.Columns);
            // A row that has no readable amount is reported, while an unreadable balance only
            // leaves Balance null.
            if (amount is null) { problems.Add(new StatementProblem(line, raw, StatementProblemReason.NoAmount)); continue; }

            // Reference, batch count and transfer are all read from the uncleaned text, because
            // the profile's strip patterns remove those markers from the cleaned text.
            var rawText = At(profile.Columns.Text);
            var reference = ReferencePattern().Match(rawText);

            rows.Add(new BankStatementRow
            {
                Line = line,
                Date = date,
                ValueDate = valueDate,
                Text = CleanText(rawText, profile),
                RawText = rawText,
                Amount = amount.Value,
                Currency = NullIfEmpty(At(profile.Columns.Currency)) ?? currency ?? profile.Currency,
                Balance = ParseStatementAmount(At(profile.Columns.Balance)),
                Reference = reference.Success ? reference.Groups[1].Value : null,
                BatchCount = ReadBatch(rawText),
                Transfer = ReadTransfer(rawText),
                Status = status,
                Accepted = accepted,
            });
        }

        return new ParsedStatement(rows, problems, currency ?? profile.Currency);
    }

    private static string? NullIfEmpty(string value) => value == "" ? null : value;

    private static bool IsAccepted(string? status, StatementProfile profile)
    {
        // With no accepted statuses listed, every row counts as accepted, including rows that
        // carry a status.
        if (profile.StatusAccepts.Count == 0) return true; // no status column to judge by
        var value = (status ?? "").Trim().ToUpperInvariant();
        // The comparison ignores case: "completed" matches "COMPLETED". A missing status matches
        // nothing.
        return profile.StatusAccepts.Any(accepted => accepted.ToUpperInvariant() == value);
    }

    /// The row's amount in the bookkeeping sense, signed and rounded, less the fee read from its own column;
    /// null when it reads as no number, or as both a debit and a credit. A balance is never an amount.
    private static decimal? SignedAmount(Func<int, string> at, StatementColumns columns)
    {
        // A missing or unreadable fee counts as zero rather than rejecting the row.
        var fee = columns.Fee < 0 ? 0m : ParseStatementAmount(at(columns.Fee)) ?? 0m;

        if (columns.Amount >= 0)
        {
            var amount = ParseStatementAmount(at(columns.Amount));
            // The fee always reduces the amount, whatever sign it was written with: -20.00 with a
            // fee of 0.50 gives -20.50, and 20.00 gives 19.50.
            return amount is null ? null : Balances.RoundCents(amount.Value - Math.Abs(fee));
        }

        var debit = ParseStatementAmount(at(columns.Debit));
        var credit = ParseStatementAmount(at(columns.Credit));

        // Both columns at once cannot be both — a silent pick could reverse spend and credit.
        if (debit is null && credit is null) return null;
        if (debit is not null && credit is not null) return null;

        // The column decides the sign: a debit of "5.00" or "-5.00" both give -5, and a credit
        // always gives a positive amount.
        return Balances.RoundCents((debit is not null ? -Math.Abs(debit.Value) : Math.Abs(credit!.Value)) - Math.Abs(fee));
    }

    /// Reads the currency code from the export's own header row, out of the cell the profile names.
    private static string? CurrencyFromHeader(IReadOnlyList<string> header, StatementProfile profile)
    {
        // A profile with no header rows has nothing to read, so it gives null here.
        if (profile.CurrencyInHeader < 0 || header.Count == 0) return null;

        var cells = SplitCsvLine(header[0], profile.Delimiter);
        // The profile names a cell of the first header row. A cell past the row's end reads as
        // empty, so no currency is found.
        var label = profile.CurrencyInHeader < cells.Count ? cells[profile.CurrencyInHeader].Trim() : "";
        var match = CurrencyCode().Match(label);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// The part of the bank's bookkeeping text worth showing: without what the profile strips.
    private static string CleanText(string text, StatementProfile profile)
    {
        var working = text.Trim();
        foreach (var pattern in profile.Strip)
            working = Regex.Replace(working, pattern, " ", Loose);
        working = RunOfSpace().Replace(working, " ").Trim();
        // When stripping leaves nothing, the trimmed original is shown rather than an empty text.
        return working == "" ? text.Trim() : working;
    }

    private static int? ReadBatch(string text)
    {
        var match = Batch().Match(text);
        return match.Success && int.TryParse(match.Groups[1].Value, out var count) ? count : null;
    }

    private static StatementTransfer? ReadTransfer(string text)
    {
        var match = TransferPattern().Match(text);
        // A transfer needs a direction, an amount and a currency; without all three there is none.
        if (!match.Success || match.Groups[1].Value == "" || match.Groups[2].Value == "" || match.Groups[3].Value == "") return null;
        return new StatementTransfer(
            Amount: match.Groups[2].Value.Trim(),
            Currency: match.Groups[3].Value.Trim(),
            Direction: match.Groups[1].Value.Equals("von", StringComparison.OrdinalIgnoreCase)
                ? TransferDirection.From
                : TransferDirection.To);
    }

    /// <summary>
    /// Whether consecutive accepted records carry on from one another by the bank's own running balance.
    /// <paramref name="newestFirst"/> says the rows run newest first; they are checked oldest first.
    /// </summary>
    public static StatementReconciliation ReconcileStatement(IEnumerable<BankStatementRow> rows, bool newestFirst)
    {
        // The rows are reversed before filtering, so accepted rows keep their oldest-first order.
        // Rejected rows are skipped and do not break the chain.
        var accepted = (newestFirst ? rows.Reverse().ToList() : rows.ToList()).Where(row => row.Accepted).ToList();
        if (accepted.Count == 0) return new StatementReconciliation(true, []);

        var breaks = new List<BalanceBreak>();
        var missing = false;
        for (var i = 1; i < accepted.Count; i++)
        {
            var earlier = accepted[i - 1];
            var row = accepted[i];
            // A pair where either row has no balance cannot be checked, so the statement does not
            // reconcile.
            if (earlier.Balance is null || row.Balance is null) { missing = true; continue; }
            var expected = Balances.RoundCents(earlier.Balance!.Value + row.Amount);
            // A difference of up to half a cent is tolerated, so that rounding in the bank's
            // figures does not count as a break.
            if (Math.Abs(expected - row.Balance!.Value) > 0.005m) breaks.Add(new BalanceBreak(row.Line, expected, row.Balance.Value));
        }

        // The opening balance is whatever of the oldest accepted row's balance its own amount cannot account for.
        var first = accepted[0];
        if (first.Balance is null) return new StatementReconciliation(false, breaks);
        // Example: an oldest accepted row with balance 100.00 and amount -20.00 opens on 120.00.
        return new StatementReconciliation(breaks.Count == 0 && !missing, breaks, Balances.RoundCents(first.Balance!.Value - first.Amount));
    }

    /// <summary>
    /// A row's identity key: the bank's reference where it printed one, otherwise the date, the signed amount
    /// and the bank's running balance, or the raw text when there is no balance. Identical rows share a key;
    /// <see cref="StatementRowKeys"/> numbers their repeats.
    /// </summary>
    public static string StatementRowKey(BankStatementRow row)
    {
        // The reference key ignores date and amount, so two rows carrying the same reference share
        // a key.
        if (!string.IsNullOrEmpty(row.Reference)) return "ref:" + SafeInLine(row.Reference);

        // Including the balance separates two equal payments on the same day, because their
        // running balances differ.
        var amount = Fixed2(row.Amount);
        return row.Balance is not null
            ? $"{row.Date}~{amount}~bal:{Fixed2(row.Balance.Value)}"
            : $"{row.Date}~{amount}~{SafeInLine(row.RawText.Trim())}";
    }

    // Two decimals, invariant; a zero prints unsigned as "0.00".
    private static string Fixed2(decimal value) => (value == 0 ? 0 : value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The key text is kept free of "|".
    /// </summary>
    private static string SafeInLine(string text) => text.Replace('|', '/');

    /// <summary>
    /// The payee's name in a row's text: the text up to where "Mitteilung:" or "Ursprünglicher
    /// Auftraggeber:" begins, or the whole text when that leaves nothing.
    /// </summary>
    public static string CounterpartyOf(string text)
    {
        var mark = CounterpartyEnds().Match(text);
        // Only the first marker counts; everything before it is the payee.
        var who = (mark.Success ? text[..mark.Index] : text).Trim();
        return who == "" ? text.Trim() : who;
    }

    /// <summary>
    /// Disambiguates the rows' keys within one read: the first keeps its key,
    /// any later occurrence of the same key gets "#" and its occurrence number.
    /// </summary>
    public static IReadOnlyList<string> StatementRowKeys(IEnumerable<BankStatementRow> rows)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new List<string>();
        foreach (var row in rows)
        {
            var key = StatementRowKey(row);
            // A key seen for the first time counts as 1. Keys are numbered in input order, so the
            // same export in the same order always gives the same keys.
            var count = seen.GetValueOrDefault(key) + 1;
            seen[key] = count;
            // Example: three rows with key K give K, K#2, K#3.
            keys.Add(count == 1 ? key : $"{key}#{count}");
        }

        return keys;
    }

    /// The accepted rows in booking order — oldest first — which is what any consecutiveness check wants.
    public static IReadOnlyList<BankStatementRow> AcceptedRows(ParsedStatement parsed, StatementProfile profile)
    {
        // The filter runs first and the reversal second; either order gives the same accepted
        // rows, oldest first.
        var rows = parsed.Rows.Where(row => row.Accepted).ToList();
        if (profile.NewestFirst) rows.Reverse();
        return rows;
    }
}
