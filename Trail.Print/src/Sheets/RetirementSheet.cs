/*
 * Retirement sheet data as immutable records: each row pairs per-year text with matching negative
 * flags.
 */
namespace Trail.Print.Sheets;

public sealed record RetirementSheetRow(
    RetirementSheetRowKind Kind,
    string Label,
    IReadOnlyList<string> Years,
    IReadOnlyList<bool> Negative)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an object initializer or a with
    /// expression.
    /// </summary>
    public bool PageBefore { get; init; }
}

/// <summary>
/// Leading and Trailing can be omitted and then default to zero.
/// </summary>
public sealed record RetirementSheet(
    string Title,
    IReadOnlyList<string> Meta,
    IReadOnlyList<string> YearLabels,
    IReadOnlyList<RetirementSheetRow> Rows,
    IReadOnlyList<string> Notes,
    LedgerFooter Footer,
    int Leading = 0,
    int Trailing = 0);
