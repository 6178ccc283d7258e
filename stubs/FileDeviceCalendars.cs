// Stand-in for the device's own calendars (Platform.DeviceCalendars, read through IDeviceCalendars and written
// through IDeviceCalendarWriter), a host that a desktop lacks: the calendars and their events are kept in the
// plain file calendars.json (DeviceFile), which the user fills and edits; only a calendar marked writable takes
// the app's events, which carry their link (TripPublish.Url) as a device event does.

using System.Globalization;

using Trail.Engine.Calendar;
using Trail.Engine.Travel;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>The device's calendars and their events, as one plain file.</summary>
internal sealed class FileDeviceCalendars : IDeviceCalendars, IDeviceCalendarWriter
{
    private readonly DeviceFile<CalendarsFile> file = new("calendars.json");
    private readonly FileSystemWatcher watcher;

    /// <summary>Any change to the file, the user's or this stand-in's own, is a change of the device's events.</summary>
    public FileDeviceCalendars()
    {
        var folder = Directory.CreateDirectory(Path.GetDirectoryName(file.Where)!).FullName;
        watcher = new FileSystemWatcher(folder, Path.GetFileName(file.Where)) { EnableRaisingEvents = true };
        watcher.Changed += (_, _) => Changed?.Invoke();
        watcher.Created += (_, _) => Changed?.Invoke();
        watcher.Renamed += (_, _) => Changed?.Invoke();
    }

    public event Action Changed;

    public Task<bool> RequestAccessAsync() => Task.FromResult(true);

    public IReadOnlyList<DeviceCalendar> Calendars() =>
        [.. file.Read().Calendars.Select(c => new DeviceCalendar(c.Id, c.Title, c.Account))];

    public IReadOnlyList<DeviceCalendar> WritableCalendars() =>
        [.. file.Read().Calendars.Where(c => c.Writable).Select(c => new DeviceCalendar(c.Id, c.Title, c.Account))];

    /// <summary>The calendar's events that touch the range; null when there is no such calendar.</summary>
    public IReadOnlyList<DeviceEvent> Events(string calendar, DateTime from, DateTime to) =>
        In(file.Read(), calendar, from, to)?.Select(e => new DeviceEvent(e.Id, When(e.Start), When(e.End), e.AllDay,
            e.Title, e.Location, e.Answer, e.Cancelled, e.Url, e.Notes)).ToList();

    /// <summary>The app's own events in the calendar, found by their link; null when there is no such calendar.</summary>
    public IReadOnlyList<EventOnDevice> Published(string calendar, DateTime from, DateTime to) =>
        In(file.Read(), calendar, from, to)?
            .Select(e => (Event: e, Key: TripPublish.KeyOf(e.Url, e.Notes))).Where(e => e.Key is not null)
            .Select(e => new EventOnDevice(e.Event.Id, new PublishedEvent(e.Key!, e.Event.Title, e.Event.Start,
                e.Event.End, e.Event.AllDay, e.Event.Location, e.Event.Notes, e.Event.Alert))).ToList();

    /// <summary>A null id makes a new event; a calendar that is gone or not writable, or an id not found, fails.</summary>
    public bool Save(string calendar, string? id, PublishedEvent published)
    {
        var data = file.Read();
        var at = data.Events.FindIndex(e => e.Id == id);
        if (!data.Calendars.Any(c => c.Id == calendar && c.Writable) || (id is not null && at < 0)) return false;
        EventInFile saved = new()
        {
            Id = id ?? Guid.NewGuid().ToString(), Calendar = calendar, Title = published.Title,
            Start = published.Start, End = published.End, AllDay = published.AllDay, Location = published.Location,
            Notes = published.Notes, Url = TripPublish.Url(published.Key), Alert = published.Alert,
        };
        if (at < 0) data.Events.Add(saved);
        else data.Events[at] = saved;
        file.Write(data);
        return true;
    }

    public bool Remove(string id) => file.Change(data => data.Events.RemoveAll(e => e.Id == id) > 0);

    private static IEnumerable<EventInFile>? In(CalendarsFile data, string calendar, DateTime from, DateTime to) =>
        data.Calendars.All(c => c.Id != calendar) ? null
            : data.Events.Where(e => e.Calendar == calendar && When(e.Start) < to && When(e.End) >= from);

    /// <summary>A day ("2026-06-09") or a local time ("2026-06-09T08:15"), as a published event writes them.</summary>
    private static DateTime When(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);
}

/// <summary>What the file holds: the device's calendars and all their events.</summary>
internal sealed class CalendarsFile
{
    public List<CalendarInFile> Calendars { get; set; } = [];
    public List<EventInFile> Events { get; set; } = [];
}

/// <summary>One calendar; only a writable one takes the app's events.</summary>
internal sealed record CalendarInFile(string Id, string Title, string Account = "", bool Writable = false);

/// <summary>One event of a calendar; the app's own carry their link in Url and a marker line in Notes.</summary>
internal sealed record EventInFile
{
    public string Id { get; init; } = "";
    public string Calendar { get; init; } = "";
    public string Title { get; init; } = "";
    public string Start { get; init; } = "";
    public string End { get; init; } = "";
    public bool AllDay { get; init; }
    public string? Location { get; init; }
    public string? Notes { get; init; }
    public string? Url { get; init; }
    public int? Alert { get; init; }

    /// <summary>The user's answer to a meeting: accepted, tentative, declined or unanswered.</summary>
    public string Answer { get; init; } = "";
    public bool Cancelled { get; init; }
}
