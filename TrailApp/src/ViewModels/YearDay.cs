namespace TrailApp.ViewModels;

/// <summary>
/// One cell of the year view, the same miniature a small
/// appointment book uses. A marked day has a note on it; today
/// gets an outline. The cell opens that day.
/// </summary>
public record YearDay(
    string Day,
    string Number,
    bool InMonth,
    bool IsToday,
    bool HasNote)
{
    /// <summary>
    /// A cell reaching out of the shown month is the same shape
    /// but does not open: its day belongs to the neighbouring month,
    /// which has a calendar of its own.
    /// </summary>
    public bool Opens => InMonth;
}
