using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Trail.Engine.Ledger;
using Trail.Engine.Seed;

namespace Trail.Engine.Money;

/// <summary>One bill – what a company owes you (incoming), or what you
/// owe them (outgoing, direction defaults to incoming).</summary>
public sealed record Bill : ICompanyDefaultable<Bill>
{
    public string Title { get; init; } = "";
    public string? CompanyTitle { get; init; }
    public string? AreaTitle { get; init; }
    public string? Category { get; init; }
    public decimal? Amount { get; init; }
    public string? Currency { get; init; }
    public string? IssueDate { get; init; }
    public string? DueDate { get; init; }
    public string? PaidDate { get; init; }
    public string? Reference { get; init; }
    public IReadOnlyList<string> DocumentPaths { get; init; } = [];
    public BillDirection Direction { get; init; } = BillDirection.Incoming;
    public string? RecurringTitle { get; init; }
    public string? PurchaseTitle { get; init; }
    public int? Account { get; init; }
    public IReadOnlyList<BillLine> Lines { get; init; } = [];
    public int? PaidFrom { get; init; }
    public string? PaymentEntered { get; init; }
    public BillStatus? StatedStatus { get; init; }

    public BillForMatching ToBillForMatching() => new()
    {
        Title = Title,
        CompanyTitle = CompanyTitle,
        Amount = Amount,
        Currency = Currency,
        Account = Account,
        Lines = Lines,
        IssueDate = IssueDate,
        DueDate = DueDate,
        PaidDate = PaidDate,
        PaidFrom = PaidFrom,
    };

    /// <summary>
    /// Both values are replaced outright, nulls included; merging with the record's own happens in
    /// InheritFromCompany.
    /// </summary>
    Bill ICompanyDefaultable<Bill>.WithCompanyDefaults(int? account, string? category) =>
        this with
        {
            Account = account,
            Category = category,
        };

    /// <summary>
    /// Every bill record in the folder must deserialize; a null record stops the whole read with
    /// the entry's path.
    /// </summary>
    public static IReadOnlyList<Bill> From(SeedFolder folder) =>
        [.. from entry in folder.Family("selvorio", "bill")
            select JsonSerializer.Deserialize<Bill>(entry.Record, SeedFolder.Json)
                   ?? throw new SeedException($"{entry.Path}: bill record is empty.")];
}

/// <summary>Pure reading of bills; no ledger access.</summary>
public static partial class Bills
{
    /// <summary>
    /// Anything other than exactly the string "outgoing", including null, reads as incoming.
    /// </summary>
    public static BillDirection ReadDirection(object? value) =>
        value is "outgoing" ? BillDirection.Outgoing : BillDirection.Incoming;

    public static BillStatus StatusOf(
        string? paidDate,
        string? dueDate,
        BillStatus? statedStatus,
        DateOnly today,
        int dueSoonDays = 7)
    {
        // A paid date wins over everything, even a stated status, so a bill marked overdue but
        // carrying a paid date reads as paid.
        if (!string.IsNullOrEmpty(paidDate))
        {
            return BillStatus.Paid;
        }
        // A stated status overrides the date reckoning, so it is returned as stated even when the
        // due date has passed.
        if (statedStatus is { } stated)
        {
            return stated;
        }
        if (string.IsNullOrEmpty(dueDate))
        {
            return BillStatus.Open;
        }
        // Due dates are compared as ISO day strings, so ordinal order is date order only while
        // they keep the same yyyy-MM-dd form that IsoDays.Format gives today.
        var now = IsoDays.Format(today);
        // A bill due today is not overdue; only a due date strictly before today is.
        if (string.CompareOrdinal(dueDate, now) < 0)
        {
            return BillStatus.Overdue;
        }
        // The window includes its last day: with today 2024-03-01 and seven days, a bill due
        // 2024-03-08 is Due and one due 2024-03-09 is Open.
        var horizon = IsoDays.Format(today.AddDays(dueSoonDays));
        return string.CompareOrdinal(dueDate, horizon) <= 0 ? BillStatus.Due : BillStatus.Open;
    }

    public static BillStatus StatusOf(Bill bill, DateOnly today,
        int dueSoonDays = 7) =>
        StatusOf(bill.PaidDate, bill.DueDate, bill.StatedStatus, today, dueSoonDays);

    /// <summary>
    /// A payment entered on a bill that is already paid, or stated as anything outside open, due or
    /// overdue, no longer counts.
    /// </summary>
    public static bool IsEnteredForPayment(Bill bill, DateOnly today) =>
        !string.IsNullOrEmpty(bill.PaymentEntered)
        && IsOutstanding(StatusOf(bill, today));

    public static bool IsOutstanding(BillStatus status) =>
        status is BillStatus.Open or BillStatus.Due or BillStatus.Overdue;

    /// <summary>
    /// The due date wins; the issue date stands in only when no due date is stated.
    /// </summary>
    public static string? PeriodDate(string? dueDate, string? issueDate) =>
        dueDate ?? issueDate;

    public static string? PeriodDate(Bill bill) => PeriodDate(bill.DueDate, bill.IssueDate);

    /// <summary>The document name Trail suggests for a filed note – the date
    /// first, then company and reference, joined by underscores.</summary>
    public static string FinanceNoteStem(DateOnly? date, string? company, string? reference)
    {
        var parts = new[]
        {
            date is { } day ? IsoDays.Format(day).Replace("-", "", StringComparison.Ordinal) : "",
            TidyPart(company),
            TidyPart(reference),
        };
        return string.Join("_", parts.Where(part => part.Length > 0));
    }

    /// <summary>The total of a bill's lines, rounded to cents.</summary>
    public static decimal LineTotal(IEnumerable<BillLine> lines) =>
        Balances.RoundCents(lines.Sum(line => line.Amount));

    /// <summary>The lines a bill posts: its own, or else one line for its
    /// account and amount, or none when either is missing.</summary>
    public static IReadOnlyList<BillLine> PostingLines(Bill bill)
    {
        // Stated lines win even when they disagree with the bill's own account and amount.
        if (bill.Lines.Count > 0)
        {
            return bill.Lines;
        }
        if (bill.Account is { } account && bill.Amount is { } amount)
        {
            return [new BillLine(account, amount, "")];
        }
        return [];
    }

    /// <summary>A name part, trimmed, with each run of whitespace made one space.</summary>
    private static string TidyPart(string? part) =>
        Whitespace().Replace((part ?? "").Trim(), " ");

    /// <summary>A run of whitespace.</summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>Is this bill the settlement of that purchase? It is when
    /// the bill names the purchase by its title, or the purchase names
    /// the bill by its title.</summary>
    public static bool Settles(Bill bill, Purchase purchase)
    {
        var purchaseTitle = purchase.Title.Trim();
        // A blank purchase title never matches, so bills naming no purchase are not taken as
        // settling an untitled one.
        if (purchaseTitle.Length > 0
            && string.Equals(bill.PurchaseTitle?.Trim(), purchaseTitle, StringComparison.Ordinal))
        {
            return true;
        }
        var billTitle = purchase.BillTitle?.Trim();
        // The reverse link is checked only when the purchase names a non-blank bill title.
        return billTitle is { Length: > 0 }
            && string.Equals(bill.Title.Trim(), billTitle, StringComparison.Ordinal);
    }

    /// <summary>A bill drafted for one purchase: its company, area,
    /// category, currency, issue date, reference and documents. The
    /// amount is what remains of the purchase's amount after the bills
    /// already filed for it, or none when nothing remains.</summary>
    public static Bill DraftFor(Purchase purchase, IEnumerable<Bill> already)
    {
        var amount = purchase.Amount ?? Purchases.ComputedTotalOf(purchase);
        // Only amounts that could already cover this purchase count: incoming bills, or outgoing
        // ones that are recurring and carry an amount, for the same company, the same area and
        // category where the purchase names them, and dated within the purchase's window.
        var reckoned = already
            .Where(bill =>
                (bill.Direction is not BillDirection.Outgoing
                    || (!string.IsNullOrWhiteSpace(bill.RecurringTitle)
                        && bill.Amount is not null))
                && string.Equals(bill.CompanyTitle, purchase.CompanyTitle,
                    StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(purchase.AreaTitle)
                    || string.Equals(bill.AreaTitle, purchase.AreaTitle,
                        StringComparison.Ordinal))
                && (string.IsNullOrWhiteSpace(purchase.Category)
                    || string.Equals(bill.Category, purchase.Category,
                        StringComparison.Ordinal))
                && Purchases.WithinWindow(bill.IssueDate ?? bill.DueDate,
                    purchase.Date ?? purchase.DeliveryDate)
                && bill.Amount is not null)
            .Where(bill => string.Equals(bill.Currency ?? purchase.Currency,
                    purchase.Currency, StringComparison.OrdinalIgnoreCase))
            .Select(bill => bill.Amount!.Value)
            .ToList();
        // With nothing reckoned, or no purchase amount at all, the full amount stands untouched.
        if (amount is { } full && reckoned.Count > 0)
        {
            // A purchase of 100.00 with filed bills of 30.00 and 45.50 leaves 24.50; a sum
            // reaching or passing the full amount leaves no amount rather than zero or a negative
            // one.
            var remainder = Balances.RoundCents(full - reckoned.Sum());
            amount = remainder > 0 ? remainder : null;
        }
        return new Bill
        {
            CompanyTitle = purchase.CompanyTitle,
            AreaTitle = purchase.AreaTitle,
            Category = purchase.Category,
            Amount = amount,
            Currency = purchase.Currency,
            IssueDate = purchase.DeliveryDate ?? purchase.Date,
            Reference = string.IsNullOrWhiteSpace(purchase.Reference)
                ? null : purchase.Reference.Trim(),
            DocumentPaths = [.. purchase.DocumentPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path.Trim())],
            PurchaseTitle = purchase.Title,
        };
    }
}

/// <summary>Per-company defaults: the account and the category that
/// records naming the company inherit where they state none of their
/// own.</summary>
public sealed record CompanyDefaults(int? Account, string? Category)
    : ICompanyDefaultable<CompanyDefaults>
{
    /// <summary>Nothing known about the company yet.</summary>
    public static readonly CompanyDefaults None = new(null, null);

    /// <summary>
    /// The current values are ignored; the result holds exactly the two given.
    /// </summary>
    CompanyDefaults ICompanyDefaultable<CompanyDefaults>.WithCompanyDefaults(
        int? account, string? category) =>
        new(account, category);
}
