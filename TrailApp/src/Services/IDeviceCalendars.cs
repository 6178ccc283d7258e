/*
 * Read-only calendar access: request permission asynchronously, list calendars, read events for a
 * calendar between two dates, and expose a parameterless Changed event.
 */
using Trail.Engine.Calendar;

namespace TrailApp.Services;

public interface IDeviceCalendars
{
    Task<bool> RequestAccessAsync();
    IReadOnlyList<DeviceCalendar> Calendars();
    IReadOnlyList<DeviceEvent> Events(string calendar, DateTime from, DateTime to);
    event Action Changed;
}
