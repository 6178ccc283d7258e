/*
 * Writing events to device calendars: list the writable calendars, read published events for one
 * calendar between two dates, and save or remove an event by id, with a bool for success.
 */
using Trail.Engine.Travel;

namespace TrailApp.Services;

public interface IDeviceCalendarWriter
{
    IReadOnlyList<DeviceCalendar> WritableCalendars();
    IReadOnlyList<EventOnDevice> Published(string calendar, DateTime from, DateTime to);
    bool Save(string calendar, string id, PublishedEvent published);
    bool Remove(string id);
}
