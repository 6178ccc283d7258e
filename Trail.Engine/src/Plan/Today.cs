namespace Trail.Engine.Plan;

/// <summary>
/// Today: the day file's own note followed by what stands at its door, one by one.
/// </summary>
public record Today(
    string Day,
    Period Note,
    IReadOnlyList<TaskLine> Overdue,
    IReadOnlyList<TaskLine> DueToday,
    IReadOnlyList<BillDue> Bills,
    Travel.Trip? NextTrip);

/// <summary>Assembles Today from three readers' parts. Pure.</summary>
public static class Agenda
{
    /// <summary>
    /// How far ahead Today reaches for bills.
    /// </summary>
    public const int BillWindowDays = 14;

    public static Today For(
        string isoDay,
        Period? dayNote,
        IEnumerable<TaskLine> tasks,
        IEnumerable<BillDue> bills,
        IEnumerable<Travel.Trip> trips)
    {
        var open = tasks.Where(t => t.IsOpen).ToList();

        // A line without a date of its own falls back to the day on its page, and that is
        // what "overdue" means here: earlier than the day in hand.
        var overdue = open
            .Where(t => (Due(t) ?? t.Day) is { } day && Before(day, isoDay))
            .OrderBy(t => Due(t) ?? t.Day, StringComparer.Ordinal)
            .ToList();

        // Due today, or standing on today's own page without a date of its own.
        var dueToday = open
            .Where(t => Due(t) == isoDay || (Due(t) is null && dayNote is not null && t.Path == dayNote.Path))
            .ToList();

        // Throws unless isoDay is exactly "yyyy-MM-dd". With isoDay "2024-03-20" the horizon is
        // "2024-04-03", and a bill due on that day is still listed.
        var horizon = DateOnly.ParseExact(isoDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            .AddDays(BillWindowDays).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Bills already past due stay in, since only the upper bound is tested.
        var dueBills = bills.Where(b => !Before(horizon, b.DueDate)).OrderBy(b => b.DueDate, StringComparer.Ordinal).ToList();

        // The earliest trip not archived, upcoming by its status as of the day in hand,
        // that departs on that day or later.
        var nextTrip = trips
            .Where(t => !t.Archived
                        && Travel.TravelStatuses.IsUpcoming(
                            Travel.TravelStatuses.Effective(t.TravelStatus, t.Departure, t.Return, isoDay))
                        && t.Departure is { Length: >= 10 } d && !Before(d[..10], isoDay))
            .OrderBy(t => t.Departure, StringComparer.Ordinal)
            .FirstOrDefault();

        // Note is declared non-null but carries null when no day note is given.
        return new Today(isoDay, dayNote!, overdue, dueToday, dueBills, nextTrip);
    }

    /// <summary>True for an ISO day earlier than the other.</summary>
    private static bool Before(string day, string other)
    {
        // Only the first ten characters of the first argument are compared, so "2024-03-20T09:00"
        // against "2024-03-21" reads as the day "2024-03-20".
        return string.CompareOrdinal(day[..Math.Min(10, day.Length)], other) < 0;
    }

    /// <summary>A line's own day: `scheduled` where it has one, else `due`.</summary>
    internal static string? Due(TaskLine task) => task.Scheduled ?? task.Due;
}
