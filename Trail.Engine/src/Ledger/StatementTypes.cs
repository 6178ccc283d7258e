namespace Trail.Engine.Ledger;

/// Which side a transfer's other account stands on in the bank's own text.
public enum TransferDirection { From, To }

/// How a bank's export writes its dates.
public enum StatementDateFormat { DayMonthYear, MonthDayYear, YearMonthDay, DayMonthYearDotted }

/// The details of a transfer line in the bank's own statement text, verbatim.
public record StatementTransfer(string Amount, string Currency, TransferDirection Direction);

/// One record of a bank's export, everything already parsed: "19.12.2025" read as the calendar
/// date it names, "-5,00" as −5, the empty balance cell as absent.
public record BankStatementRow
{
    /// <summary>
    /// The row's 1-based line in the export, counting header rows, as a problem's Line does.
    /// </summary>
    public required int Line { get; init; }

    /// The day the money moved, as "YYYY-MM-DD".
    public required string Date { get; init; }

    /// The day it was booked, when the export prints one.
    public string? ValueDate { get; init; }

    /// The bookkeeping text the bank wrote, cleaned of its own prefixes and references.
    public required string Text { get; init; }

    /// The bookkeeping text as the bank wrote it, reference and transfer tail intact.
    public required string RawText { get; init; }

    /// <summary>
    /// The signed amount in the bookkeeping sense: negative spends, whichever column the bank wrote it in.
    /// The fee is already counted against it.
    /// </summary>
    public required decimal Amount { get; init; }

    /// The transaction's currency.
    public required string Currency { get; init; }

    /// The bank's <b>running balance</b> after this record, when its column holds a number.
    public decimal? Balance { get; init; }

    /// A reference number the bank printed, verbatim, when its text carries one.
    public string? Reference { get; init; }

    /// How many records the bank lumped into one statement line.
    public int? BatchCount { get; init; }

    /// <summary>
    /// The transfer read from the raw text; null unless it names a direction, an amount and a
    /// currency.
    /// </summary>
    public StatementTransfer? Transfer { get; init; }

    /// Whether a status column says the transaction happened. Declined and cancelled rows stay in the export.
    public bool Accepted { get; init; }

    /// The export's status cell verbatim.
    public string? Status { get; init; }
}

/// Records that were not imported — never silently dropped.
public enum StatementProblemReason
{
    /// Neither of the record's dates reads as one.
    NoDate,

    /// The record's amount reads as no number.
    NoAmount,
}

/// <summary>
/// A problem keeps the raw line unsplit, so it can be shown exactly as the export wrote it.
/// </summary>
public record StatementProblem(
    /// Where the record sits in the export, counting from its first line.
    int Line,

    /// The record as it appears in the export.
    string Raw,

    /// Why it did not import.
    StatementProblemReason Reason);

/// What a parsed statement contained.
public record ParsedStatement(
    /// Every record that imported, in the export's own order.
    IReadOnlyList<BankStatementRow> Rows,

    /// Every record that did not import, and why.
    IReadOnlyList<StatementProblem> Problems,

    /// The currency the statement states, or the profile's; null when neither gives one.
    string? Currency);

/// One record whose stated balance is not the balance before it plus its amount: the balance expected and
/// the balance the bank stated.
public record BalanceBreak(int Line, decimal Expected, decimal Stated);

/// <summary>
/// Whether an export's records carry on from one another by their running balances, and from what opening
/// balance. See <see cref="Statement.ReconcileStatement"/>.
/// </summary>
public record StatementReconciliation(
    /// Whether every record carries on from the one before it.
    bool Ok,

    /// Every record whose <b>Balance</b> is not the balance before it plus its amount. Empty when <see cref="Ok"/>.
    IReadOnlyList<BalanceBreak> Breaks,

    /// The balance the statement opens on: the oldest accepted record's balance less its amount; null when no
    /// record was accepted.
    decimal? Opening = null);
