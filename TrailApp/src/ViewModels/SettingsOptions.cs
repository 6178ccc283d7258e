using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One reminder-alert preference. Minutes = null → app default; -1 → no alert.
/// Shared by the Settings picker and the item editor's Alert picker.
/// </summary>
public sealed record AlertChoice(int? Minutes, string Label)
{
    /// <summary>
    /// The first entry must be the null "default" choice: Of falls back to choices[0], and ForItem
    /// drops this one with Skip(1).
    /// </summary>
    public static IReadOnlyList<AlertChoice> List() => new AlertChoice[]
    {
        new(null, Loc.T("calendars.alert.none")),
        new(0, Loc.T("calendars.alert.atStart")),
        new(5, Loc.T("calendars.alert.5")),
        new(15, Loc.T("calendars.alert.15")),
        new(30, Loc.T("calendars.alert.30")),
        new(60, Loc.T("calendars.alert.60")),
        new(120, Loc.T("calendars.alert.120")),
        new(1440, Loc.T("calendars.alert.1440")),
    };

    /// <summary>An item editor's Alert choices: "default" (the Settings
    /// preference), "off", then the same offsets as the defaults.</summary>
    public static IReadOnlyList<AlertChoice> ForItem() =>
        [
            new(null, Loc.T("edit.alert.default")),
            new(-1, Loc.T("edit.alert.off")),
            .. List().Skip(1),
        ];

    /// <summary>The choice for a stored value; unknown → the default choice.</summary>
    public static AlertChoice Of(IReadOnlyList<AlertChoice> choices, int? minutes) =>
        choices.FirstOrDefault(c => c.Minutes == minutes) ?? choices[0];
}

/// <summary>A workspace for the Defaults chooser; Space null = "This device".</summary>
public record SpaceChoice(Workspace? Space, string Label);

/// <summary>A task list a workspace's new tasks can land in.</summary>
public sealed record ReminderListChoice(string Id, string Label);

/// <summary>
/// One row of the "TaskLists by space" table: a workspace paired with the
/// list tasks added there land in. An empty Id → the space's own list.
/// </summary>
public partial class TaskSpaceRow(
    string key,
    string name,
    IReadOnlyList<ReminderListChoice> choices,
    Func<Task> chosen) : ObservableObject
{
    private readonly Func<Task> _chosen = chosen;

    /// <summary>Workspace key — its settings table key.</summary>
    public string Key { get; } = key;
    public string Name { get; } = name;
    public IReadOnlyList<ReminderListChoice> Choices { get; } = choices;

    private bool _showing;

    [ObservableProperty]
    private ReminderListChoice? _choice;

    /// <summary>Primed by the Settings page — never raises the change.</summary>
    public void Show(string id)
    {
        _showing = true;
        // An id matching no choice shows the first choice without saving it, so the stored value
        // stays as it was.
        Choice = Choices.FirstOrDefault(c => c.Id == id) ?? Choices[0];
        _showing = false;
    }

    /// <summary>
    /// async void: an exception thrown by the callback is not returned to the property setter.
    /// </summary>
    async partial void OnChoiceChanged(ReminderListChoice? oldValue, ReminderListChoice? newValue)
    {
        // Show sets _showing around its assignment so priming a row from stored settings skips the
        // save below; a null choice is never saved.
        if (_showing || newValue is null) return;
        AppSettings.Update(settings =>
        {
            // A replaced list is remembered in TaskListsLeft; an empty Id
            // clears the workspace's assignment.
            var previous = settings.TaskListsBySpace.TryGetValue(Key, out var p) && p.Length > 0 ? p : null;
            if (newValue.Id.Length > 0) settings.TaskListsBySpace[Key] = newValue.Id;
            else settings.TaskListsBySpace.Remove(Key);
            // Only a non-empty previous list that differs from the new one is kept, and never
            // twice, so re-picking the same list or cycling between lists adds no duplicates.
            if (previous != null && previous != newValue.Id
                && !settings.TaskListsLeft.Contains(previous))
                settings.TaskListsLeft.Add(previous);
        });
        // Runs after AppSettings.Update has returned, so the callback sees the settings already
        // changed.
        await _chosen();
    }
}
