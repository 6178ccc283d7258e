using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Para;
using Trail.Engine.Plan;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>One open task of a project page, shown checkable, with the page link taken
/// off its text.</summary>
public partial class ProjectTaskRow : ObservableObject
{
    /// <summary>
    /// Supplied by the owner so the row itself never writes the task back.
    /// </summary>
    private readonly Func<TaskLine, Task> _tick;
    public ProjectTaskRow(TaskLine task, string project, Func<TaskLine, Task> tick)
    {
        _tick = tick;
        Task = task;
        // The page's own link is removed from the text, since every task here already belongs to
        // that project.
        Text = Formats.WithoutLinkTo(task.Text, project);
        // A due date wins over a scheduled one; with neither, Formats.Date gets null.
        When = Formats.Date(task.Due ?? task.Scheduled);
    }
    public TaskLine Task { get; }
    public string Text { get; }
    public string When { get; }   // due date, else scheduled date

    [ObservableProperty] public partial bool IsDone { get; set; }
    /// <summary>
    /// Only ticking runs the callback, and the returned task is not awaited, so a failure in it
    /// never reaches the row; unticking does nothing and changes nothing on disk.
    /// </summary>
    partial void OnIsDoneChanged(bool value) { if (value) _ = _tick(Task); }
}

/// <summary>
/// What every row of the PARA views shares: its family, who it is, where it lives, its
/// title, whether it is archived, and whether it is highlighted.
/// </summary>
public abstract partial class ParaRow : ObservableObject
{
    public abstract ParaFamily Family { get; }

    /// <summary>
    /// Identity, path, title and archived state are fixed at construction; only the highlight can
    /// change afterwards.
    /// </summary>
    protected ParaRow(Guid uid, string path, string title, bool archived)
    {
        Uid = uid;
        Path = path;
        Title = title;
        Archived = archived;
    }

    public Guid Uid { get; }
    public string Path { get; }
    public string Title { get; }
    public bool Archived { get; }

    /// <summary>
    /// Set and cleared by the views while the row stays the same object.
    /// </summary>
    [ObservableProperty] public partial bool IsHighlighted { get; set; }
}

/// <summary>
/// One Project on disk as the tree shows it: what its page says.
/// </summary>
public sealed partial class ProjectRow : ParaRow
{
    public override ParaFamily Family => ParaFamily.Project;

    /// <summary>The row for a project: its status, its finish or deadline, and how many tasks it still has open.</summary>
    public ProjectRow(Guid uid, ParaProject project, string? areaTitle, int openTasks)
        : base(uid, project.Path, project.Title, project.Archived)
    {
        Project = project;
        AreaTitle = areaTitle;
        StatusText = ParaWords.Status(project.Note.Status);
        // A completed project shows when it finished; the date stands in for the word.
        IsFinishedDate = project.Note.Completed is { Length: > 0 };
        Trailing = IsFinishedDate ? Loc.T("para.completedOn") + " " + Formats.Date(project.Note.Completed) : "";
        Meta = ParaWords.Meta(project.Note.Priority, project.Note.Deadline);
        OpenTasks = openTasks;
        OpenText = openTasks.ToString(Loc.Culture);
        Tasks = [];
        Picture = ParaCard.PictureOf(project.Note.Image);
    }
    public ParaProject Project { get; }
    public string? AreaTitle { get; }
    public string StatusText { get; }                  // configured label, or the word itself
    public string Trailing { get; }                    // "Finished on <date>"
    public bool IsFinishedDate { get; }                // Finished: clock icon, no word
    public string Meta { get; }                        // date + the bucket's priority
    public int OpenTasks { get; }                      // top level: items + `- [ ]` checkboxes
    public bool HasOpenTasks => OpenTasks > 0;
    public string OpenText { get; }                    // what the expander's badge shows
    public ObservableCollection<ProjectTaskRow> Tasks { get; }   // the page's open tasks

    public PictureView? Picture { get; }              // thumbnail preview
    public bool HasPicture => Picture?.IsHere == true;

    /// Whether the tree shows this row's tasks — a flag on the row, not an element
    /// produced per projection.
    [ObservableProperty] public partial bool IsExpanded { get; set; }
}

/// <summary>One Goal on disk, carrying its Projects under status-group lines.</summary>
public sealed class GoalNode : ParaRow
{
    public override ParaFamily Family => ParaFamily.Goal;

    /// <summary>The node for a goal, with the status groups its projects stand under.</summary>
    public GoalNode(Guid uid, ParaGoal goal, IReadOnlyList<StatusGroupNode> groups)
        : base(uid, goal.Path, goal.Title, goal.Archived)
    {
        Goal = goal;
        StatusText = ParaWords.Status(goal.Note.Status);
        IsFinishedDate = goal.Note.Achieved is { Length: > 0 };
        Trailing = IsFinishedDate ? Loc.T("para.achievedOn") + " " + Formats.Date(goal.Note.Achieved) : "";
        AreaText = goal.Note.AreaTitle ?? "";
        Groups = groups;
    }
    public ParaGoal Goal { get; }
    public string StatusText { get; }
    public string Trailing { get; }
    public bool IsFinishedDate { get; }
    public string AreaText { get; }   // the Area's title
    public IReadOnlyList<StatusGroupNode> Groups { get; }
}

/// <summary>One Resource: an inert topic page — no status, no date.</summary>
public sealed class ResourceRow : ParaRow
{
    public override ParaFamily Family => ParaFamily.Resource;

    public ResourceRow(Guid uid, ParaResource resource)
        : base(uid, resource.Path, resource.Title, resource.Archived)
    {
        Resource = resource;
        Topic = resource.Note.Topic;
    }
    public ParaResource Resource { get; }
    public string? Topic { get; }
}

/// <summary>
/// A node of the Areas tree: an Area card, or the one <c>Unassigned</c> group.
/// </summary>
public sealed class AreaNode : ParaRow
{
    public override ParaFamily Family => ParaFamily.Area;

    /// <summary>An area's node, or with no area the <c>Unassigned</c> group under its own title.</summary>
    public AreaNode(Guid? uid, ParaArea? area, string title, IReadOnlyList<GoalNode> goals,
        IReadOnlyList<StatusGroupNode> direct, IReadOnlyList<ResourceRow> resources)
        : base(uid ?? Guid.Empty, area?.Path ?? "", title, area?.Archived ?? false)
    {
        Area = area;
        Goals = goals;
        Direct = direct;
        Resources = resources;
    }
    /// The Area behind a card; null for the <c>Unassigned</c> group.
    public ParaArea? Area { get; }
    /// <summary>
    /// The Unassigned group is recognised only by having no Area behind it.
    /// </summary>
    public bool IsUnassigned => Area is null;

    /// Direct container children: Goals, then direct Projects as status groups, then
    /// the Resources.
    public IReadOnlyList<GoalNode> Goals { get; }
    public IReadOnlyList<StatusGroupNode> Direct { get; }
    public IReadOnlyList<ResourceRow> Resources { get; }

    /// <summary>True when the node has nothing to render in a container — the tree
    /// shows no expander.</summary>
    public bool IsEmpty => Goals.Count == 0 && Direct.Count == 0 && Resources.Count == 0;
}

/// <summary>
/// A status group inside a container — the line a goal shows its projects under, and an
/// Area shows its direct projects under: status name + count, display only.
/// </summary>
public sealed partial class StatusGroupNode : ObservableObject
{
    /// <summary>
    /// Starts from the value given to the constructor, so the caller decides which groups open
    /// expanded.
    /// </summary>
    [ObservableProperty] private bool _isOpen;

    public StatusGroupNode(string key, ParaStatus status, IReadOnlyList<ProjectRow> items, bool isOpen)
    {
        // The label is looked up once here, so it keeps the wording of the language active at
        // construction.
        Key = key; Status = status; Label = ParaWords.Status(status);
        Items = items; _isOpen = isOpen;
    }
    public string Key { get; }
    public ParaStatus Status { get; }
    public string Label { get; }
    /// <summary>
    /// Follows the list given at construction, which this node never changes.
    /// </summary>
    public int Count => Items.Count;
    public IReadOnlyList<ProjectRow> Items { get; }
}
