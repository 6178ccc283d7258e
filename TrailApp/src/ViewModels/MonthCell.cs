namespace TrailApp.ViewModels;

/// <summary>
/// One date cell in the month and year views: its date, whether it
/// belongs to the shown month, whether it is today, the lines shown
/// in it, the text for lines that did not fit, and an optional
/// one-line overview.
/// </summary>
public record MonthCell(
    string Day,
    string Number,
    bool InMonth,
    bool IsToday,
    IReadOnlyList<MonthLine> Lines,
    string More,
    string? Summary)
{
    /// <summary>True when the cell carries a one-line overview.</summary>
    public bool HasSummary => Summary is not null;
}
