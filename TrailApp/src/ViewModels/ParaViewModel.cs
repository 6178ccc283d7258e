/*
 * Loads the PARA board and the task lines from the database, then turns them into the observable
 * collections behind the tree, the area and goal cards, the filter menus and the status board.
 * LoadAsync stores both sources and calls Build, which sets the counts and then runs BuildTree,
 * BuildCards, BuildFilters and BuildBoard in that order, reapplying any highlight last. Changing
 * the archive toggle rebuilds everything, while changing a filter or the search rebuilds only the
 * board. The _building flag stops BuildBoard while several filter properties are set together, so
 * the board is built once at the end. Group open states and expanded projects are kept in
 * string-keyed sets so they survive every rebuild.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Para;
using Trail.Engine.Plan;
using Trail.Engine.Text;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;

namespace TrailApp.ViewModels;

/// The PARA tab: a tree of areas, area and goal cards, and a project board grouped by
/// status, filtered by area, goal, status and search.
public partial class ParaViewModel : ViewModelBase
{
    /// <summary>
    /// An empty board and id map, so Shown, IdOf and the builders work before the first load.
    /// </summary>
    private StoredPara _para = new(new ParaBoard([], [], [], []), new Dictionary<string, Guid>());
    private IReadOnlyList<TaskLine> _tasks = [];
    /// <summary>
    /// Keys of status groups whose open state the user flipped away from their default. The key is
    /// the owner and the status joined by a NUL.
    /// </summary>
    private readonly HashSet<string> _toggled = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths of projects whose task lists are open, applied again by ProjectRowOf each time the
    /// rows are rebuilt.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays set after Highlight, so every later Build marks the same row again.
    /// </summary>
    private string? _highlight;
    /// <summary>
    /// While true, BuildBoard returns at once; set around batches of filter assignments.
    /// </summary>
    private bool _building;

    public ParaViewModel()
    {
        // After the sheet saves, reload from the database and tell listeners.
        Sheet = new ParaSheetViewModel(async () =>
        {
            await LoadAsync();
            Changed?.Invoke();
        });
        // Picks the All entry; this already runs BuildBoard through OnStatusFilterChanged, against
        // the empty initial board.
        StatusFilter = StatusFilters[0];
    }

    public event Action? Changed;

    public ParaSheetViewModel Sheet { get; }

    public ObservableCollection<AreaNode> Areas { get; } = [];
    public ObservableCollection<ParaCard> AreaCards { get; } = [];
    public ObservableCollection<ParaCard> GoalCards { get; } = [];
    public ObservableCollection<StatusGroupNode> BoardGroups { get; } = [];

    public ObservableCollection<ParaChoice> AreaFilters { get; } = [];
    public ObservableCollection<ParaChoice> GoalFilters { get; } = [];
    /// <summary>
    /// The first entry has a null status, which the board filter reads as no status filter.
    /// </summary>
    public IReadOnlyList<StatusChoice> StatusFilters { get; } =
    [
        new(null, Loc.T("para.all")),
        .. ParaWords.Statuses,
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTree))]
    [NotifyPropertyChangedFor(nameof(IsAreas))]
    [NotifyPropertyChangedFor(nameof(IsGoals))]
    [NotifyPropertyChangedFor(nameof(IsBoard))]
    private ParaTab _tab;

    public bool IsTree => Tab == ParaTab.Tree;
    public bool IsAreas => Tab == ParaTab.Areas;
    public bool IsGoals => Tab == ParaTab.Goals;
    public bool IsBoard => Tab == ParaTab.Board;

    [RelayCommand]
    private void ShowTab(ParaTab tab) => Tab = tab;

    [ObservableProperty]
    private bool _showArchived;
    [ObservableProperty]
    private bool _canEdit = true;

    [ObservableProperty] private int _areaCount;
    [ObservableProperty] private int _goalCount;
    [ObservableProperty] private int _projectCount;
    [ObservableProperty] private int _resourceCount;
    [ObservableProperty] private bool _hasAreas;

    [ObservableProperty]
    private ParaChoice? _areaFilter;
    [ObservableProperty]
    private ParaChoice? _goalFilter;
    [ObservableProperty]
    private StatusChoice? _statusFilter;
    [ObservableProperty]
    private string _search = "";
    [ObservableProperty] private bool _isFiltering;
    [ObservableProperty] private string _boardEmpty = "";

    /// <summary>
    /// Counts, tree, cards and menus all depend on Shown, so the archive toggle rebuilds them all;
    /// the filters below affect only the board.
    /// </summary>
    partial void OnShowArchivedChanged(bool value) => Build();
    partial void OnAreaFilterChanged(ParaChoice? value) => BuildBoard();
    partial void OnGoalFilterChanged(ParaChoice? value) => BuildBoard();
    partial void OnStatusFilterChanged(StatusChoice? value) => BuildBoard();
    partial void OnSearchChanged(string value) => BuildBoard();

    public async Task LoadAsync()
    {
        await using var db = AppServices.OpenDb();
        _para = await Stores.ParaAsync(db);
        _tasks = await Stores.TasksAsync(db);
        // Editing needs both the app-wide permission and a licence that may write the Para module.
        CanEdit = AppServices.CanEdit && Licences.MayWrite(Module.Para);
        Build();
    }

    [RelayCommand]
    private void ToggleArchived() => ShowArchived = !ShowArchived;

    [RelayCommand]
    private void ClearFilters()
    {
        // Without the flag, each of the four assignments would rebuild the board on its own.
        _building = true;
        AreaFilter = AreaFilters.FirstOrDefault();
        GoalFilter = GoalFilters.FirstOrDefault();
        StatusFilter = StatusFilters[0];
        Search = "";
        _building = false;
        BuildBoard();
    }

    [RelayCommand]
    private void ToggleGroup(StatusGroupNode? group)
    {
        if (group is null) return;
        // Add returns false when the key is already present, so these two calls flip its
        // membership.
        if (!_toggled.Add(group.Key)) _toggled.Remove(group.Key);
        group.IsOpen = !group.IsOpen;
    }

    [RelayCommand]
    private void ToggleTasks(ProjectRow? row)
    {
        if (row is null) return;
        if (!_expanded.Add(row.Path)) _expanded.Remove(row.Path);
        // For a project with no open tasks, Expand leaves IsExpanded false even though the path is
        // now in the set.
        Expand(row, !row.IsExpanded);
    }

    /// Switch to the tree, mark the row with this path and open every group that holds it.
    public void Highlight(string path)
    {
        _highlight = path;
        Tab = ParaTab.Tree;

        // An archived record is not in the live tree: show the archive, whose rebuild
        // highlights the row again.
        var board = _para.Board;
        // This checks the full board rather than Shown, because the record may currently be
        // hidden.
        bool archived =
            board.Areas.Any(a => a.Path == path && a.Archived)
            || board.Goals.Any(g => g.Path == path && g.Archived)
            || board.Projects.Any(p => p.Path == path && p.Archived)
            || board.Resources.Any(r => r.Path == path && r.Archived);
        // Setting ShowArchived rebuilds through OnShowArchivedChanged, and that Build calls
        // ShowHighlight, so returning here avoids doing it twice.
        if (archived && !ShowArchived) { ShowArchived = true; return; }

        ShowHighlight();
    }

    private void ShowHighlight()
    {
        // The flag is set on the matching row and cleared on every other row. A project in both
        // the tree and the board is marked in both.
        var rows = Rows().ToList();
        foreach (var row in rows) row.IsHighlighted = row.Path == _highlight;

        // Opens the tree's status groups that hold the row and never closes any. Board groups are
        // left as they are.
        foreach (var node in Areas.SelectMany(a => a.Direct.Concat(a.Goals.SelectMany(g => g.Groups))))
        {
            if (node.Items.Any(i => i.IsHighlighted)) node.IsOpen = true;
        }
    }

    [RelayCommand] private Task NewArea() => Sheet.OpenNewAsync(ParaFamily.Area, _para.Board);
    [RelayCommand] private Task NewGoal() => Sheet.OpenNewAsync(ParaFamily.Goal, _para.Board);
    [RelayCommand] private Task NewProject() => Sheet.OpenNewAsync(ParaFamily.Project, _para.Board);
    [RelayCommand] private Task NewResource() => Sheet.OpenNewAsync(ParaFamily.Resource, _para.Board);

    [RelayCommand]
    private Task Edit(ParaRow? row)
    {
        if (row is null || !CanEdit) return Task.CompletedTask;
        // The unassigned area has no record behind it, so there is nothing to edit.
        if (row is AreaNode { IsUnassigned: true }) return Task.CompletedTask;
        return Sheet.OpenAsync(row, _para.Board, _tasks);
    }

    [RelayCommand]
    private async Task Archive(ParaRow? row)
    {
        if (row is null || !CanEdit) return;
        if (row is AreaNode { IsUnassigned: true }) return;

        // Flips the record's archived state, then reloads so every view reflects it.
        await ParaSheetViewModel.ArchiveAsync(row.Family, row.Uid, !row.Archived);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// A project's ticked task is an ordinary edit to the daily note it ticks, filed
    /// there exactly as a tick anywhere is.
    private async Task TickAsync(TaskLine task)
    {
        await using (var db = AppServices.OpenDb())
        {
            // With no writer for this database, nothing is ticked and no reload follows.
            if (AppServices.WriterFor(db) is not { } writer) return;
            await TaskTicking.DoneAsync(db, writer, task, AppServices.Today);
        }
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Flattens every tree row (areas, goals, grouped and direct projects, resources), followed by
    /// the board's project rows.
    /// </summary>
    private IEnumerable<ParaRow> Rows() =>
        Areas.SelectMany(a => new ParaRow[] { a }.Concat(a.Goals)
            .Concat(a.Goals.SelectMany(g => g.Groups.SelectMany(s => s.Items)))
            .Concat(a.Direct.SelectMany(s => s.Items))
            .Concat(a.Resources))
        .Concat(BoardGroups.SelectMany(g => g.Items));

    // MARK: Building

    /// The whole board when archived records are shown, else only the live ones.
    private Trail.Engine.Para.ParaBoard Shown() =>
        ShowArchived ? _para.Board : ParaViews.LiveOnly(_para.Board);

    /// Counts, tree, cards, filter menus and board, rebuilt on every load and whenever
    /// the Archived toggle changes.
    private void Build()
    {
        // All counts describe the shown board, so archived records count only while the archive is
        // shown.
        var b = Shown();
        AreaCount = b.Areas.Count;
        GoalCount = b.Goals.Count;
        ProjectCount = b.Projects.Count;
        ResourceCount = b.Resources.Count;
        HasAreas = b.Areas.Count > 0;

        BuildTree(b);
        BuildCards(b);
        BuildFilters(b);
        BuildBoard();
        if (_highlight is not null) ShowHighlight();
    }

    /// <summary>
    /// A path missing from the id map gives Guid.Empty.
    /// </summary>
    private Guid IdOf(string path) =>
        _para.Ids.TryGetValue(path, out var id) ? id : default;

    private ProjectRow ProjectRowOf(
        ParaProject project,
        IReadOnlyList<ParaGoal> goals,
        IReadOnlyDictionary<string, int> counts)
    {
        var row = new ProjectRow(
            IdOf(project.Path),
            project,
            ParaBoard.ProjectAreaTitle(project, goals),
            counts.GetValueOrDefault(CaseFold.Fold(project.Title)));
        if (_expanded.Contains(project.Path)) Expand(row, true);
        return row;
    }

    private void Expand(ProjectRow row, bool expanded)
    {
        // A row with no open tasks can never be expanded: it stays collapsed with an empty task
        // list.
        row.IsExpanded = expanded && row.HasOpenTasks;
        row.Tasks.Clear();
        if (!row.IsExpanded) return;

        // Tasks are ordered by due value, else scheduled value, else "9999", compared ordinally,
        // with the note line as the tie-breaker.
        foreach (var task in ProjectTasks.TasksAbout(_tasks, row.Title)
                     .OrderBy(t => t.Due ?? t.Scheduled ?? "9999", StringComparer.Ordinal)
                     .ThenBy(t => t.Line))
        {
            // Each task row gets TickAsync, so ticking it writes the note and reloads this view.
            row.Tasks.Add(new ProjectTaskRow(task, row.Title, TickAsync));
        }
    }

    private List<StatusGroupNode> Groups(
        string owner,
        IEnumerable<StatusGroup<ParaProject>> groups,
        ParaBoard board,
        IReadOnlyDictionary<string, int> counts)
    {
        return groups.Select(group =>
        {
            // Keys are built from titles and status rather than object identity, so they match
            // again after a reload; for example, owner "goal:Fit" with a status gives "goal:Fit",
            // NUL, then that status.
            var key = $"{owner}\0{group.Status}";
            return new StatusGroupNode(
                key,
                group.Status,
                [.. group.Items.Select(p => ProjectRowOf(p, board.Goals, counts))],
                StatusGroups.OpensByDefault(group.Status) != _toggled.Contains(key));
        }).ToList();
    }

    /// One node per area view, the unassigned one included, each with its goals, its
    /// direct projects and its resources.
    private void BuildTree(ParaBoard board)
    {
        // The counts are computed once and shared by every area's groups.
        var counts = ProjectTasks.OpenTaskCounts(_tasks);
        Areas.Clear();

        foreach (var view in ParaViews.Tree(board))
        {
            // The unassigned view uses the owner "none", so its group keys stay apart from every
            // area's keys.
            var owner = view.Area is { } a ? "area:" + a.Title : "none";

            var goals = view.Goals.Select(g => new GoalNode(
                    IdOf(g.Goal.Path),
                    g.Goal,
                    Groups("goal:" + g.Goal.Title, g.Groups, board, counts)))
                .ToList();
            var resources = view.Resources
                .Select(r => new ResourceRow(IdOf(r.Path), r))
                .ToList();

            // The unassigned view has no id and takes the localized "unassigned" title.
            Areas.Add(new AreaNode(
                view.Area is { } area ? IdOf(area.Path) : null,
                view.Area,
                view.Area?.Title ?? Loc.T("para.unassigned"),
                goals,
                Groups(owner, view.Direct, board, counts),
                resources));
        }
    }

    /// Area cards by priority, then goal cards by priority, then deadline.
    private void BuildCards(ParaBoard board)
    {
        var areas = board.Areas.ToList();
        areas.Sort(ParaBoard.ByPriority);
        // Each card wraps an area node with no goals, groups or resources, because the card shows
        // only the area itself.
        Replace(AreaCards, areas.Select(a => new ParaCard(
            new AreaNode(IdOf(a.Path), a, a.Title, [], [], []),
            ParaCard.PictureOf(a.Note.Image),
            a.Note.Priority is { } p ? ParaWords.Priority(p) : "")));

        var goals = board.Goals.ToList();
        goals.Sort(ParaBoard.ByPriorityThenDeadline);
        Replace(GoalCards, goals.Select(g => new ParaCard(
            new GoalNode(IdOf(g.Path), g, []),
            ParaCard.PictureOf(g.Note.Image),
            // The goal's area is its own line on the card.
            string.Join(" · ", new[] { ParaWords.Status(g.Note.Status), ParaWords.Meta(g.Note.Priority, g.Note.Deadline) }
                .Where(x => x.Length > 0)),
            g.Note.AreaTitle)));
    }

    /// The area and goal menus keep their picks when these still exist, else go back to All.
    private void BuildFilters(ParaBoard board)
    {
        _building = true;
        // Remembers the current picks by value before the menus are replaced.
        var area = AreaFilter?.Value ?? "";
        var goal = GoalFilter?.Value ?? "";

        var areas = board.Areas.ToList();
        areas.Sort(ParaBoard.ByPriority);
        var goals = board.Goals.ToList();
        goals.Sort(ParaBoard.ByPriorityThenDeadline);

        // Each menu starts with an All entry whose value is empty, which the board filter treats
        // as no filter.
        Replace(AreaFilters, new List<ParaChoice> { new("", Loc.T("para.all")) }
            .Concat(areas.Select(a => new ParaChoice(a.Title, a.Title))));
        Replace(GoalFilters, new List<ParaChoice> { new("", Loc.T("para.all")) }
            .Concat(goals.Select(g => new ParaChoice(g.Title, g.Title))));

        // A pick whose title no longer exists on the shown board falls back to All.
        AreaFilter = AreaFilters.FirstOrDefault(c => c.Value == area) ?? AreaFilters[0];
        GoalFilter = GoalFilters.FirstOrDefault(c => c.Value == goal) ?? GoalFilters[0];
        // The board is not built here; Build calls BuildBoard straight after.
        _building = false;
    }

    /// Every filter in one model filter, then the surviving projects grouped by status.
    private void BuildBoard()
    {
        if (_building) return;

        var board = Shown();
        // Empty area and goal values and a null status all mean "don't filter on this".
        var filter = new ProjectFilter(
            AreaFilter?.Value ?? "",
            GoalFilter?.Value ?? "",
            StatusFilter?.Status,
            Search);
        IsFiltering = filter.IsFiltering;

        var counts = ProjectTasks.OpenTaskCounts(_tasks);
        BoardGroups.Clear();
        foreach (var group in Groups("board", ParaViews.Board(board, filter), board, counts))
            BoardGroups.Add(group);

        // A filter that finds nothing must not read as "no projects": say which of the two
        // rather than showing a table with no rows.
        BoardEmpty = board.Projects.Count == 0
            ? Loc.T("para.noProjects")
            : (BoardGroups.Count == 0 ? Loc.T("para.noneMatch") : "");
    }

    /// <summary>
    /// Clears and re-adds the items one by one, so bound views receive a reset followed by one add
    /// per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
