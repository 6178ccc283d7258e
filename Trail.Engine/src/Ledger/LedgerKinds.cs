namespace Trail.Engine.Ledger;

/// <summary>How often a budget line's amount falls (<see cref="Budget.ExpandBudgetLine"/>): weekly, every month,
/// every 3rd or 6th month from its anchor; an annual line once at its anchor; a mingled line month by month.</summary>
public enum BudgetRhythm { Weekly, Monthly, Quarterly, Semiannual, Annual, Mingled }

/// <summary>Why a budget-book plan was skipped (<see cref="BudgetSkip"/>).</summary>
public enum BudgetTrouble { WorkbookMalformed, LineNotRecognised, AccountNotRecognised }

/// <summary>Why a posting only nearly matched a payment (<see cref="NearMiss"/>).</summary>
public enum NearMissReason { Account, Date }

/// <summary>What importing a chart row does to the current chart (<see cref="ChartChange"/>).</summary>
public enum ChartChangeKind { New, Changed, Same, KindConflict }

/// <summary>How a statement row will import (<see cref="ImportProposal"/>).</summary>
public enum ProposalStatus
{
    Ready, Importable, NeedsCounterpart, NeedsDecision, NeedsSplit,
    SkippedDuplicate, SkippedSettlementPair, SkippedAlreadyRecorded,
}

/// <summary>What found a statement row's counter-account: a rule, the bill it settles, or the posting it mirrors.</summary>
public enum MatchedBy { Rule, Bill, Mirror }

/// <summary>Why a journal line did not read (<see cref="JournalProblem"/>).</summary>
public enum JournalProblemReason { NoDate, NoAmount, NoAccounts, Unreadable, SplitDoesNotSum, OrphanContinuation }

/// <summary>What is wrong with a drafted posting (<see cref="PostingDraft.Problems"/>).</summary>
public enum PostingProblem { NoDate, NoAmount, SameAccount, UnknownDebit, UnknownCredit }

/// <summary>An amount as the journal writes it, with the counter amount after <c>=</c> when there is one.</summary>
public sealed record ParsedAmount(decimal Amount, string? Currency, decimal? CounterAmount, string? CounterCurrency);

/// <summary>How a report is drawn: empty rows left out, amounts converted to the home currency
/// (null when an amount can't be converted).</summary>
public sealed record ReportOptions
{
    public bool HideEmpty { get; init; }
    public Func<decimal, string, decimal?>? Convert { get; init; }
}

/// <summary>One account in a report: its converted <paramref name="Amount"/>, its own <paramref name="Stated"/>
/// figure, and whether it counted toward the total.</summary>
public sealed record ReportAccount(Account Account, decimal Amount, decimal Stated, bool InTotal);

/// <summary>A group of a report with its accounts, subgroups, total and how many accounts the total misses.</summary>
public sealed record ReportGroup(
    string Name, string Path, IReadOnlyList<ReportAccount> Accounts, IReadOnlyList<ReportGroup> Children,
    decimal Total, int Missing);

/// <summary>Income and expense of a period and the result.</summary>
public sealed record IncomeStatement(
    string From, string To, ReportGroup Income, ReportGroup Expense,
    decimal IncomeTotal, decimal ExpenseTotal, decimal Result);
