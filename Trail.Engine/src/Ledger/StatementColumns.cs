namespace Trail.Engine.Ledger;

/// <summary>
/// Column positions of a bank statement sheet. A position of -1 marks a column the statement does not have.
/// </summary>
public record StatementColumns
{
    /// <summary>Booking date column position.</summary>
    public required int Date { get; init; }

    /// <summary>Value/settlement date column position; -1 when the statement has none.</summary>
    public int ValueDate { get; init; } = -1;

    /// <summary>Text/description column position.</summary>
    public required int Text { get; init; }

    /// <summary>Debit amount; -1 when the statement has no debit/credit pair.</summary>
    public int Debit { get; init; } = -1;

    /// <summary>Credit amount; -1 alongside <see cref="Debit"/>.</summary>
    public int Credit { get; init; } = -1;

    /// <summary>Signed amount column used by sources that have one instead of a debit/credit pair.</summary>
    public int Amount { get; init; } = -1;

    /// <summary>Fee column; -1 when the statement has none.</summary>
    public int Fee { get; init; } = -1;

    /// <summary>Running balance column; -1 when the statement has none.</summary>
    public int Balance { get; init; } = -1;

    /// <summary>Transaction currency column; -1 when the statement has none.</summary>
    public int Currency { get; init; } = -1;

    /// <summary>Transaction status column; -1 when the statement has none.</summary>
    public int Status { get; init; } = -1;
}
