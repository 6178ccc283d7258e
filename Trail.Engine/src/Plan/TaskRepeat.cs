using System.Globalization;
using System.Text.RegularExpressions;

namespace Trail.Engine.Plan;

/// <summary>
/// A task's recurrence: <c>every week</c>, <c>every 2 months</c>, <c>every year when done</c>.
/// With <c>when done</c> the next occurrence is counted from the day the task was finished;
/// without it, from the dates the task was set for.
/// </summary>
public sealed partial record TaskRepeat(string Unit, int Every, bool WhenDone)
{
    public static TaskRepeat? Parse(string? rule)
    {
        if (string.IsNullOrWhiteSpace(rule)) return null;
        var m = Rule().Match(rule.Trim());
        if (!m.Success) return null;
        // A missing count means one; a count of zero makes the rule unreadable rather than
        // endless.
        var n = m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 1;
        return n < 1 ? null : new(m.Groups["unit"].Value.ToLowerInvariant(), n,
            m.Groups["done"].Success);
    }

    /// <summary>
    /// Writes the rule back in its canonical lowercase form, so "Every 1 WEEK" and "every week"
    /// compare equal once published.
    /// </summary>
    public override string ToString() =>
        (Every == 1 ? "every " + Unit : $"every {Every.ToString(CultureInfo.InvariantCulture)} {Unit}s")
        + (WhenDone ? " when done" : "");

    /// <summary>The next occurrence of <paramref name="day"/>, walked from the date itself.</summary>
    public string After(string day)
    {
        // Dates must be exactly yyyy-MM-dd; anything else throws here.
        var d = DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var next = Unit switch
        {
            "day" => d.AddDays(Every),
            "week" => d.AddDays(7 * Every),
            "month" => d.AddMonths(Every),
            _ => d.AddYears(Every),
        };
        return next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The scheduled and due dates of the occurrence that follows a finished task, or null when
    /// the task does not repeat. A task with neither date counts as set for its day, or today.
    /// </summary>
    public static (string? Scheduled, string? Due)? Next(Plan.TaskLine task, string today)
    {
        var rule = Parse(task.Recurrence);
        if (rule is null) return null;
        var sched = task.Scheduled; var due = task.Due;
        // With neither date set, the task counts as scheduled on its day, or today when it has
        // none.
        if (sched is null && due is null) sched = task.Day ?? today;
        if (rule.WhenDone)
        {
            // Move both dates so that the later one falls on today, then step on from there.
            var done = new[] { sched, due }.OfType<string>().Max(StringComparer.Ordinal)!;
            // Example: scheduled 2025-03-01, due 2025-03-05, finished 2025-03-10 gives a gap of
            // five days, moving them to 03-06 and 03-10 before the weekly step yields 03-13 and
            // 03-17.
            var gap = DateOnly.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber
                - DateOnly.ParseExact(done, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;
            sched = sched is null ? null : Shift(sched, gap);
            due = due is null ? null : Shift(due, gap);
        }
        // Each date steps on by the rule independently; a date that was unset stays unset.
        return (sched is null ? null : rule.After(sched), due is null ? null : rule.After(due));
    }

    /// <summary>Whether another open task with the same text, recurrence, day and file already stands beside <paramref name="task"/>.</summary>
    public static bool Continued(IEnumerable<Plan.TaskLine> tasks, Plan.TaskLine task) =>
        tasks.Any(t => t.Uid != task.Uid && t.IsOpen
                       && t.Text == task.Text && t.Recurrence == task.Recurrence && t.Day == task.Day
                       && t.Path == task.Path);

    private static string Shift(string day, int days)
    {
        var d = DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days);
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The unit may be plural and any text may sit between it and "when done", so "every 2 Weeks,
    /// when done" parses as two weeks counted from completion.
    /// </summary>
    [GeneratedRegex(@"^every\s+(?:(?<n>\d+)\s+)?(?<unit>day|week|month|year)s?\b(?:.*?(?<done>\bwhen done))?", RegexOptions.IgnoreCase)]
    private static partial Regex Rule();
}
