using Trail.Engine.Plan;
using Trail.Engine.Text;

namespace Trail.Engine.Para;

/// <summary>
/// Queries over checklist lines.
/// </summary>
public static class ProjectTasks
{
    /// <summary>
    /// Open tasks that link to a given note, in the order they were given.
    /// </summary>
    public static IReadOnlyList<T> TasksAbout<T>(IEnumerable<T> tasks, string title) where T : TaskLine
    {
        // The title is folded once here so that each link is compared by ordinal equality against
        // the same folded form.
        string wanted = CaseFold.Fold(title);
        List<T> result = [];
        result.AddRange(tasks
            .Where(task => task.IsOpen && task.Links.Any(link => CaseFold.Fold(link.Title) == wanted)));
        return result.AsReadOnly();
    }

    /// <summary>
    /// For each linked note the number of open tasks that link to it, keyed by the
    /// folded title.
    /// </summary>
    public static IReadOnlyDictionary<string, int> OpenTaskCounts(IEnumerable<TaskLine> tasks)
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (TaskLine task in tasks)
        {
            if (!task.IsOpen)
            {
                continue;
            }
            // Distinct keeps a task that links to the same note twice, even with different casing,
            // from counting twice for it.
            foreach (string linked in task.Links.Select(link => CaseFold.Fold(link.Title)).Distinct(StringComparer.Ordinal))
            {
                // A link with no title folds to empty and is not counted under an empty key.
                if (linked == "")
                {
                    continue;
                }
                counts[linked] = counts.GetValueOrDefault(linked) + 1;
            }
        }
        return counts;
    }
}
