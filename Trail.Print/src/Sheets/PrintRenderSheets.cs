/*
 * Immutable records that carry already-formatted text for printed report and statement sheets,
 * with signs kept as bool flags beside their text amounts.
 */
namespace Trail.Print.Sheets;

public sealed record ReportSheetSection(
    string Title,
    string TotalLabel,
    string Total,
    bool Negative,
    IReadOnlyList<ReportSheetRow> Rows);

public sealed record ReportSheet(
    string Title,
    IReadOnlyList<string> Meta,
    IReadOnlyList<LedgerStat> Stats,
    IReadOnlyList<ReportSheetSection> Sections,
    IReadOnlyList<string> Notes,
    LedgerFooter Footer);

/// <summary>
/// Every amount here is a string, so NegativeBalance carries the sign of Balance.
/// </summary>
public sealed record StatementSheetRow(
    string Date,
    string Text,
    string Reference,
    string Other,
    string Inward,
    string Outward,
    string Balance,
    bool NegativeBalance);

/// <summary>
/// Opening and Closing have no matching StatementSheetRow field.
/// </summary>
public sealed record StatementSheetLabels(
    string Date,
    string Text,
    string Other,
    string Inward,
    string Outward,
    string Balance,
    string Opening,
    string Closing);
