using Trail.Data;
using Trail.Engine.Plan;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
///     The copy and paste of the day view's own cards: an event or a task copied from one day pastes onto
///     another. It keeps no reference to the time grid's controls, so a copy survives the day being rebuilt.
/// </summary>
public static class PlanClipboard
{
    /// <summary>What is on it. Null when there is no copy.</summary>
    public static object? Held { get; private set; }

    /// <summary>Whether anything can be pasted.</summary>
    public static bool HasCopy => Held != null;

    /// <summary>What is copied changed.</summary>
    public static event Action? Changed;

    /// <summary>Copies an event, with the space it was read from and the calendar it is on.</summary>
    public static void Copy(PeriodEntry entry, Workspace space, Guid? calendar)
    {
        // Each copy replaces whatever was held, of either kind; listeners are told after the swap
        // so they read the new value.
        Held = new CopiedEntry(entry, space, calendar);
        Changed?.Invoke();
    }

    /// <summary>Copies a task.</summary>
    public static void Copy(TaskLine task, Workspace space)
    {
        Held = new CopiedTask(task, space);
        Changed?.Invoke();
    }

    /// <summary>Empties the clipboard.</summary>
    internal static void Clear()
    {
        // Raised even when nothing was held, so listeners may hear a change that changed nothing.
        Held = null;
        Changed?.Invoke();
    }

    /// <summary>What is copied, short. Null when there is no copy.</summary>
    public static string? Caption =>
        Held switch
        {
            CopiedEntry entry => entry.Entry.Text.Length > 0 ? entry.Entry.Text : entry.Entry.Context?.Title,
            CopiedTask task => Formats.PlainLinks(task.Task.Text),
            _ => null
        };

    /// <summary>
    ///     Pastes on <paramref name="day" />. Returns what could not be done as a sentence, null when it worked.
    /// </summary>
    public static async Task<string?> PasteAsync(string day, IReadOnlyList<SpaceCalendar> calendars)
    {
        // The copy is first moved onto the target day by PlanCopy; the held copy stays on the
        // clipboard, so the same card can be pasted again and again.
        switch (Held)
        {
            case CopiedEntry entry:
                return await PasteEntryAsync(PlanCopy.Entry(entry.Entry, day), entry, calendars);
            case CopiedTask task:
                return await PasteTaskAsync(PlanCopy.Task(task.Task, day), task.Space);
            default:
                return Loc.T("plan.paste.nothing");
        }
    }

    /// <summary>
    ///     The calendar an event is pasted on, among those that can be written and are not connected: the one it
    ///     came from, else the remembered one, else the first. None for an event that is neither a meeting nor a
    ///     span, or where there is no such calendar.
    /// </summary>
    public static SpaceCalendar? CalendarFor(PeriodEntry entry, Guid? calendar, IReadOnlyList<SpaceCalendar> calendars, string remembered)
    {
        // Other kinds get no calendar, so the caller falls back to a space without one.
        if (entry.Kind is not ("meeting" or "span"))
            return null;
        // Connected calendars and read-only spaces are never paste targets, even when the event
        // came from one of them.
        var owned = calendars.Where(c => c.Space.CanEdit && !c.IsConnected).ToList();
        // An empty remembered string matches no Guid text, so it falls through to the first owned
        // calendar.
        return owned.FirstOrDefault(c => calendar is { } uid && c.Uid == uid)
               ?? owned.FirstOrDefault(c => c.Uid.ToString() == remembered)
               ?? owned.FirstOrDefault();
    }

    /// <summary>Pastes an event: a new record, not a move, in the space of the calendar it goes on.</summary>
    private static async Task<string?> PasteEntryAsync(PeriodEntry entry, CopiedEntry copied,
        IReadOnlyList<SpaceCalendar> calendars)
    {
        // The event's own calendar wins only while it is still writable and not connected;
        // otherwise the remembered setting, then the first owned calendar, and with none of those
        // the event is written with no calendar field.
        var calendar = CalendarFor(entry, copied.Calendar, calendars, AppSettings.Load().DefaultCalendar);
        // A meeting or span with no calendars listed at all goes back to the space it was copied
        // from; any other case with no calendar, including a meeting or span whose list holds only
        // read-only or connected calendars, lands in the Plan module's space.
        var space = calendar?.Space ?? (entry.Kind is "meeting" or "span" && calendars.Count == 0
            ? copied.Space
            : AppServices.SpaceOf(Module.Plan));
        // The database is disposed when the paste returns, so the writer must not outlive this
        // method.
        await using var db = space.OpenDb();
        var writer = space.WriterFor(db);
        // A null writer means the chosen space cannot be written; nothing is added and the refusal
        // is returned as the message.
        if (writer == null)
            return Loc.T("edit.readOnlySpace");
        var values = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["day"] = Json(entry.Day), ["kind"] = Json(entry.Kind), ["text"] = Json(entry.Text),
            ["context"] = Linked(entry.Context), ["notes"] = Json(entry.Notes),
            ["start"] = Json(entry.Start), ["end"] = Json(entry.End), ["attendance"] = Json(entry.Attendance),
            ["place"] = Linked(entry.Place),
            ["persons"] = System.Text.Json.JsonSerializer.SerializeToElement(entry.Persons, Trail.Engine.Seed.SeedFolder.Json)
        };
        // Without a calendar the record carries no calendar key at all rather than a null one.
        if (calendar != null)
            values["calendar"] = Json(calendar.Uid.ToString());
        // The alert is set by a second edit after the add rather than in the first set of values.
        var uid = await writer.AddAsync("entry", values);
        // If this edit throws, the entry already added stays without its alert.
        if (entry.Alert is { } alert)
            await writer.EditAsync("entry", uid, new Dictionary<string, System.Text.Json.JsonElement> { ["alert"] = Json(alert) });
        return null;
    }

    /// <summary>
    ///     Pastes a task into the space it was copied from; a space that cannot be written is refused.
    /// </summary>
    private static async Task<string?> PasteTaskAsync(TaskLine task, Workspace space)
    {
        await using var db = space.OpenDb();
        var writer = space.WriterFor(db);
        if (writer == null)
            return Loc.T("edit.readOnlySpace");
        var values = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["text"] = Json(task.Text), ["day"] = Json(task.Day),
            ["links"] = System.Text.Json.JsonSerializer.SerializeToElement(task.Links, Trail.Engine.Seed.SeedFolder.Json)
        };
        if (task.Priority is { } priority) values["priority"] = Json(priority);
        if (task.Scheduled is { } scheduled) values["scheduled"] = Json(scheduled);
        if (task.Due is { } due) values["due"] = Json(due);
        // Priority, scheduled and due go in the add; recurrence, time and alert follow in one
        // edit, made only when at least one of them is set.
        var uid = await writer.AddAsync("task", values);
        var more = new Dictionary<string, System.Text.Json.JsonElement>();
        if (task.Recurrence is { } recurrence) more["recurrence"] = Json(recurrence);
        if (task.Time is { } time) more["time"] = Json(time);
        if (task.Alert is { } alert) more["alert"] = Json(alert);
        if (more.Count > 0)
            await writer.EditAsync("task", uid, more);
        return null;
    }

    /// <summary>What an event is, as text: its day and times, its title, and where and with whom.</summary>
    public static string TextOf(PeriodEntry entry)
    {
        var text = new System.Text.StringBuilder();
        if (entry.Day is { } day) text.Append(Formats.DayLong(day));
        // The time range is shown only with a start; an end alone is never printed.
        if (entry.Start.Length > 0)
        {
            if (text.Length > 0) text.Append(", ");
            text.Append(entry.Start);
            if (entry.End.Length > 0) text.Append('–').Append(entry.End);
        }
        // The title is appended even when empty, so an event with nothing else can yield an empty
        // string.
        if (text.Length > 0) text.Append(' ');
        text.Append(entry.Text.Length > 0 ? entry.Text : entry.Context?.Title ?? "");
        if (entry.Place is { } place) text.Append(", ").Append(place.Title);
        if (entry.Persons.Count > 0)
            text.Append(", ").Append(Loc.T("plan.copy.with", string.Join(", ", entry.Persons.Select(p => p.Title))));
        // Notes are trimmed and set off by a blank line; notes of only whitespace are left out.
        if (entry.Notes.Trim().Length > 0)
            text.Append('\n').Append('\n').Append(entry.Notes.Trim());
        return text.ToString();
    }

    /// <summary>What a task is, as text: its plain text and the day it is placed on.</summary>
    public static string TextOf(TaskLine task)
    {
        var text = Formats.PlainLinks(task.Text);
        // The day is added only when PlanCopy finds one for the task.
        return PlanCopy.PlacedOn(task) is { } day ? text + " (" + Formats.DayLong(day) + ")" : text;
    }

    private static System.Text.Json.JsonElement Linked(LinkedNote? link) =>
        System.Text.Json.JsonSerializer.SerializeToElement(link, Trail.Engine.Seed.SeedFolder.Json);

    /// <summary>
    /// Plain values use the default serializer options, while links and persons use the seed
    /// folder's options.
    /// </summary>
    private static System.Text.Json.JsonElement Json<T>(T value) => System.Text.Json.JsonSerializer.SerializeToElement(value);

    /// <summary>An event you copied, and the space it came out of, which need not be the one it pastes into.</summary>
    public sealed record CopiedEntry(PeriodEntry Entry, Workspace Space, Guid? Calendar);

    /// <summary>A task you copied, and the space it came out of.</summary>
    public sealed record CopiedTask(TaskLine Task, Workspace Space);
}
