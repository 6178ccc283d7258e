
namespace Trail.Engine.Plan;

/// <summary>
/// What crosses a note boundary when an entry or a task is copied onto another day.
/// </summary>
public static class PlanCopy
{
    /// <summary>An entry as it reads on another day — a fresh identity, its source dropped;
    /// a cancelled attendance arrives unanswered.</summary>
    public static PeriodEntry Entry(PeriodEntry entry, string day) => entry with
    {
        Uid = Guid.Empty, Day = day, Source = null,
        Attendance = entry.Attendance == "cancelled" ? "unanswered" : entry.Attendance,
        Lines = new LineRange(0, 0), Complete = true,
    };

    /// <summary>A task as it reads on another day — a fresh identity, its source cleared and
    /// opened as to do; its start, scheduled and due dates move by as many days as the task
    /// itself moves.</summary>
    public static TaskLine Task(TaskLine task, string day)
    {
        // The shift is how far the task's placing date moves, so moving a task scheduled on the
        // 3rd to the 5th moves its due date two days as well.
        var placed = PlacedOn(task);
        // With nothing to place the task by, dates stay as written.
        var shift = placed is not null ? Days(placed, day) : 0;
        return task with
        {
            Uid = Guid.Empty, Day = day, Path = "", Line = -1, Raw = "", Status = "todo", StatusChar = " ",
            Done = null, Cancelled = null, Created = null,
            Start = Move(task.Start, shift), Scheduled = Move(task.Scheduled, shift), Due = Move(task.Due, shift),
        };
    }

    /// <summary>The point in time a task is placed at — its scheduled date, else its due date,
    /// else its day. Null where there is nothing to point at.</summary>
    public static string? PlacedOn(TaskLine task) => task.Scheduled ?? task.Due ?? task.Day;

    /// <summary>
    /// Values that do not parse are returned untouched, and a moved value keeps only its date part.
    /// </summary>
    private static string? Move(string? iso, int days) =>
        iso is not null && days != 0 && TryDate(iso, out var date) ? Iso(date.AddDays(days)) : iso;

    /// <summary>
    /// An unparseable date on either side yields no shift rather than failing.
    /// </summary>
    private static int Days(string from, string to) =>
        TryDate(from, out var start) && TryDate(to, out var end) ? end.DayNumber - start.DayNumber : 0;

    /// <summary>
    /// Only the first ten characters are read, so a value carrying a time after its date still
    /// parses.
    /// </summary>
    private static bool TryDate(string iso, out DateOnly date) =>
        DateOnly.TryParseExact(iso.Length >= 10 ? iso[..10] : iso, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);

    private static string Iso(DateOnly date) =>
        date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
