namespace Trail.Engine.Ledger;

/// <summary>
/// How a bank-statement row will be booked once the plan is committed.
/// </summary>
public record ImportRule(string Match, int Account, bool Learned = false);

/// <summary>
/// Everything the importer needs to plan a batch of statement rows: the
/// chart, the rules, what is already in the ledger, the matchable bills,
/// and the knobs.
/// </summary>
public record ImportOptions
{
    /// <summary>
    /// The ledger account the statement rows are filed into; a proposal whose counter-account
    /// equals it is flagged as SameAccount.
    /// </summary>
    public required int IntoAccount { get; init; }
    public required IReadOnlyList<Account> Accounts { get; init; }
    /// <summary>
    /// An empty list means no row is booked by a rule.
    /// </summary>
    public IReadOnlyList<ImportRule> Rules { get; init; } = [];
    /// <summary>Already-booked postings, for duplicate detection.</summary>
    public IReadOnlyList<Posting> Existing { get; init; } = [];
    /// <summary>
    /// Open bills a row can settle; an empty list means no row is matched to a bill.
    /// </summary>
    public IReadOnlyList<BillForMatching> Bills { get; init; } = [];
    /// <summary>How many days a row's card mirror may lag its statement.</summary>
    public int MirrorWindow { get; init; } = 3;
    /// <summary>Payroll or other provider names that skip the card mirror.</summary>
    public IReadOnlyList<string> PaymentProviders { get; init; } = [];
}

/// <summary>
/// One bank row and how it will import: its key, its status, and the posting
/// or bills it books against.
/// </summary>
public record ImportProposal
{
    public required BankStatementRow Row { get; init; }
    /// <summary>The <c>FITID</c> when the export has one, otherwise a date-and-amount signature.</summary>
    public required string Key { get; init; }
    public required ProposalStatus Status { get; init; }
    public Posting? Posting { get; init; }
    public int? CounterAccount { get; init; }
    public MatchedBy? MatchedBy { get; init; }
    /// <summary>The counter-account is the account being filed — a chart inconsistency, not a fact.</summary>
    public bool SameAccount { get; init; }
    public BillMatch? Settles { get; init; }
    /// <summary>A payment clearing several bills.</summary>
    public int? LegCount { get; init; }
    /// <summary>
    /// Empty unless the payment clears several bills; defaults to an empty list so callers never
    /// see null.
    /// </summary>
    public IReadOnlyList<BillLine> Legs { get; init; } = [];
    /// <summary>The booked posting this row already covers, when the match is on the row's own amount.</summary>
    public Posting? MirrorOf { get; init; }
    /// <summary>The still-open posting that the card charge tips over to closed.</summary>
    public Posting? Completes { get; init; }
}

/// <summary>
/// The reviewable outcome of planning a statement: one <see cref="ImportProposal"/>
/// per row, with the roll-up counts.
/// </summary>
public record ImportPlan
{
    public required IReadOnlyList<ImportProposal> Proposals { get; init; }
    /// <summary>
    /// Ready, NeedsAttention and Skipped count proposals by status, so with one status per row they
    /// add up to the number of proposals.
    /// </summary>
    public int Ready { get; init; }
    public int NeedsAttention { get; init; }
    public int Skipped { get; init; }
    /// <summary>Signed sum of the rows that will book as-is.</summary>
    public decimal ReadyTotal { get; init; }
    public int Settled { get; init; }
}
