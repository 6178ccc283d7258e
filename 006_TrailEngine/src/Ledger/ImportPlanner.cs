namespace Trail.Engine.Ledger;

/// <summary>Turns statement rows into postings, and a decision on a row into a rule for the next import.</summary>
public static class ImportPlanner
{
    /// <summary>
    /// The posting that books <paramref name="row"/> between the account the statement is filed into and
    /// <paramref name="counter"/>: money that came in is debited to <paramref name="into"/>, money that went out
    /// credited to it. The amount is unsigned; <paramref name="key"/> marks it as imported.
    /// </summary>
    public static Posting PostingFor(BankStatementRow row, string key, int into, int counter) => new()
    {
        Date = row.Date,
        Debit = row.Amount < 0 ? counter : into,
        Credit = row.Amount < 0 ? into : counter,
        Amount = Balances.RoundCents(Math.Abs(row.Amount)),
        Currency = row.Currency,
        Text = row.Text,
        Reference = row.Reference,
        ImportKey = key,
    };

    /// <summary>The rule that books rows from the same payee as <paramref name="row"/> to <paramref name="account"/>.</summary>
    public static ImportRule RuleFrom(BankStatementRow row, int account) =>
        new(Statement.CounterpartyOf(row.Text), account, Learned: true);
}
