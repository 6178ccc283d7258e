using System.Globalization;
using System.Text.RegularExpressions;
using static System.DateTime;

namespace Trail.Engine.Ledger;

/// <summary>Reading and writing the journal - pure text in, editable text back out, one change at a time.</summary>
public static partial class JournalText
{
    public const string JournalLanguage = "noda-journal";

    private const char FieldSeparator = '|';
    // A bare amount, then `= another`; each half an amount with its currency before or after.
    // Null means the text was no amount at all.
    public static ParsedAmount? ParseAmount(string text)
    {
        string[] halves = text.Split('=');
        // Only the first half decides whether this is an amount; an unreadable half after "=" just
        // leaves the counter amount null.
        if (ParseOneAmount(halves[0]) is not var (amount, currency)) return null;
        var counter = halves.Length > 1 ? ParseOneAmount(halves[1]) : null;
        return new ParsedAmount(amount, currency, counter?.Amount, counter?.Currency);
    }

    private static (decimal Amount, string? Currency)? ParseOneAmount(string text)
    {
        string trimmed = Chart.TrimJs(text);
        // No amount at all, not a zero one.
        if (trimmed == "") return null;
        // The first run of three letters counts as the currency, matched on the text before
        // letters are stripped.
        Match code = CurrencyCode().Match(trimmed);
        // Letters and grouping marks go before the number is read, so "CHF 1'234.50" leaves
        // "1234.50" while the currency match still sees "CHF".
        string number = Chart.TrimJs(Grouping().Replace(Letters().Replace(trimmed, ""), ""));
        if (number == "") return null;
        // A comma after the last dot is the decimal mark, as is the last comma of a number with no
        // dot unless exactly three digits follow it; otherwise commas only group thousands.
        string normalized = number;
        int lastComma = normalized.LastIndexOf(',');
        // Example: "1.234,50" has its last comma after its last dot, so dots go and the comma
        // becomes the point, as does "12,50"; "1,234.50" and "1,234" lose their commas.
        if (lastComma >= 0 && lastComma > normalized.LastIndexOf('.')
            && (normalized.Contains('.') || normalized.Length - lastComma != 4))
            normalized = normalized.Replace(".", "", StringComparison.Ordinal).ReplaceFirst(',', '.');
        else
            normalized = normalized.Replace(",", "", StringComparison.Ordinal);
        if (!PlainNumber().IsMatch(normalized)) return null;
        if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal amount)) return null;
        return (Balances.RoundCents(amount), code.Success ? code.Groups[1].Value.ToUpperInvariant() : null);
    }

    private static string ReplaceFirst(this string text, char find, char with)
    {
        int at = text.IndexOf(find);
        return at < 0 ? text : string.Concat(text.AsSpan(0, at), with.ToString(), text.AsSpan(at + 1));
    }

    // Reads a journal: each entry's text, one per line. A later line indented under an earlier one
    // belongs to that entry.
    public static ParsedJournal ParseJournal(string source, int lineOffset = 0)
    {
        var postings = new List<Posting>();
        var problems = new List<JournalProblem>();
        var rows = ReadRows(source, lineOffset);
        for (int h = 0; h < rows.Count; h++)
        {
            var row = rows[h];
            if (row.Indented)
            {
                problems.Add(new JournalProblem(row.Line, row.Raw, JournalProblemReason.OrphanContinuation));
                continue;
            }
            var legs = new List<Row>();
            while (h + 1 < rows.Count && rows[h + 1].Indented) legs.Add(rows[++h]);
            ReadPosting(row, legs, postings, problems);
        }

        return new ParsedJournal(postings, problems);
    }

    // A line with any field reads as an entry even if the date is missing or wrong, so the problem
    // report can show it rather than losing it. Headers are split on "|" with no escaping - a literal "|" inside an entry ends it early.
    private static List<Row> ReadRows(string source, int lineOffset)
    {
        var rows = new List<Row>();
        string[] lines = LineBreak().Split(source);
        for (int at = 0; at < lines.Length; at++)
        {
            string raw = lines[at];
            string line = Chart.TrimJs(raw);
            if (line == "" || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal)) continue;
            var fields = line.Split(FieldSeparator).Select(Chart.TrimJs).ToArray();
            // Line numbers are one-based and include skipped blank and comment lines, so problems
            // point at the real source line.
            rows.Add(new Row(lineOffset + at + 1, raw, raw.Length > 0 && IsJsSpace(raw[0]), fields));
        }

        return rows;
    }

    private static string? Field(string[] fields, int index) => index < fields.Length ? fields[index] : null;

    private static void ReadPosting(Row header, List<Row> legs, List<Posting> postings, List<JournalProblem> problems)
    {
        string? dateText = Field(header.Fields, 0);
        string? debit = Field(header.Fields, 1);
        string? credit = Field(header.Fields, 2);
        string? amountText = Field(header.Fields, 3);
        string? text = Field(header.Fields, 4);
        string? reference = Field(header.Fields, 5);
        string? key = Field(header.Fields, 6);

        if (string.IsNullOrEmpty(dateText) || !IsoDay().IsMatch(dateText) || !IsRealDay(dateText))
        {
            problems.Add(new JournalProblem(header.Line, header.Raw, JournalProblemReason.NoDate));
            return;
        }

        var parsedAmount = ParseAmount(amountText ?? "");
        if (parsedAmount is null)
        {
            problems.Add(new JournalProblem(header.Line, header.Raw, JournalProblemReason.NoAmount));
            return;
        }

        int? debitNumber = ReadAccountNumber(debit);
        int? creditNumber = ReadAccountNumber(credit);
        if (debitNumber is null && creditNumber is null)
        {
            problems.Add(new JournalProblem(header.Line, header.Raw, JournalProblemReason.NoAccounts));
            return;
        }

        string memo = Chart.TrimJs(text ?? "");
        var posting = new Posting
        {
            Date = dateText,
            Amount = parsedAmount.Amount,
            Currency = parsedAmount.Currency,
            Reference = NullIfEmpty(Chart.TrimJs(reference ?? "")),
            ImportKey = NullIfEmpty(Chart.TrimJs(key ?? "")),
            CounterAmount = parsedAmount.CounterAmount,
            CounterCurrency = parsedAmount.CounterCurrency,
        };
        if (legs.Count == 0)
        {
            // A plain entry needs both sides - there is nothing to take the other account from.
            if (debitNumber is not { } plainDebit || creditNumber is not { } plainCredit)
            {
                problems.Add(new JournalProblem(header.Line, header.Raw, JournalProblemReason.NoAccounts));
                return;
            }

            postings.Add(posting with
            {
                Debit = plainDebit, Credit = plainCredit, Text = memo, Line = header.Line,
                EntryLine = header.Line, SplitOf = null,
            });
            return;
        }

        var parts = new List<(Row Row, int Account, decimal Amount, string Text)>();
        foreach (var leg in legs)
        {
            int? legAccount = ReadAccountNumber(Field(leg.Fields, 0));
            var legAmount = ParseAmount(Field(leg.Fields, 1) ?? "");
            if (legAccount is null || legAmount is null)
                problems.Add(new JournalProblem(leg.Line, leg.Raw, JournalProblemReason.Unreadable));
            else parts.Add((leg, legAccount.Value, legAmount.Amount, Chart.TrimJs(Field(leg.Fields, 2) ?? "")));
        }

        // The legs are summed after rounding so that cent-level noise cannot fail the comparison
        // with the header amount; unreadable legs are left out of the sum, which then usually
        // fails.
        decimal sum = Balances.RoundCents(parts.Sum(part => part.Amount));
        if (sum != parsedAmount.Amount)
        {
            problems.Add(new JournalProblem(header.Line, header.Raw, JournalProblemReason.SplitDoesNotSum,
                Balances.RoundCents(parsedAmount.Amount - sum)));
            return;
        }

        foreach (var part in parts)
            postings.Add(posting with
            {
                Debit = debitNumber ?? part.Account,
                Credit = creditNumber ?? part.Account,
                Amount = part.Amount,
                Text = part.Text != "" ? part.Text : memo,
                Line = part.Row.Line,
                EntryLine = header.Line,
                SplitOf = NullIfEmpty(memo),
                CounterAmount = null,
                CounterCurrency = null,
            });
    }

    private static bool IsRealDay(string text)
    {
        // Safe to slice because IsoDay has already required the exact shape of four digits, dash,
        // two, dash, two.
        int year = int.Parse(text.AsSpan(0, 4), CultureInfo.InvariantCulture);
        int month = int.Parse(text.AsSpan(5, 2), CultureInfo.InvariantCulture);
        int day = int.Parse(text.AsSpan(8, 2), CultureInfo.InvariantCulture);
        // Months and days of zero or out of range fail here, as does "2023-02-29", since February
        // then has 28 days.
        return year >= 1000 && month >= 1 && month <= 12 && day >= 1 && day <= DaysInMonth(year, month);
    }

    private static int? ReadAccountNumber(string? text)
    {
        string trimmed = Chart.TrimJs(text ?? "");
        // Digits() rules out signs and spaces that NumberStyles.None would also reject; numbers
        // too large for int fail TryParse and read as no account.
        return Digits().IsMatch(trimmed) && int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
            ? number : null;
    }

    private static string? NullIfEmpty(string text) => text == "" ? null : text;

    // Reads a stored entry into the form an editor works with; null for one of no known kind.
    public static SplitEntry? ReadSplit(IReadOnlyList<Posting> postings)
    {
        if (postings.Count == 0) return null;
        var first = postings[0];
        if (postings.Count == 1)
            return new SplitEntry(first.Debit, first.Credit, Array.Empty<SplitLine>(), first.Amount);
        // Several rows, all crediting or all debiting - one of the two accounts is the same right along.
        bool debitShared = postings.All(posting => posting.Debit == first.Debit);
        bool creditShared = postings.All(posting => posting.Credit == first.Credit);
        if (!creditShared && !debitShared) return null;
        List<SplitLine> lines = new();
        foreach (var posting in postings)
        {
            int? account = creditShared ? posting.Debit : posting.Credit;
            // A row missing the varying account cannot be shown as a split line, so the whole
            // entry is refused.
            if (account is null) return null;
            lines.Add(new SplitLine(account.Value, posting.Amount, posting.Text));
        }
        decimal total = Balances.RoundCents(lines.Sum(leg => leg.Amount));
        return new SplitEntry(creditShared ? null : first.Debit, creditShared ? first.Credit : null, lines, total);
    }

    // A stored entry written out as one journal line.
    public static string FormatPosting(Posting posting)
    {
        string amount = string.IsNullOrEmpty(posting.Currency) ? Fixed2(posting.Amount) : posting.Currency + " " + Fixed2(posting.Amount);
        if (posting.CounterAmount is { } counter && !string.IsNullOrEmpty(posting.CounterCurrency))
            amount += $" = {posting.CounterCurrency} {Fixed2(counter)}";
        List<string> fields = [posting.Date, posting.Debit?.ToString(CultureInfo.InvariantCulture) ?? "", posting.Credit?.ToString(CultureInfo.InvariantCulture) ?? "", amount, Unbarred(posting.Text)];
        // An empty reference field is still written when an import key follows, so the key stays
        // in the seventh field.
        if (!string.IsNullOrEmpty(posting.Reference) || !string.IsNullOrEmpty(posting.ImportKey)) fields.Add(Unbarred(posting.Reference ?? ""));
        if (!string.IsNullOrEmpty(posting.ImportKey)) fields.Add(Unbarred(posting.ImportKey));
        // The separator is padded for reading; trimming on input removes the spaces again.
        return string.Join(" | ", fields);
    }

    internal static string Fixed2(decimal amount) => amount.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Bars in free text would start a new field on reading back, so they are written as slashes.
    /// </summary>
    private static string Unbarred(string text) => text.Replace(FieldSeparator, '/');

    // What the JavaScript trim removes.
    private static bool IsJsSpace(char c) => char.IsWhiteSpace(c) || c == '\uFEFF';

    [GeneratedRegex("([A-Za-z]{3})")]
    private static partial Regex CurrencyCode();

    [GeneratedRegex(@"[A-Za-z]")]
    private static partial Regex Letters();

    // Straight and typographic (Swiss) apostrophes, whitespace and the byte-order mark.
    [GeneratedRegex(@"['’\s\uFEFF]")]
    private static partial Regex Grouping();

    [GeneratedRegex(@"^-?[0-9]+(\.[0-9]+)?$")]
    private static partial Regex PlainNumber();

    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}$")]
    private static partial Regex IsoDay();

    [GeneratedRegex(@"^[0-9]+$")]
    private static partial Regex Digits();

    // Windows and Unix line endings alike.
    [GeneratedRegex(@"\r?\n")]
    private static partial Regex LineBreak();

    private sealed record Row(int Line, string Raw, bool Indented, string[] Fields);
}
