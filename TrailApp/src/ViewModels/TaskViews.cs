using Trail.Engine.Plan;

namespace TrailApp.ViewModels;

using TrailApp.Localization;

/// <summary>How tasks read aloud.</summary>
public static class TaskViews
{
    /// <summary>Draws the view of one task.</summary>
    public static TaskView Of(TaskLine task, bool late)
    {
        // A planned day wins over a due day; the task's own day counts only when it is late.
        var day = task.Scheduled ?? task.Due ?? (late ? task.Day : null);
        var date = day is null ? null : Formats.Date(day);

        // The start time, set against the plain day.
        if (date is not null && !late && task.Time is { Length: > 0 } at)
            date = $"{date}, {at}";
        // A late task reads as late even when it is planned, and a time is never added to it.
        var due = date is null ? null
            : late ? Loc.T("task.late", date)
            : task.Scheduled is not null ? Loc.T("task.planned", date)
            : Loc.T("task.due", date);
        var priority = Enum.TryParse<TaskPriorityKind>(task.Priority, true, out var parsedPriority)
            ? Loc.T($"priority.{parsedPriority}") : null;

        // The task's text with its links' words, and what it is they are.
        var text = Formats.WithoutLinks(task.Text);
        var about = task.Links.Count > 0 ? string.Join(" · ", task.Links.Select(l => l.Title)) : null;
        // When stripping links leaves nothing, the links' plain words become the text and About
        // stays null, so they are not said twice.
        return new TaskView(text.Length > 0 ? text : Formats.PlainLinks(task.Text), due, priority, task.Path, task.Line)
        { About = text.Length > 0 ? about : null, Uid = task.Uid };
    }

    /// <summary>When a task was finished or given up.</summary>
    public static string Finished(TaskLine task)
    {
        var date = TaskList.Finished(task) is { } day ? Formats.Date(day) : null;
        // Only the exact status "cancelled" counts as given up; anything else reads as done.
        if (task.Status == "cancelled")
            return date is not null ? Loc.T("task.cancelled", date) : Loc.T("task.cancelledUndated");
        return date is not null ? Loc.T("task.done", date) : Loc.T("task.doneUndated");
    }
}
