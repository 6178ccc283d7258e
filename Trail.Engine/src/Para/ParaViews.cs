using Trail.Engine.Text;

namespace Trail.Engine.Para;

/// <summary>A goal with the projects that serve it.</summary>
public sealed record GoalView(ParaGoal Goal, IReadOnlyList<StatusGroup<ParaProject>> Groups);

/// <summary>
/// An area with everything rooted in it, grouped the way it displays: goals with
/// their projects, projects that serve none of those goals, and resources.
/// </summary>
public sealed record AreaView(
    ParaArea Area,
    IReadOnlyList<GoalView> Goals,
    IReadOnlyList<StatusGroup<ParaProject>> Direct,
    IReadOnlyList<ParaResource> Resources)
{
    /// <summary>
    /// The tree drops the trailing section without an area only when this is true.
    /// </summary>
    public bool IsEmpty => Goals.Count == 0 && Direct.Count == 0 && Resources.Count == 0;
}

/// <summary>How the projects view narrows - everything empty shows all.</summary>
public sealed record ProjectFilter(
    string AreaTitle = "",
    string GoalTitle = "",
    ParaStatus? Status = null,
    string Search = "")
{
    public static ProjectFilter Empty { get; } = new();

    /// <summary>
    /// Search is trimmed before the check, so whitespace alone does not count as filtering.
    /// </summary>
    public bool IsFiltering => AreaTitle != "" || GoalTitle != "" || Status is not null || JsText.Trim(Search) != "";

    // The projects view's own narrowing, in the projects' own order.
    public static IReadOnlyList<ParaProject> FilterProjects(
        IEnumerable<ParaProject> projects, IEnumerable<ParaGoal> goals, ProjectFilter filter)
    {
        // The area filter applies first; the status, goal and search filters then narrow whatever
        // that scope returns.
        var scope = filter.AreaTitle == "" ? projects : ParaBoard.ProjectsInArea(filter.AreaTitle, projects, goals);
        // Goal titles and the search text are compared case-folded.
        var wanted = CaseFold.Fold(filter.GoalTitle);
        // A substring match on the folded title, so a search for "rep" finds "Quarterly Report".
        var needle = CaseFold.Fold(filter.Search);
        // Materialized now, so later changes to the source collections do not alter the result.
        return [.. scope.Where(project =>
            (filter.Status is not { } status || project.Note.Status == status) &&
            (wanted == "" || project.Note.GoalTitles.Any(title => CaseFold.Fold(title) == wanted)) &&
            (needle == "" || CaseFold.Fold(project.Title).Contains(needle, StringComparison.Ordinal)))];
    }
}

// The projections the board displays.
public static class ParaViews
{
    // A copy without the archived records.
    public static ParaBoard LiveOnly(ParaBoard board) => new(
        [.. board.Areas.Where(a => !a.Archived)],
        [.. board.Goals.Where(g => !g.Archived)],
        [.. board.Projects.Where(p => !p.Archived)],
        [.. board.Resources.Where(r => !r.Archived)]);

    /// <summary>
    /// Copies before sorting, so the caller's collection is never reordered.
    /// </summary>
    static List<T> Sorted<T>(IEnumerable<T> items, Comparison<T> order)
    {
        var list = items.ToList();
        list.Sort(order);
        return list;
    }

    // Project groups by status, each group sorted in the given order.
    static IReadOnlyList<StatusGroup<ParaProject>> Groups(
        IEnumerable<ParaProject> projects, Comparison<ParaProject> order)
        => [.. StatusGroups.GroupByStatus(projects, p => p.Note.Status)
            .Select(g => g with { Items = Sorted(g.Items, order) })];

    /// <summary>
    /// The board orders by priority then deadline, while the tree orders by priority alone.
    /// </summary>
    public static IReadOnlyList<StatusGroup<ParaProject>> Board(ParaBoard board, ProjectFilter filter)
        => Groups(ProjectFilter.FilterProjects(board.Projects, board.Goals, filter), ParaBoard.ByPriorityThenDeadline<ParaProjectNote>);

    /// <summary>
    /// Areas by priority with their goals, the projects none of those goals
    /// serve, and their resources; then one final section without an area for
    /// the goals, projects and resources whose area is not on the board.
    /// </summary>
    public static IReadOnlyList<AreaView> Tree(ParaBoard board)
    {
        var areas = new List<AreaView>();
        foreach (var area in Sorted(board.Areas, ParaBoard.ByPriority<ParaAreaNote>))
        {
            // Each goal shows once under its own area, which is why direct projects are checked
            // against these goals and no others.
            var areaGoals = Sorted(
                ParaBoard.GoalsInArea(area.Title, board.Goals),
                ParaBoard.ByPriority<ParaGoalNote>);
            // A project served by one of the area's goals shows under that goal;
            // the rest hang under the area directly.
            var direct = ParaBoard.ProjectsInArea(area.Title, board.Projects, board.Goals)
                .Where(project => !areaGoals.Any(g => Serves(project, g)));
            areas.Add(new AreaView(
                area,
                [.. areaGoals.Select(g => GoalViewOf(g, board))],
                Groups(direct, ParaBoard.ByPriority<ParaProjectNote>),
                ParaBoard.ResourcesInArea(area.Title, board.Resources)));
        }

        // A goal with no area, or with an area title that matches nothing on the board, falls into
        // the final section.
        var orphanGoals = board.Goals.Where(g => !InKnownArea(g.Note.AreaTitle)).ToList();
        // A project already shown under an orphan goal is left out here, so it does not appear
        // twice in the same section.
        var orphanProjects = Groups(
            board.Projects.Where(p => !InKnownArea(ParaBoard.ProjectAreaTitle(p, board.Goals)) &&
                !orphanGoals.Any(g => Serves(p, g))),
            ParaBoard.ByPriority<ParaProjectNote>);
        var orphanResources = board.Resources
            .Where(r => !InKnownArea(r.Note.AreaTitle)).ToList();
        var orphanSection = new AreaView(
            null,
            [.. orphanGoals.Select(g => GoalViewOf(g, board))],
            orphanProjects,
            orphanResources);
        // The section without an area is added only when it holds something, so a fully placed
        // board ends at its last real area.
        if (!orphanSection.IsEmpty) areas.Add(orphanSection);

        return areas;

        // Titles are matched through TitlesMatch, and a null title never counts as known.
        bool InKnownArea(string? title)
            => title is not null && board.Areas.Any(a => CaseFold.TitlesMatch(a.Title, title));
    }

    static bool Serves(ParaProject project, ParaGoal goal)
        => project.Note.GoalTitles.Any(title => CaseFold.TitlesMatch(title, goal.Title));

    // One goal's view, so the single-goal view and the tree share the grouping rule.
    static GoalView GoalViewOf(ParaGoal goal, ParaBoard board)
        => new(goal, Groups(ParaBoard.ProjectsForGoal(goal.Title, board.Projects), ParaBoard.ByPriority<ParaProjectNote>));
}
