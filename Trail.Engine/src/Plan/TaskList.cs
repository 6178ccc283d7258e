namespace Trail.Engine.Plan;

/// <summary>A bucket of an assembled task list: the group and its tasks in
/// display order. Generic over the row type so each surface keeps its own
/// record and nothing else changes when a list grows a prop.</summary>
public sealed record TaskListGroup<T>(TaskGroup Group, IReadOnlyList<T> Items);

/// <summary>How the tasks surface sorts together — the heading, the
/// priority, and the order inside a group. Pure functions of values the
/// server already placed and parsed.</summary>
public static class TaskList
{
    /// <summary>What a task is about when. Scheduled is when you mean to
    /// work; the rest are the date that mattered anyway. Day is the heading
    /// a task was written under — still the right day for a line that never
    /// got the prop, so an old note is placed exactly where it always was.</summary>
    public static string? Placed(TaskLine task) => task.Scheduled ?? task.Due ?? task.Day;

    /// <summary>When a finished task finished: cancelled ones stop at their
    /// own date, and a task closed without one falls back to the other
    /// date.</summary>
    public static string? Finished(TaskLine task) =>
        task.Status == "cancelled" ? (task.Cancelled ?? task.Done) : (task.Done ?? task.Cancelled);

    /// <summary>The ladder, highest first; an absent or unknown priority
    /// reads as none, because a task nobody weighted is not one nobody
    /// dismissed.</summary>
    private static readonly string[] PriorityOrder =
        ["highest", "high", "medium", "none", "low", "lowest"];

    /// <summary>
    /// A priority missing from the ladder gets rank 3, which is the position of "none", so unknown
    /// and absent values sort together.
    /// </summary>
    public static int PriorityRank(TaskLine task) =>
        Array.IndexOf(PriorityOrder, task.Priority ?? "none") is >= 0 and var rank ? rank : PriorityOrder.Length / 2;

    /// <summary>The heading a task sorts under at a given today. Comparisons
    /// happen in the shared Iso form, so one ordinal compare is the whole of
    /// it; an open undated task is its own bucket and never lands in Done by
    /// accident of having no date to land on.</summary>
    public static TaskGroup GroupOf(TaskLine task, string today)
    {
        // Closed tasks go to Done whatever their dates, before any date is looked at.
        if (!task.IsOpen) return TaskGroup.Done;
        var placed = Placed(task);
        if (placed is null) return TaskGroup.Undated;
        // Ordinal compare of "yyyy-MM-dd" strings matches date order only while every value uses
        // that exact zero-padded form.
        var after = string.CompareOrdinal(placed, today);
        return after > 0 ? TaskGroup.Upcoming : after == 0 ? TaskGroup.Today : TaskGroup.Late;
    }

    /// <summary>Whether a line answers a search: every word the user typed
    /// is present somewhere on the same line — its words, the notes it links
    /// to, its tags. Case- and accent-insensitive.</summary>
    public static bool Matches(TaskLine task, string? search)
    {
        if (string.IsNullOrWhiteSpace(search)) return true;
        // Text, link titles and tags are joined with spaces, so a typed word may match across the
        // boundary of two of them.
        var haystack = string.Join(' ', new[] { task.Text }.Concat(task.Links.Select(l => l.Title)).Concat(task.Tags));
        // Every word must appear; repeated spaces yield no empty words, and a search of only
        // spaces was already treated as matching all.
        return search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => System.Globalization.CultureInfo.InvariantCulture.CompareInfo
                .IndexOf(haystack, word, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0);
    }

    /// <summary>The whole assembly: which rows show, filtered and searched,
    /// grouped per its definition, every group's rows in display order.
    /// Generic over the row type because each surface has its own record;
    /// dates compare as Iso strings and priorities as the one fixed
    /// ladder.</summary>
    public static IReadOnlyList<TaskListGroup<T>> Build<T>(
        IEnumerable<T> items, Func<T, TaskLine> task, string today,
        TaskShow show, string? search = null, string? priority = null)
    {
        // Any TaskShow other than Open or Done keeps every row.
        var visible = items
            .Where(i => show == TaskShow.Open ? task(i).IsOpen
                : show == TaskShow.Done ? !task(i).IsOpen
                : true)
            .Where(i => priority is null || string.Equals(task(i).Priority ?? "none", priority, StringComparison.OrdinalIgnoreCase))
            .Where(i => Matches(task(i), search))
            .ToList();

        var groups = new List<TaskListGroup<T>>();
        // Groups come out in the enum's declared order, which is therefore the display order of
        // the headings.
        foreach (var group in Enum.GetValues<TaskGroup>())
        {
            var ordered = visible.Where(i => GroupOf(task(i), today) == group);
            ordered = (group switch
            {
                // Earliest date first, then priority; file and line break
                // any remaining tie.
                TaskGroup.Late or TaskGroup.Upcoming
                    => ordered.OrderBy(i => Placed(task(i)), StringComparer.Ordinal)
                        .ThenBy(i => PriorityRank(task(i))),
                // Newest first; a row with no finish date sorts below the
                // rows that have one.
                TaskGroup.Done
                    => ordered.OrderBy(i => Finished(task(i)) is null)
                        .ThenByDescending(i => Finished(task(i)), StringComparer.Ordinal)
                        .ThenByDescending(i => Placed(task(i)), StringComparer.Ordinal),
                _ => ordered.OrderBy(i => PriorityRank(task(i)))
            }).ThenBy(i => task(i).Path, StringComparer.Ordinal).ThenBy(i => task(i).Line);
            var rows = ordered.ToList();
            // Empty groups are left out rather than returned with no items.
            if (rows.Count > 0) groups.Add(new TaskListGroup<T>(group, rows));
        }
        return groups;
    }
}
