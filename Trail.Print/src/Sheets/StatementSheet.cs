using System.Collections.Generic;

namespace Trail.Print.Sheets;

/// <summary>
/// A period statement ready to lay out: the title, meta lines and stats, the column labels, the
/// opening and closing balances, a table of rows, the text shown when there are none, and a footer.
/// </summary>
public sealed record StatementSheet(
    string Title,
    IReadOnlyList<string> Meta,
    IReadOnlyList<LedgerStat> Stats,
    StatementSheetLabels Labels,
    string Opening,
    string Closing,
    IReadOnlyList<StatementSheetRow> Rows,
    string Empty,
    LedgerFooter Footer);
