/*
 * Reminder lists: request access, list the lists as DeviceCalendar values, read the published
 * reminders in one list, and save or remove a reminder by id.
 */
using Trail.Engine.Plan;

namespace TrailApp.Services;

public interface IDeviceReminders
{
    Task<bool> RequestAccessAsync();
    IReadOnlyList<DeviceCalendar> Lists();
    /// <summary>
    /// The scheme parameter has a default, so callers pass a value only to read under another
    /// scheme.
    /// </summary>
    IReadOnlyList<ReminderOnDevice> Published(string list, string scheme = "nodatrail://task/");
    bool Save(string list, string id, PublishedReminder reminder);
    bool Remove(string id);
}
