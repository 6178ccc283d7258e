/*
 * Builds income statement, cash-out and balance sheet reports by folding the account tree of one
 * account kind into nested ReportGroups with cent-rounded totals. Each report passes ReportSection
 * a per-account figure function. FoldGroup applies it recursively to every account. It can drop
 * zero accounts and empty child groups, and it converts amounts through a currency-aware callback.
 * Missing adds up, across the subtree, the entries that are not marked as part of the total.
 * FlattenReport lists accounts depth-first, with a group's own accounts before those of its
 * children.
 */
namespace Trail.Engine.Ledger;

public sealed record CashOut(
    string From, string To,
    ReportGroup Expense, ReportGroup Settled,
    decimal ExpenseTotal, decimal SettledTotal, decimal Total);

public sealed record BalanceSheet(
    string? On, ReportGroup Assets, ReportGroup Liabilities,
    decimal AssetTotal, decimal LiabilityTotal, decimal Net);

public static class Reports
{
    /// <summary>
    /// The default conversion returns the amount unchanged and ignores the currency, so without
    /// options no entry ends up with a null conversion.
    /// </summary>
    static readonly Func<decimal, string, decimal?> Same = (amount, _) => amount;

    public static ReportGroup ReportSection(
        IEnumerable<Account> accounts,
        AccountKind kind,
        Func<Account, decimal> figure,
        ReportOptions? options = null)
        => FoldGroup(Chart.AccountTree(accounts, kind), figure, options?.HideEmpty ?? false, options?.Convert ?? Same);

    static ReportGroup FoldGroup(AccountGroup group, Func<Account, decimal> figure, bool hideEmpty, Func<decimal, string, decimal?> convert)
    {
        var entries = new List<ReportAccount>();
        foreach (var account in group.Accounts)
        {
            var amount = Balances.RoundCents(figure(account));
            // The zero test runs on the rounded amount, so a figure of 0.004 rounds to 0 and is
            // hidden.
            if (hideEmpty && amount == 0) continue;
            var converted = convert(amount, account.Currency);
            // When the conversion returns null, the converted value is stored as 0 and the rounded
            // original amount is kept beside it.
            entries.Add(new ReportAccount(account,
                converted is null ? 0m : Balances.RoundCents(converted.Value),
                amount, converted is not null));
        }

        // With hideEmpty, a child is kept only if its total is nonzero or it has direct accounts.
        // A child whose grandchildren hold +5 and -5 totals 0, has no accounts of its own, and is
        // dropped.
        var children = group.Children
            .Select(child => FoldGroup(child, figure, hideEmpty, convert))
            .Where(child => !hideEmpty || child.Total != 0 || child.Accounts.Count > 0)
            .ToList();

        var entrySum = entries.Sum(entry => entry.Amount);
        var childSum = children.Sum(child => child.Total);
        // The group total is the rounded sum of its entry amounts and its kept children's totals,
        // so hidden children add nothing.
        return new ReportGroup(
            group.Name, group.Path, entries, children,
            Balances.RoundCents(entrySum + childSum),
            entries.Count(entry => !entry.InTotal) + children.Sum(child => child.Missing));
    }

    public static IncomeStatement IncomeStatement(
        IReadOnlyCollection<Account> accounts,
        IReadOnlyCollection<Posting> postings,
        string from,
        string to,
        ReportOptions? options = null)
    {
        var income = ReportSection(accounts, AccountKind.Income,
            account => Balances.MovementBetween(postings, account, from, to), options);
        var expense = ReportSection(accounts, AccountKind.Expense,
            account => Balances.MovementBetween(postings, account, from, to), options);
        // The net is income minus expense, e.g. 1200.00 - 450.25 = 749.75.
        return new IncomeStatement(from, to, income, expense,
            income.Total, expense.Total, Balances.RoundCents(income.Total - expense.Total));
    }

    /// <summary>Payments made in the period from asset accounts, summed per receiving
    /// expense or liability account.</summary>
    public static CashOut CashOut(
        IReadOnlyCollection<Account> accounts,
        IEnumerable<Posting> postings,
        string from,
        string to,
        ReportOptions? options = null)
    {
        // This number-to-account lookup classifies both sides of each posting.
        var byNumber = Balances.LastByNumber(accounts);

        var paid = new Dictionary<int, decimal>();
        foreach (var posting in postings)
        {
            // Dates are compared as ordinal strings and both ends are inclusive, so they only
            // filter correctly when their text order matches time order.
            if (string.CompareOrdinal(posting.Date, from) < 0 || string.CompareOrdinal(posting.Date, to) > 0) continue;
            // Postings that lack either a credit or a debit account are skipped.
            if (posting.Credit is not { } creditNumber || posting.Debit is not { } debitNumber) continue;
            if (!byNumber.TryGetValue(creditNumber, out var credit) || credit.Kind != AccountKind.Asset) continue;
            if (!byNumber.TryGetValue(debitNumber, out var debit)
                || debit.Kind is not (AccountKind.Liability or AccountKind.Expense)) continue;
            // The running sum is rounded after every addition, keyed by the receiving account.
            paid[debitNumber] = Balances.RoundCents(paid.GetValueOrDefault(debitNumber) + posting.Amount);
        }

        // Both sections read the same paid map, and ReportSection picks accounts by kind, so each
        // paid account lands in the section for its own kind.
        var expense = ReportSection(accounts, AccountKind.Expense,
            account => paid.GetValueOrDefault(account.Number), options);
        var settled = ReportSection(accounts, AccountKind.Liability,
            account => paid.GetValueOrDefault(account.Number), options);
        return new CashOut(from, to, expense, settled,
            expense.Total, settled.Total, Balances.RoundCents(expense.Total + settled.Total));
    }

    public static BalanceSheet BalanceSheet(
        IReadOnlyCollection<Account> accounts,
        IReadOnlyCollection<Posting> postings,
        string? on = null,
        ReportOptions? options = null)
    {
        var assets = ReportSection(accounts, AccountKind.Asset,
            account => Balances.BalanceAt(postings, account, on), options);
        var liabilities = ReportSection(accounts, AccountKind.Liability,
            account => Balances.BalanceAt(postings, account, on), options);
        // The net is assets minus liabilities, e.g. 1000.00 - 250.50 = 749.50.
        return new BalanceSheet(on, assets, liabilities,
            assets.Total, liabilities.Total, Balances.RoundCents(assets.Total - liabilities.Total));
    }

    public static IReadOnlyList<ReportAccount> FlattenReport(ReportGroup group)
    {
        var result = new List<ReportAccount>();
        result.AddRange(group.Accounts);
        result.AddRange(group.Children.SelectMany(FlattenReport));
        return result;
    }
}
