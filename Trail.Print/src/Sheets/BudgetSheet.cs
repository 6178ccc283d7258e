/*
 * Holds one budget sheet's data as an immutable positional record: titles, month labels, flow and
 * balance rows, their notes and a footer.
 */
namespace Trail.Print.Sheets;

public sealed record BudgetSheet(
    string Title,
    IReadOnlyList<string> Meta,
    IReadOnlyList<string> MonthLabels,
    int ClosedThrough,
    bool OpeningProjected,
    BudgetSheetLabels Labels,
    IReadOnlyList<BudgetFlowRow> Flows,
    IReadOnlyList<BudgetBalanceRow> Balances,
    IReadOnlyList<string> FlowNotes,
    IReadOnlyList<string> BalanceNotes,
    LedgerFooter Footer);
