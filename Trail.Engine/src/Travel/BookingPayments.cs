using Trail.Engine.Ledger;

namespace Trail.Engine.Travel;

/// <summary>
/// One outgoing posting fed into the trip's “Paid from”. Kept with the account
/// it was drawn on, so the list can show it without a second lookup.
/// </summary>
public sealed record TripPayment(Posting Posting, Account PaidFrom);

/// <summary>
/// The questions the payment list and the <em>Pay from</em> sheet ask: which
/// outgoing postings belong with the trip, and what the sheet pre-fills from one.
/// </summary>
public static class BookingPayments
{
    /// <summary>
    /// How far either side of the trip dates a posting may lie and still be
    /// offered: half a year before, to cover a trip booked well ahead, and a
    /// month after, to leave room to pay late.
    /// </summary>
    public const int DaysBefore = 180;
    public const int DaysAfter  = 30;

    /// <summary>
    /// The two ends of the window, or <c>null</c> where the dates are not
    /// set and there is nothing to measure from.
    /// </summary>
    public static (string? First, string? Last) Window(Trip trip)
    {
        // A missing return falls back to the departure, so a one-day trip still gets a window; a
        // missing departure leaves only the return to measure from.
        DateOnly? from = Day(trip.Departure), back = Day(trip.Return) ?? from;
        if (from is null && back is null) return (null, null);

        // Either end may be absent here, so each side borrows the other; with only one date the
        // window runs from 180 days before it to 30 days after it.
        var first = (from ?? back)!.Value.AddDays(-DaysBefore);
        var last  = (back ?? from)!.Value.AddDays(DaysAfter);
        // Fixed ISO text sorts in date order, which lets For compare posting dates against these
        // ends as plain ordinal strings.
        return (first.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                last.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The account a posting leaves when it goes from a bank or card account
    /// to an expense account, and <c>null</c> otherwise.
    /// </summary>
    public static Account? PaidFrom(Posting posting, IReadOnlyDictionary<int, Account> accounts)
    {
        // The credited account must be known and be a bank (asset) or card (liability) account, or
        // the posting is not a payment.
        if (posting.Credit is not int creditTo || !accounts.TryGetValue(creditTo, out var paidFrom)
            || paidFrom.Kind is not (AccountKind.Asset or AccountKind.Liability))
            return null;

        // A debit to a known account that is not an expense rules the posting out, such as a
        // transfer between two bank accounts. A debit that is unset or to an unknown account does
        // not.
        if (posting.Debit is int debitTo && accounts.TryGetValue(debitTo, out var debitedAccount)
            && debitedAccount.Kind is not AccountKind.Expense) return null;

        return paidFrom;
    }

    /// <summary>
    /// The payments that may still be offered for a trip. A posting already linked to a booking is
    /// left out, except the one named by keep, so the booking being edited still finds its own.
    /// </summary>
    public static IReadOnlyList<TripPayment> For(
        Trip trip, IEnumerable<Account> accounts, IEnumerable<Posting> postings,
        IEnumerable<TravelBooking> bookings, Guid? keep = null)
    {
        // Duplicate account numbers keep the first account instead of throwing on the dictionary
        // key.
        var chart = accounts.GroupBy(a => a.Number).ToDictionary(g => g.Key, g => g.First());

        var taken = bookings.Select(b => b.Posting).OfType<Guid>()
            .Where(p => keep is not { } k || p != k).ToHashSet();
        var (first, last) = Window(trip);

        // A posting without a Uid can never be linked back from a booking, so it is not offered.
        return [.. postings
            .Where(p => p.Uid is { } uid && !taken.Contains(uid))
            .Where(p => (first is null || string.CompareOrdinal(p.Date, first) >= 0)
                     && (last  is null || string.CompareOrdinal(p.Date, last)  <= 0))
            .Select(p => new { Posting = p, From = PaidFrom(p, chart) })
            .Where(x => x.From is not null)
            .Select(x => new TripPayment(x.Posting, x.From!))
            .OrderByDescending(x => x.Posting.Date, StringComparer.Ordinal)
            .ThenBy(x => x.Posting.Text, StringComparer.CurrentCulture)];
    }

    /// <summary>
    /// What fills the <em>Pay from</em> sheet when it is chosen. Taken from the chosen
    /// posting and nothing else.
    /// </summary>
    public static TravelBooking DraftFor(
        TripPayment payment, Trip trip, IEnumerable<string> companies, IReadOnlyList<string> receipts)
    {
        var posting = payment.Posting;
        // The trimmed text becomes the booking title and is what supplier names are searched in.
        var text = posting.Text.Trim();

        // The amount on the trip's side of the exchange, and its currency.
        bool foreign = posting.CounterAmount is not null && !string.IsNullOrWhiteSpace(posting.CounterCurrency);

        // The longest matching company name wins, so a name that contains a shorter one is
        // preferred over it. Blank names are skipped, since an empty string matches any text.
        string? supplier = companies
            .Where(c => c.Trim().Length > 0 && text.Contains(c.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(c => c.Trim().Length).FirstOrDefault();

        var paidBy = payment.PaidFrom.PersonTitle;

        return new TravelBooking
        {
            Title        = text,
            TripTitle    = trip.Title,
            Status       = BookingStatus.Paid,
            SupplierTitle= supplier?.Trim(),
            Date         = posting.Date,
            Amount       = Math.Abs(foreign ? posting.CounterAmount!.Value : posting.Amount),
            Currency     = (foreign ? posting.CounterCurrency : posting.Currency
                            ?? payment.PaidFrom.Currency)?.Trim().ToUpperInvariant(),
            Reference    = string.IsNullOrWhiteSpace(posting.Reference) ? null : posting.Reference!.Trim(),
            // Offered only when the account's owner is one of the people
            // listed on the trip.
            PayerTitle   = paidBy is not null && trip.PersonTitles.Contains(paidBy) ? paidBy : null,
            DocumentPath = receipts.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r))?.Trim(),
            Posting      = posting.Uid,
        };
    }

    /// <summary>
    /// Only the first ten characters are read, so a value carrying a time after the day still
    /// parses. Anything shorter or malformed gives null.
    /// </summary>
    internal static DateOnly? Day(string? iso) => iso is { Length: >= 10 }
        && DateOnly.TryParseExact(iso[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var day) ? day : null;
}
