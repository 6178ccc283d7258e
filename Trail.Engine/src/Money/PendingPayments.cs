using System.Globalization;
using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>How a payment from a payment platform's export stands against the open bills.</summary>
public enum PendingMatchKind
{
    /// <summary>One open bill of this amount and company, paid when it was expected.</summary>
    Paid,
    /// <summary>One open bill fits, but the payment came before its issue or long after it was due.</summary>
    OutsideExpected,
    /// <summary>More than one open bill fits.</summary>
    Ambiguous,
    /// <summary>The bill it fits is already paid, or its payment is already entered.</summary>
    AlreadyRecorded,
    /// <summary>No bill fits.</summary>
    NoBill,
}

/// <summary>One payment and the bill it pays, when one was found.</summary>
public sealed record PendingMatch(PendingPayment Payment, PendingMatchKind Kind, Bill? Bill);

/// <summary>A payment platform's export read: its payments, the rows that didn't read, and whether its header looked like one.</summary>
public sealed record PendingRead(IReadOnlyList<PendingPayment> Payments, IReadOnlyList<StatementProblem> Problems, bool LooksRight);

/// <summary>
/// The payments a payment platform (card, wallet or pay-later service) has made for bills that the bank
/// statement doesn't show yet: read from the platform's CSV export and matched against the open bills.
/// </summary>
public static class PendingPayments
{
    /// <summary>How many days a payment may precede a bill's issue date and still pay it.</summary>
    public const int IssueSlack = 5;

    /// <summary>How many days after its due date a payment still counts as expected.</summary>
    public const int LateDays = 60;

    // Field key and the headers (English, German) that name it.
    private static readonly (string Key, string[] Names)[] Columns =
    [
        ("date", ["Date", "Datum"]),
        ("kind", ["Type", "Kind", "Typ", "Art"]),
        ("text", ["Name", "Description", "Text", "Beschreibung", "Empfänger"]),
        ("amount", ["Amount", "Gross", "Betrag", "Brutto"]),
        ("currency", ["Currency", "Währung"]),
    ];

    /// <summary>
    /// The payments of an export: one per row with a date and an amount. The delimiter is whichever of
    /// <c>;</c>, <c>,</c> or tab the header uses; it looks right when the header names a date and an amount.
    /// </summary>
    public static PendingRead Read(string text)
    {
        var lines = text.TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var headerAt = lines.FindIndex(l => l.Trim().Length > 0);
        if (headerAt < 0) return new([], [], false);
        var delimiter = new[] { ';', '\t', ',' }.MaxBy(d => lines[headerAt].Count(c => c == d));
        var header = Statement.SplitCsvLine(lines[headerAt], delimiter);
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var c = 0; c < header.Count; c++)
        {
            var name = header[c].Trim().Trim('"');
            if (Columns.FirstOrDefault(k => k.Names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) is { Key: { } key })
                at.TryAdd(key, c);
        }
        var looksRight = at.ContainsKey("date") && at.ContainsKey("amount");

        var payments = new List<PendingPayment>();
        var problems = new List<StatementProblem>();
        for (var i = headerAt + 1; i < lines.Count; i++)
        {
            var raw = lines[i];
            if (raw.Trim().Length == 0) continue;
            var cells = Statement.SplitCsvLine(raw, delimiter);
            string Cell(string key) => at.TryGetValue(key, out var c) && c < cells.Count ? cells[c].Trim() : "";
            var dateText = Cell("date");
            var date = Statement.ParseStatementDate(dateText,
                dateText.Length >= 4 && dateText[..4].All(char.IsAsciiDigit) ? StatementDateFormat.YearMonthDay : StatementDateFormat.DayMonthYear);
            if (date is null) { problems.Add(new StatementProblem(i + 1, raw, StatementProblemReason.NoDate)); continue; }
            if (Statement.ParseStatementAmount(Cell("amount")) is not { } amount)
            { problems.Add(new StatementProblem(i + 1, raw, StatementProblemReason.NoAmount)); continue; }
            payments.Add(new PendingPayment(i + 1, date, Cell("kind"), Cell("text"), amount, Cell("currency").ToUpperInvariant()));
        }
        return new(payments, problems, looksRight);
    }

    /// <summary>
    /// Each payment against the bills: those of its amount (unsigned, to the cent), its currency (a bill without
    /// one is in <paramref name="home"/>, as is a payment without one) and a company its text mentions.
    /// </summary>
    public static IReadOnlyList<PendingMatch> Match(IEnumerable<PendingPayment> payments, IEnumerable<Bill> bills, DateOnly today, string home)
    {
        var all = bills.ToList();
        var matches = new List<PendingMatch>();
        foreach (var payment in payments)
        {
            var amount = Balances.RoundCents(Math.Abs(payment.Amount));
            var currency = payment.Currency.Length > 0 ? payment.Currency : home;
            var fits = all.Where(bill => bill.Amount is { } billed && Balances.RoundCents(billed) == amount
                && string.Equals(bill.Currency ?? home, currency, StringComparison.OrdinalIgnoreCase)
                && bill.CompanyTitle is { Length: > 0 } company && BillMatching.MentionsCompany(payment.Text, company)).ToList();
            var open = fits.Where(bill => Bills.IsOutstanding(Bills.StatusOf(bill, today)) && string.IsNullOrEmpty(bill.PaymentEntered)).ToList();
            matches.Add(fits.Count == 0 ? new(payment, PendingMatchKind.NoBill, null)
                : open.Count == 0 ? new(payment, PendingMatchKind.AlreadyRecorded, fits[0])
                : open.Count > 1 ? new(payment, PendingMatchKind.Ambiguous, null)
                : new(payment, Expected(open[0], payment.Date) ? PendingMatchKind.Paid : PendingMatchKind.OutsideExpected, open[0]));
        }
        return matches;
    }

    /// <summary>Whether a payment on <paramref name="day"/> is when the bill expected it: not before its issue
    /// (less the slack) and not long after it was due. A date that is missing rules nothing out.</summary>
    private static bool Expected(Bill bill, string day)
    {
        if (IsoDays.ParseTitle(day) is not { } paid) return true;
        if (IsoDays.ParseTitle(bill.IssueDate) is { } issued && IsoDays.DaysBetween(issued, paid) < -IssueSlack) return false;
        return IsoDays.ParseTitle(bill.DueDate ?? bill.IssueDate) is not { } due || IsoDays.DaysBetween(due, paid) <= LateDays;
    }
}
