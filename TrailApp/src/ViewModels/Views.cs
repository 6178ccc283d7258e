using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Plan;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One day in the week view: heading, entries, tasks.</summary>
public record WeekDay(
    string Day,
    string Heading,
    bool IsToday,
    IReadOnlyList<EntryItem> Entries,
    IReadOnlyList<EntryItem> Timed,
    IReadOnlyList<TaskItem> Tasks)
{
    public bool IsEmpty => Entries.Count == 0 && Tasks.Count == 0;
    /// <summary>
    /// Timed entries stand in for Entries here, so a day can be empty in one view and not the
    /// other.
    /// </summary>
    public bool IsTimedEmpty => Timed.Count == 0 && Tasks.Count == 0;
}

/// <summary>One group of tasks in the list (overdue, today, anytime…).</summary>
public record TaskGroupView(TaskGroup Group, string Title,
    IReadOnlyList<TaskItem> Items, string? More)
{
    public bool IsLate => Group == TaskGroup.Late;
    /// <summary>
    /// Null means no "more" text; an empty string still counts as having more.
    /// </summary>
    public bool HasMore => More != null;
}

/// <summary>One choice in the list's workspace picker: "Everything", or one
/// workspace. The page joins the label with the count.</summary>
public record TaskSpaceChoice(Workspace? Space, string Label);

/// <summary>One line of the money list: a name, any detail, the amount, and
/// the status (overdue / paid).</summary>
public record MoneyDayRow(SpendKind Kind, string Path, string Title,
    string? Subtitle, string Amount, string? Status, bool IsOverdue, bool IsPaid,
    string KindLabel = "")
{
    public bool IsPurchase => Kind == SpendKind.Purchase;
    public bool IsRecurring => Kind == SpendKind.Recurring;
    public bool IsBill => Kind == SpendKind.Bill;
    public bool HasStatus => Status != null;
    /// <summary>
    /// A paid bill, and any purchase or recurring line, offers no mark-paid action.
    /// </summary>
    public bool CanMarkPaid => IsBill && !IsPaid;
}

/// <summary>One line of the month list: its marker, its text, whether it was
/// declined, and an optional colour painted on the row.</summary>
public record MonthLine(string Marker, string Text, bool IsDeclined, string? Color = null)
{
    public bool HasColor => Color != null;
}

/// <summary>An open task in the list, with its tick state.</summary>
public partial class TaskItem : ObservableObject
{
    private readonly Func<TaskItem, bool, Task>? _tick;

    /// <summary>Which Space this task lives in, so a tick resolves through
    /// it. Defaults to Private.</summary>
    public Workspace Space { get; init; } = AppServices.Private;

    public TaskItem(TaskLine task, TaskView view, Func<TaskItem, bool, Task>? tick)
    {
        Task = task;
        View = view;
        _tick = tick;
        // Setting IsDone here raises OnIsDoneChanged, but _loading is still true from its field
        // initializer, so restoring a "done" or "cancelled" task never fires the tick callback.
        IsDone = task.Status is "done" or "cancelled";
        // Cleared only after IsDone is set; swapping these two lines would call the tick for every
        // completed task as it is built.
        _loading = false;
    }

    /// <summary>The engine's task line.</summary>
    public TaskLine Task { get; }

    /// <summary>How the task is shown; the texts below read from it.</summary>
    public TaskView View { get; }

    public string Text => View.Text;
    public string When => View.When;

    /// <summary>The task's own priority, verbatim.</summary>
    public string? Priority => View.Priority;

    /// <summary>Who or what the task is about.</summary>
    public string? About => View.About;

    /// <summary>Where it is due.</summary>
    public string? Where { get; init; }
    public bool HasWhere => !string.IsNullOrEmpty(Where);
    /// <summary>
    /// With no tick callback, changing IsDone only updates the row and nothing is reported.
    /// </summary>
    public bool CanTick => _tick != null;

    // True while the constructor sets the initial state, so that does not
    // call back.
    private bool _loading = true;
    [ObservableProperty]
    public partial bool IsDone { get; set; }

    partial void OnIsDoneChanged(bool value)
    {
        // The callback is started and not awaited, so the setter returns at once and any failure
        // inside the returned task goes unobserved here.
        if (!_loading && _tick != null)
            _ = _tick(this, value);
    }
}
