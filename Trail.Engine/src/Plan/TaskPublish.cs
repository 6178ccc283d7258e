using Trail.Engine.Travel;

namespace Trail.Engine.Plan;

/// <summary>
/// One task as it should exist on the device: its key, what it says, when it is due, and the alert.
/// </summary>
public sealed record PublishedReminder(
    string Key,
    string Title,
    string? Due,
    int Priority,
    string Notes,
    int? Alert = null,
    string? Repeat = null
)
{
    /// <summary>The scheme the reminder's address is built on.</summary>
    public string Scheme { get; init; } = TaskPublish.Scheme;

    /// <summary>A fixed address for the reminder; when unset, it is built from the scheme and the key.</summary>
    public string? Address { get; init; }

    /// <summary>The address the reminder opens.</summary>
    public string Url => Address ?? Scheme + Uri.EscapeDataString(Key);
}

/// <summary>A reminder as it stands on the device.</summary>
/// <param name="Id">Device handle of the reminder.</param>
public sealed record ReminderOnDevice(string Id, PublishedReminder Reminder, bool Completed);

/// <summary>
/// The difference between the wanted reminders and those on the device: reminders to create, device
/// reminders to rewrite in place, and device handles to delete.
/// </summary>
public sealed record ReminderPlan(
    IReadOnlyList<PublishedReminder> Add,
    IReadOnlyList<ReminderOnDevice> Change,
    IReadOnlyList<string> Remove)
{
    /// <summary>
    /// True when the device already matches and nothing needs to be sent.
    /// </summary>
    public bool IsEmpty => Add.Count == 0 && Change.Count == 0 && Remove.Count == 0;
}

/// <summary>
/// The task list, published as reminders: one reminder per open task, addressed
/// <c>nodatrail://task/{guid}</c>. Pure functions over the task model and over whatever
/// the caller found on the device.
/// </summary>
public static class TaskPublish
{
    /// <summary>The scheme every task reminder points at.</summary>
    public const string Scheme = "nodatrail://task/";

    /// <summary>The key of a task: its GUID as 32 digits, without hyphens or braces.</summary>
    public static string Key(Guid task) => $"{task:N}";

    /// <summary>The reminder's <c>URL</c>: scheme plus the escaped key.</summary>
    public static string Url(string key) => Scheme + Uri.EscapeDataString(key);

    /// <summary>The <c>NODAtrail:</c> line a reminder's notes end with.</summary>
    public static string MarkerLine(string key) => "NODAtrail: " + Url(key);

    /// <summary>The task key this reminder points at, found in its address or its notes.</summary>
    public static string? KeyOf(string? url, string? notes = null) => TripPublish.KeyIn(url, notes, Scheme, "");
    /// <summary>
    /// Same as the overload above, but for reminders addressed under another scheme.
    /// </summary>
    public static string? KeyOf(string? url, string? notes, string scheme)
        => TripPublish.KeyIn(url, notes, scheme, "");

    /// <summary>
    /// Every reminder that should exist on the device: one per open task with text, its notes
    /// naming the linked notes and ending with the marker line. Ordered by due date, then key.
    /// </summary>
    public static IReadOnlyList<PublishedReminder> Reminders(IEnumerable<TaskLine> tasks,
        Func<string, string>? title = null)
    {
        var reminders = new List<PublishedReminder>();
        reminders.AddRange(tasks
            .Where(t => t.IsOpen && t.Text.Trim().Length > 0)
            .Select(t =>
            {
                var key = Key(t.Uid);
                var note = new List<string>();
                if (t.Links.Count > 0)
                    note.Add(string.Join(", ", t.Links.Select(l => l.Title)));
                note.Add("");
                note.Add(MarkerLine(key));
                var when = TaskList.Placed(t);
                // A time is appended only when it has exactly five characters, so "2025-03-04"
                // with "09:30" becomes "2025-03-04T09:30"; any other time leaves the due a bare
                // date.
                var due = when is not null && t.Time is { Length: 5 } ? when + "T" + t.Time : when;
                // Only a rule counted from the set dates is published; "when done" rules and tasks
                // with no placed date publish no repeat.
                var repeat = when is null ? null
                    : TaskRepeat.Parse(t.Recurrence) is { WhenDone: false } rule ? rule.ToString() : null;
                // An alert needs a due longer than ten characters, that is a date with a time; an
                // all-day reminder never carries one, and a zero or negative alert is dropped.
                int? alert = due is { Length: > 10 } && t.Alert is > 0 ? t.Alert : null;
                return new PublishedReminder(key, (title?.Invoke(t.Text) ?? t.Text).Trim(),
                    due, PriorityOf(t.Priority), string.Join("\n", note), alert, repeat);
            })
            .OrderBy(r => r.Due ?? "9999", StringComparer.Ordinal)
            .ThenBy(r => r.Key, StringComparer.Ordinal));
        // Ordinal order keeps the list stable between runs; undated reminders sort after dated
        // ones under the "9999" fallback.
        return [.. reminders];
    }

    /// <summary>The device's priority (1 high, 5 medium, 9 low, 0 none) from the task's priority badge.</summary>
    public static int PriorityOf(string? priority) => priority switch
    {
        "highest" or "high" => 1,
        "medium" => 5,
        "low" or "lowest" => 9,
        _ => 0,
    };

    /// <summary>
    /// What must change on the device to make it say <paramref name="wanted"/>. Whatever it
    /// says that no one asked for is removed; what it says as someone asked — but checked
    /// off — comes back to life; anything else already right is left alone.
    /// </summary>
    public static ReminderPlan Plan(IReadOnlyList<PublishedReminder> wanted, IReadOnlyList<ReminderOnDevice> there)
    {
        var extra = new List<string>();
        // The first device reminder seen for a key is kept; every later one with the same key is
        // marked for removal.
        var by = new Dictionary<string, ReminderOnDevice>(StringComparer.Ordinal);
        foreach (var r in there)
            if (by.ContainsKey(r.Reminder.Key))
                extra.Add(r.Id);   // its duplicate
            else by[r.Reminder.Key] = r;

        var add = new List<PublishedReminder>();
        var change = new List<ReminderOnDevice>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var want in wanted)
        {
            keys.Add(want.Key);
            // A wanted key absent from the device is added as a new reminder.
            if (!by.TryGetValue(want.Key, out var onDevice)) { add.Add(want); continue; }
            // A completed reminder that is still wanted is reopened even when its fields already
            // match.
            if (onDevice.Completed || !Same(onDevice.Reminder, want))
                change.Add(onDevice with { Reminder = want, Completed = false });
        }
        // Anything on the device that is no longer wanted is removed, checked off or not.
        extra.AddRange(from r in @by.Values where !keys.Contains(r.Reminder.Key) select r.Id);
        // Remove holds device handles, while Add holds reminders that have no handle yet.
        return new ReminderPlan(add, change, extra);
    }

    /// <summary>Whether two reminders agree on every field the device carries; notes are compared cleaned.</summary>
    static bool Same(PublishedReminder a, PublishedReminder b) =>
        a.Title == b.Title && a.Due == b.Due && a.Priority == b.Priority
        && TripPublish.Clean(a.Notes) == TripPublish.Clean(b.Notes)
        && a.Alert == b.Alert && a.Repeat == b.Repeat;
}
