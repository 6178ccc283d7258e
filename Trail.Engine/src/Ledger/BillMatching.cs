using System.Globalization;
using System.Text.RegularExpressions;

namespace Trail.Engine.Ledger;

// Matching a transaction against what is owed. A statement payment is greeted with a bill
// only when they agree — the same amount in the same currency, and the bill's company named
// in the statement text unless a payment provider stands in for it.
//
// The amount is exact because that is how the engine matches everywhere: the double-entry
// check compares whole cents, and one validator judging postings that sum by a tolerance
// would pass books the other refuses.

/// <summary>
/// How a bill may be seen as making a payment: close enough to be a near miss to show, not
/// close enough to put in the books on its own.
/// </summary>
public record BillMatchOptions
{
    /// <summary>
    /// How many days a transaction may precede a bill's issue date and still be allowed to
    /// make the payment — statements sometimes carry the preceding day, and some transactions
    /// on it were dated before the invoice was.
    /// </summary>
    public int IssueSlack { get; init; } = 5;

    /// <summary>
    /// Providers a bank writes in place of the creditor ("Klarna payment to …"), so the name
    /// matched is the creditor's, not a merchant's. A row mentioning one qualifies its bills
    /// by amount, currency and issue date, and no way by payee.
    /// </summary>
    public IReadOnlyList<string> PaymentProviders { get; init; } = [];
}

/// <summary>One leg of a payment: how much goes through which account.</summary>
public record PaymentLeg(int Account, decimal Amount);

/// <summary>
/// A posting that nearly matched a payment, kept so a postings file left in the wrong account
/// can be seen. Matching finds nothing rather than mis-posting — a 4 CHF fuel sale will not
/// be booked with last month's train ticket.
/// </summary>
public record NearMiss(Posting Posting, NearMissReason Reason);

/// <summary>Detects that a bank transaction pays one of the open bills.</summary>
public static partial class BillMatching
{
    /// <summary>How far outside the payment's window a near miss may lie before it is not one.</summary>
    private const int NearMissDays = 60;

    /// <summary>Legal forms and filler words that say nothing about whose name it is.</summary>
    private static readonly HashSet<string> NotAName = new(StringComparer.Ordinal)
    {
        "ag", "sa", "sarl", "gmbh", "kg", "ohg", "se", "bv", "nv", "ltd", "inc", "plc", "llc", "co",
        "und", "and", "der", "die", "das", "the", "von", "fur", "für", "schweiz", "suisse", "svizzera", "switzerland"
    };

    /// <summary>The bill a statement payment settles: nothing open-ended, only exact matches.</summary>
    public static BillMatch? MatchBillForRow(BankStatementRow row, IEnumerable<BillForMatching> bills, BillMatchOptions? options = null)
    {
        options ??= new BillMatchOptions();
        // Only outgoing money settles a bill; zero and incoming amounts never match.
        if (row.Amount >= 0) return null;
        // The sign is flipped and rounded to cents so it compares with bill amounts by whole
        // cents, exactly.
        var paid = Balances.RoundCents(-row.Amount);

        // Both the short and raw statement texts are searched, so a name found in either counts.
        var text = row.Text + " " + row.RawText;
        var viaProvider = ViaProvider(text, options.PaymentProviders);

        var settled =
            (from bill in bills
             where string.IsNullOrEmpty(bill.PaidDate)
                   && bill.Amount.HasValue && Balances.RoundCents(bill.Amount.Value) == paid
                   && (string.IsNullOrEmpty(bill.Currency) || string.IsNullOrEmpty(row.Currency) || bill.Currency == row.Currency)
                   && (viaProvider
                       || (!string.IsNullOrEmpty(bill.CompanyTitle) && MentionsCompany(text, bill.CompanyTitle)))
                   && NotBefore(row.Date, bill.IssueDate, options.IssueSlack)
             select bill).Order(Comparer<BillForMatching>.Create(CompareBills)).ToList();

        if (settled.Count == 0) return null;
        // The earliest-due bill is the match; the remaining candidates travel with it rather than
        // being dropped, so a caller can see the match was not unique.
        return new BillMatch(settled[0], [.. settled.Skip(1)]);
    }

    /// <summary>Bills by due date, then issue date, then title; undated ones last.</summary>
    private static int CompareBills(BillForMatching a, BillForMatching b)
    {
        // Missing due dates sort as "9999", after any real ISO date, so undated bills come last;
        // the string order equals date order only for yyyy-MM-dd text.
        var byDue = string.Compare(a.DueDate ?? "9999", b.DueDate ?? "9999", CultureInfo.InvariantCulture, CompareOptions.None);
        if (byDue != 0) return byDue;
        var byIssue = string.Compare(a.IssueDate ?? "9999", b.IssueDate ?? "9999", CultureInfo.InvariantCulture, CompareOptions.None);
        if (byIssue != 0) return byIssue;
        return string.Compare(a.Title, b.Title, CultureInfo.InvariantCulture, CompareOptions.None);
    }

    /// <summary>
    /// A transaction before its invoice's issue date settles nothing — unless it lies within
    /// the slack, which statements sometimes record.
    /// </summary>
    private static bool NotBefore(string paidDay, string? issueDate, int slack)
    {
        if (string.IsNullOrEmpty(issueDate)) return true;
        var paid = IsoDays.ParseUtc(paidDay);
        var issued = IsoDays.ParseUtc(issueDate);
        // An unparseable date keeps the bill as a candidate rather than ruling it out on a day
        // that cannot be read.
        if (paid is null || issued is null) return true;
        // DaysBetween(issued, paid) is negative when the payment came first; with slack 5 a
        // payment 5 days before issue passes and 6 days before fails.
        return IsoDays.DaysBetween(issued.Value, paid.Value) >= -slack;
    }

    /// <summary>The bill a payment has been made for, if one is recorded as against the named account.</summary>
    public static BillForMatching? MatchPaidBill(BankStatementRow row, IEnumerable<BillForMatching> bills, int intoAccount, int window = 5, IEnumerable<string>? paymentProviders = null)
    {
        if (row.Amount >= 0) return null;
        var paid = Balances.RoundCents(-row.Amount);
        var text = row.Text + " " + row.RawText;
        var viaProvider = ViaProvider(text, paymentProviders);

        // The first qualifying bill in the given order is returned; there is no ordering or report
        // of further candidates as in MatchBillForRow.
        return bills.FirstOrDefault(bill =>
            !string.IsNullOrEmpty(bill.PaidDate) && bill.PaidFrom == intoAccount &&
            bill.Amount.HasValue && Balances.RoundCents(bill.Amount.Value) == paid &&
            (viaProvider
                || (!string.IsNullOrEmpty(bill.CompanyTitle) && MentionsCompany(text, bill.CompanyTitle)))
            && WithinDays(row.Date, bill.PaidDate, window));
    }

    private static bool WithinDays(string? a, string? b, int window)
    {
        var da = IsoDays.ParseUtc(a);
        var db = IsoDays.ParseUtc(b);
        // Unlike NotBefore, a missing or unreadable date here rules the bill out, since a paid
        // bill is matched by its paid date.
        if (da is null || db is null) return false;
        return Math.Abs(IsoDays.DaysBetween(da.Value, db.Value)) <= window;
    }

    /// <summary>What separates the words of a name.</summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NotLetterOrDigit();

    private static IEnumerable<string> Words(string text) =>
        NotLetterOrDigit().Split(text.ToLowerInvariant()).Where(word => word.Length >= 3 && !NotAName.Contains(word));

    /// <summary>Whether the statement text mentions the bill's company.</summary>
    public static bool MentionsCompany(string text, string company)
    {
        var names = Words(company).ToHashSet(StringComparer.Ordinal);
        // A company made only of filler words has nothing to match on and is never mentioned.
        if (names.Count == 0) return false;
        // One shared word is enough: "Muster Bau AG" is mentioned by any text containing "muster"
        // or "bau".
        return Words(text).Any(names.Contains);
    }

    /// <summary>
    /// Whether the payee in the statement text is one of the providers — in which case the
    /// bills given match without their company being named.
    /// </summary>
    private static bool ViaProvider(string text, IEnumerable<string>? providers) =>
        (providers ?? []).Any(provider => MentionsCompany(text, provider));

    /// <summary>
    /// The postings that carry a payment this large before a bank date, in the account its
    /// invoice asks for. That a statement transaction answers an invoice is evidence enough
    /// that the delayed posting is the payment — the date window covers the booking run lying
    /// behind the card charge that triggers it.
    ///
    /// Every leg must match a distinct posting, or none does: part of a payment is not a
    /// payment.
    /// </summary>
    public static IReadOnlyList<Posting> PostingsCovering(IReadOnlyList<Posting> postings, IReadOnlyList<PaymentLeg> legs, int paidFrom, string? from, string to, int slack = 5)
    {
        if (legs.Count == 0) return [];
        // With no start date the window centres on the bank date alone: to = 2024-03-10 with slack
        // 5 gives 2024-03-05 to 2024-03-15.
        var start = from is { Length: > 0 } ? ShiftDay(from, -slack) : ShiftDay(to, -slack);
        var end = ShiftDay(to, slack);

        var used = new HashSet<int>();
        var matched = new List<Posting>();
        foreach (var leg in legs)
        {
            var found = -1;
            for (var i = 0; i < postings.Count; i++)
            {
                var posting = postings[i];
                // A posting claimed by one leg is skipped for the rest, so two legs of the same
                // amount need two separate postings.
                if (used.Contains(i)) continue;
                if (Balances.RoundCents(posting.Amount) != Balances.RoundCents(leg.Amount)) continue;
                if (!Touches(posting, leg.Account) || !Touches(posting, paidFrom)) continue;
                // Dates are compared as ordinal strings, which orders correctly only for
                // yyyy-MM-dd text; start and end come from ShiftDay in that form.
                if (string.CompareOrdinal(posting.Date, start) < 0 || string.CompareOrdinal(posting.Date, end) > 0) continue;
                found = i;
                break;
            }
            // One unmatched leg empties the whole result, even when earlier legs already found
            // postings.
            if (found < 0) return [];
            used.Add(found);
            matched.Add(postings[found]);
        }
        return matched;
    }

    /// <summary>The day a number of days either side of this one.</summary>
    private static string ShiftDay(string day, int days)
    {
        var parsed = IsoDays.ParseUtc(day);
        // An unparseable day is returned unchanged, so the window edge collapses to that text
        // rather than failing.
        if (parsed is null) return day;
        var shifted = IsoDays.Add(parsed.Value, days);
        return shifted is null ? day : shifted.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Whether a posting puts amount into or out of the account.</summary>
    private static bool Touches(Posting posting, int account) => posting.Debit == account || posting.Credit == account;

    /// <summary>
    /// The postings that come close to carrying the payment before a bank date: a posting for
    /// the amount that moves the paid account and falls in the payment's dates but names a
    /// different account, or names the right one but is weeks out.
    ///
    /// A booking on the other side of the window is not a near miss (it is last month's train
    /// ticket), an ordinary statement-sense posting is already the payment, and a payment
    /// spanning several postings has no single near miss to single out.
    /// </summary>
    public static IReadOnlyList<NearMiss> PaymentsNearMiss(IReadOnlyList<Posting> postings, IReadOnlyList<PaymentLeg> legs, int paidFrom, string? from, string to, int slack = 5)
    {
        // Only a single-leg payment can point at one near miss; zero or several legs give none.
        if (legs.Count != 1) return [];
        var leg = legs[0];
        var start = from is { Length: > 0 } ? ShiftDay(from, -slack) : ShiftDay(to, -slack);
        var end = ShiftDay(to, slack);

        var near = new List<NearMiss>();
        foreach (var posting in postings)
        {
            if (Balances.RoundCents(posting.Amount) != Balances.RoundCents(leg.Amount)) continue;
            if (!Touches(posting, paidFrom)) continue;

            var inDates = string.CompareOrdinal(posting.Date, start) >= 0 && string.CompareOrdinal(posting.Date, end) <= 0;
            var onAccount = Touches(posting, leg.Account);

            // A posting both in dates and on the account is the payment itself, not a near miss,
            // so it falls through both branches.
            if (inDates && !onAccount)
                near.Add(new NearMiss(posting, NearMissReason.Account));
            else if (!inDates && onAccount && string.CompareOrdinal(posting.Date, ShiftDay(start, -NearMissDays)) >= 0 && string.CompareOrdinal(posting.Date, ShiftDay(end, NearMissDays)) <= 0)
                near.Add(new NearMiss(posting, NearMissReason.Date));
        }
        return near;
    }
}
