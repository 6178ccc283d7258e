namespace Trail.Engine.Ledger;

/// <summary>What <c>documents bills</c> tallies and <c>documents bill</c> carries forward.</summary>
public sealed record AccountBudgetLine
{
    /// <summary>The account, or the account the bills verify postings on.</summary>
    public required int Account { get; init; }

    /// <summary>The expected amount.</summary>
    public decimal Amount { get; init; }

    /// <summary>Once, or monthly or annually.</summary>
    public BudgetRhythm Rhythm { get; init; } = BudgetRhythm.Monthly;

    /// <summary>
    /// The month of the year the amounts fall on — a quarterly charge falling on March,
    /// June, September and December sets a start of March. 1–12, as <see cref="BudgetRhythm"/>.
    /// </summary>
    public int? StartMonth { get; init; }

    /// <summary>From <c>YYYY-MM</c> on and up to <c>ToMonth</c>.</summary>
    public int? FromMonth { get; init; }

    /// <summary>Up to this <c>YYYY-MM</c>.</summary>
    public int? ToMonth { get; init; }

    /// <summary>Who it's with.</summary>
    public string? Note { get; init; }

    /// <summary>
    /// Amounts for single months inside an otherwise constant span — <c>YYYY-MM</c> to cents.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> Overrides { get; init; } = new Dictionary<int, decimal>();

    /// <summary>
    /// The provider an amount reaches the bank through — Klarna for a hosting order, when the
    /// same hosting bill also goes through Stripe. Set only on a bill: it decides which
    /// statement transaction the bill settles, never a posting.
    /// </summary>
    public int? Via { get; init; }
}
