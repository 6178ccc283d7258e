namespace Trail.Engine.Ledger;

/// <summary>
/// Pure rules for what balances mean, derived from postings
/// </summary>
/// <remarks>
/// Which accounts are kept and what they may name live in <see cref="LedgerRules"/>; this class only reads them.
/// </remarks>
public static class Balances
{
    /// <summary>Whether a posting is kept in the counter account's own currency rather than the primary one</summary>
    private static bool TakesCounter(Posting posting, Account account)
        => account.Currency is not null && posting.CounterCurrency is not null && posting.CounterAmount is not null && account.Currency == posting.CounterCurrency;

    /// <summary>The amount of a posting in the account's own currency</summary>
    public static decimal AmountFor(Posting posting, Account account) => TakesCounter(posting, account) ? posting.CounterAmount!.Value : posting.Amount;

    /// <summary>The currency of a posting in the account's own terms</summary>
    public static string? CurrencyFor(Posting posting, Account account) => TakesCounter(posting, account) ? posting.CounterCurrency : posting.Currency;

    /// <summary>
    /// The effect that one posting has on an account's balance
    /// </summary>
    /// <remarks>
    /// Zero when the account is not on the posting, or a posting that nets to nothing.
    /// </remarks>
    public static decimal EffectOn(Posting posting, Account account)
    {
        var debit = posting.Debit == account.Number;
        var credit = posting.Credit == account.Number;
        if (!debit && !credit) return 0;          // not on this posting
        // Both sides cancel, so an account debited and credited in one posting keeps its balance.
        if (debit && credit) return 0;            // a self-posting nets to nothing
        var amount = AmountFor(posting, account);      // what the account sees, in its own currency
        // The sign follows the account kind: a debit raises an account that grows on debit and
        // lowers the others, and a credit does the opposite.
        return AccountKinds.IncreasesOnDebit(account.Kind) == debit ? amount : -amount;
    }

    /// <summary>
    /// The balance of an account at a point in time — the account's own opening plus its postings up to and including <paramref name="on"/> (all of them when null)
    /// </summary>
    public static decimal BalanceAt(IEnumerable<Posting> postings, Account account, string? on = null)
    {
        var balance = account.Opening;
        foreach (var posting in postings)
        {
            // Dates compare ordinally, so they must share one sortable form such as yyyy-MM-dd;
            // postings after the cut-off are skipped, not ended on, since they need not be in date
            // order.
            if (on is not null && string.CompareOrdinal(posting.Date, on) > 0) continue;
            balance += EffectOn(posting, account);
        }
        // Rounding happens once on the sum, so small parts are not rounded away one by one.
        return RoundCents(balance);
    }

    /// <summary>
    /// The net movement of an account over a date range, inclusive — without the opening, so it is comparable across periods
    /// </summary>
    /// <remarks>
    /// This is the figure the charts and comparisons plot: a balance carries everything since the account opened, so two spans of the same length were never the same thing.
    /// </remarks>
    public static decimal MovementBetween(IEnumerable<Posting> postings, Account account, string from, string to)
    {
        var movement = 0m;
        foreach (var posting in postings)
        {
            if (string.CompareOrdinal(posting.Date, from) < 0) continue;
            if (string.CompareOrdinal(posting.Date, to) > 0) continue;
            movement += EffectOn(posting, account);
        }
        return RoundCents(movement);
    }

    /// <summary>The postings of a ledger that name a currency in which an account does not keep its balance</summary>
    /// <remarks>
    /// This is an error of the entries, and it is caught before the ledger is sent.
    /// </remarks>
    public static IReadOnlyList<CurrencyMismatch> CurrencyMismatches(IEnumerable<Account> accounts, IEnumerable<Posting> postings)
    {
        var byNumber = LastByNumber(accounts);
        var mismatches = new List<CurrencyMismatch>();
        foreach (var posting in postings)
        {
            // A posting that names no currency takes its account's own, and cannot disagree with it.
            if (string.IsNullOrEmpty(posting.Currency)) continue;
            foreach (var number in new[] { posting.Debit, posting.Credit })
            {
                // A self-posting already says the same thing of its account twice.
                if (number is null || !byNumber.TryGetValue(number.Value, out var account) || string.IsNullOrEmpty(account.Currency) || posting.Debit == posting.Credit) continue;
                // The currency is read in the account's own terms, so a posting kept in the
                // account's counter currency is not taken for a conflict.
                if (CurrencyFor(posting, account) is { Length: > 0 } used && used != account.Currency) mismatches.Add(new CurrencyMismatch(posting, account, used));
            }
        }
        return mismatches;
    }

    /// <summary>The postings of one account, oldest first</summary>
    public static IReadOnlyList<Posting> PostingsFor(IEnumerable<Posting> postings, Account account)
        => [.. postings.Where(posting => posting.Debit == account.Number || posting.Credit == account.Number).OrderBy(posting => posting.Date, StringComparer.Ordinal).ThenBy(posting => posting.Line)];

    /// <summary>A running statement of one account's postings, with the running balance, the effect of each posting, and the other side</summary>
    public static IReadOnlyList<AccountStatementRow> Statement(IEnumerable<Posting> postings, Account account, string? from = null, string? to = null)
    {
        var rows = new List<AccountStatementRow>();
        var balance = account.Opening;
        foreach (var posting in PostingsFor(postings, account))
        {
            var effect = EffectOn(posting, account);
            // The running balance goes through every posting from the opening, including those
            // before the range, so the first shown row carries the true balance.
            balance = RoundCents(balance + effect);
            if (from is not null && string.CompareOrdinal(posting.Date, from) < 0) continue;
            if (to is not null && string.CompareOrdinal(posting.Date, to) > 0) continue;
            // The other side is the opposite account, or null when that side has none.
            rows.Add(new AccountStatementRow(posting, effect, balance, posting.Debit == account.Number ? posting.Credit : posting.Debit));
        }
        return rows;
    }

    /// <summary>The balance of every account as at a point in time, keyed by account number</summary>
    public static IReadOnlyDictionary<int, decimal> AllAt(IReadOnlyCollection<Posting> postings, IEnumerable<Account> accounts, string? on = null)
        => accounts.ToDictionary(account => account.Number, account => BalanceAt(postings, account, on));

    /// <summary>Postings that name account numbers that are not in a known chart</summary>
    public static IReadOnlyList<UnknownAccount> UnknownAccounts(IEnumerable<Posting> postings, IReadOnlySet<int> known)
    {
        var unknown = new List<UnknownAccount>();
        foreach (var posting in postings)
        {
            foreach (var number in new[] { posting.Debit, posting.Credit })
            {
                if (number is not null && !known.Contains(number.Value)) unknown.Add(new UnknownAccount(posting, number.Value));
            }
        }
        return unknown;
    }

    /// <summary>Postings that put one and the same account on both sides — a tool of a currency conversion, and otherwise an error</summary>
    /// <remarks>
    /// Its net effect on any balance is zero, which is why a ledger that nets to zero per entry accepts it — so a chart both new and broken reads empty.
    /// </remarks>
    public static IReadOnlyList<Posting> SelfPostings(IEnumerable<Posting> postings)
        => [.. postings.Where(posting => posting.Debit is not null && posting.Debit == posting.Credit)];

    /// <summary>The accounts of a chart by number — the last one, which in an append-only chart is the current one</summary>
    internal static Dictionary<int, Account> LastByNumber(IEnumerable<Account> accounts)
    {
        var byNumber = new Dictionary<int, Account>();
        // A later entry with the same number replaces an earlier one.
        foreach (var account in accounts) byNumber[account.Number] = account;
        return byNumber;
    }

    /// <summary>Round a computed amount to cents, halves upward</summary>
    public static decimal RoundCents(decimal amount) => decimal.Floor(amount * 100 + 0.5m) / 100;
}
