// Stand-in for the device's reminders (Platform.DeviceReminders), a host that a desktop lacks: the reminder
// lists and their reminders are kept in reminders.json (DeviceFile), where the user gives the lists and ticks a
// reminder off by setting its completed to true.

using Trail.Engine.Plan;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>The device's reminder lists and reminders, as one plain file.</summary>
internal sealed class FileDeviceReminders : IDeviceReminders
{
    private readonly DeviceFile<Kept> file = new("reminders.json");

    /// <summary>What the file holds: the lists, and the reminders, each in one list.</summary>
    internal sealed class Kept
    {
        public List<DeviceCalendar> Lists { get; set; } = [];
        public List<Reminder> Reminders { get; set; } = [];
    }

    /// <summary>A reminder as the device holds it: its words, its address, and whether it is done.</summary>
    internal sealed record Reminder(string Id, string List, string Title, string? Due, int Priority, string Notes,
        int? Alert, string? Repeat, string Url, bool Completed);

    /// <summary>The file is this user's own, so access is always given.</summary>
    public Task<bool> RequestAccessAsync() => Task.FromResult(true);

    public IReadOnlyList<DeviceCalendar> Lists() => file.Read().Lists;

    /// <summary>The list's reminders whose address or notes carry the scheme; null when the list is gone.</summary>
    public IReadOnlyList<ReminderOnDevice> Published(string list, string scheme)
    {
        var kept = file.Read();
        if (kept.Lists.All(l => l.Id != list)) return null;
        return [.. from r in kept.Reminders
                   where r.List == list
                   let key = TaskPublish.KeyOf(r.Url, r.Notes, scheme)
                   where key is not null
                   select new ReminderOnDevice(r.Id, new PublishedReminder(key, r.Title, r.Due, r.Priority, r.Notes, r.Alert, r.Repeat)
                       { Scheme = scheme, Address = r.Url }, r.Completed)];
    }

    /// <summary>A null id creates the reminder; a known one is written over, open again.</summary>
    public bool Save(string list, string? id, PublishedReminder reminder)
    {
        var kept = file.Read();
        var at = id is null ? kept.Reminders.Count : kept.Reminders.FindIndex(r => r.Id == id);
        if (at < 0 || kept.Lists.All(l => l.Id != list)) return false;
        Reminder saved = new(id ?? Guid.NewGuid().ToString("N"), list, reminder.Title, reminder.Due, reminder.Priority,
            reminder.Notes, reminder.Alert, reminder.Repeat, reminder.Url, false);
        if (id is null) kept.Reminders.Add(saved);
        else kept.Reminders[at] = saved;
        file.Write(kept);
        return true;
    }

    public bool Remove(string id) => file.Change(kept => kept.Reminders.RemoveAll(r => r.Id == id) > 0);
}
