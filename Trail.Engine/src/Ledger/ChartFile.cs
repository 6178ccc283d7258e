namespace Trail.Engine.Ledger;

/// A parsed chart — the accounts in file order, plus what didn't parse.
public sealed record ChartFileContent(
    IReadOnlyList<ChartLine> Lines,
    IReadOnlyList<ChartProblem> Problems);

/// One row's change vs the current chart. `Existing` is the chart's matching account,
/// `null` for an account created fresh. `Note` is the note column verbatim; `null` leaves
/// the note unchanged. `Kind` is the disposition decided for this row.
public sealed record ChartChange(
    ChartLine Line,
    Account? Existing,
    ChartChangeKind Kind,
    IReadOnlyDictionary<string, object?> Fields,
    string? Note = null);
