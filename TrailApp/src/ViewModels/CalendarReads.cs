using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Travel;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// The boundary between the app and the engine's calendar classes: a read
/// with the space it belongs to attached, and that space's calendar rows.
public static class CalendarReads
{
    /// A space's display name. The built-in spaces use their localized
    /// names; any other space uses its folder's name.
    public static string SpaceName(Workspace space)
        => ReferenceEquals(space, AppServices.Private) ? Localization.Loc.T("space.private")
         : ReferenceEquals(space, AppServices.Business) ? Localization.Loc.T("business.title")
         : ReferenceEquals(space, AppServices.Family) ? Localization.Loc.T("family.title")
         : ReferenceEquals(space, AppServices.Processes) ? Localization.Loc.T("nav.Processes")
         : Path.GetFileName(space.Folder.TrimEnd(Path.DirectorySeparatorChar));

    /// The uid of the trips calendar, so a trip has an origin like
    /// any entry.
    public static readonly Guid TripsUid = new("5f0c3a1e-7a52-4e1b-9d36-747269707300");

    /// The trips calendar, in the trips module's space, with its hidden flag.
    public static SpaceCalendar TripsCalendar(bool hidden)
        => new(new StoredCalendar(TripsUid, Localization.Loc.T("plan.trips"), "green", "", null),
            AppServices.SpaceOf(Module.Trips), Localization.Loc.T("nav.Trips"), hidden);

    /// Whether trips are on at all: the module is shown and the trips
    /// calendar is not hidden.
    public static bool ShowsTrips()
        => ShownModules.IsShown(Module.Trips)
         && !AppSettings.Load().HiddenCalendars.Contains(TripsUid.ToString());

    /// The trips overlapping [from…to], as entries in the trips
    /// calendar: each trip day and each trip item.
    public static async Task<List<PlacedEntry>> TripDaysAsync(Trail.Data.TrailDb home, string from, string to)
    {
        // Trips come only from the trips module's space.
        if (!ShowsTrips()) return new List<PlacedEntry>();
        Workspace space = AppServices.SpaceOf(Module.Trips);
        IReadOnlyList<Trip> trips;
        // The plan space's database is already open as home, so it is read through that context
        // instead of opening a second one.
        if (ReferenceEquals(space, AppServices.SpaceOf(Module.Plan)))
            trips = await Stores.PlannedTripsAsync(home, AppServices.Today);
        else
        {
            // Each other space's database is opened for this read only and disposed at the end of
            // the block.
            await using var db = space.OpenDb();
            trips = await Stores.PlannedTripsAsync(db, AppServices.Today);
        }
        // Passed false because ShowsTrips has already returned early when the trips calendar is
        // hidden.
        var calendar = TripsCalendar(false);
        var days = TripCalendar.Days(trips, from, to, AppServices.Today)
            .Select(day => new PlacedEntry(new Trail.Engine.Plan.PeriodEntry
            {
                Kind = "span", Day = day.Day, Text = day.Trip.Title,
                Calendar = TripsUid
            }, space, calendar) { Trip = day });
        var items = TripCalendar.Items(trips, from, to, AppServices.Today)
            .Select(item => new PlacedEntry(new Trail.Engine.Plan.PeriodEntry
            {
                Kind = item.IsStay ? "span" : "meeting", Day = item.Day,
                Start = item.Start, End = item.End, Text = item.Line.Text,
                Calendar = TripsUid
            }, space, calendar) { TripItem = item });
        return days.Concat(items).ToList();
    }

    /// Every space's calendars with their hidden flag and connection, in
    /// space order. From each space's own database.
    public static async Task<IReadOnlyList<SpaceCalendar>> CalendarsAsync()
    {
        // Hidden calendars are stored as uid strings and matched ordinally against
        // Guid.ToString().
        var hidden = AppSettings.Load().HiddenCalendars.ToHashSet(StringComparer.Ordinal);
        var all = new List<SpaceCalendar>();
        foreach (var space in AppServices.Spaces)
        {
            await using var db = space.OpenDb();
            var name = SpaceName(space);
            var connections = await Calendars.ConnectionsAsync(db);
            all.AddRange((await Calendars.CalendarsAsync(db)).Select(c => new SpaceCalendar(
                c, space, name, hidden.Contains(c.Uid.ToString()))
            {
                // The first connection for the calendar's uid, or null when it has none.
                Connection = connections.FirstOrDefault(x => x.Calendar == c.Uid)
            }));
        }
        // Spaces' names in the labels when the calendars come from
        // more than one space.
        var several = all.Select(c => c.Space).Distinct().Count() > 1;
        // The record copy sets only Label, as in "Name · SpaceName". With a single space the
        // calendars pass through unchanged.
        var labeled = all.Select(c => several ? c with { Label = c.Name + " · " + c.SpaceName } : c);
        return [.. labeled];
    }

    /// Every space's entries in [from…to] together with the trips, ordered
    /// by day; within a day by section, start and position.
    public static async Task<List<PlacedEntry>> EntriesAsync(
        Trail.Data.TrailDb home, string from, string to, bool noteOrder = false)
    {
        var plan = AppServices.SpaceOf(Module.Plan);
        var calendars = await CalendarsAsync();
        var placed = new List<(PeriodEntryRow Row, PlacedEntry Read)>();
        foreach (var space in AppServices.Spaces)
        {
            // Matched by reference, so a calendar belongs only to the exact space instance it was
            // read from.
            var own = calendars.Where(c => ReferenceEquals(c.Space, space)).ToList();
            var stored = own.Select(c => c.Calendar).ToList();
            List<PeriodEntryRow> rows;
            if (ReferenceEquals(space, plan))
                rows = await RowsAsync(home, from, to);
            else
            {
                await using var db = space.OpenDb();
                rows = await RowsAsync(db, from, to);
            }
            foreach (var r in rows)
            {
                var c = Calendars.Of(stored, r.Kind, r.Calendar);
                // Calendars.Of picks from stored, which was built from own, so First finds the
                // matching SpaceCalendar. An entry with no calendar keeps a null calendar and is
                // not filtered out.
                SpaceCalendar? calendar = c is null ? null : own.First(x => x.Uid == c.Uid);
                // Only entries in a hidden calendar are dropped; entries without a calendar always
                // pass.
                if (calendar?.IsHidden == true) continue;
                placed.Add((r, new PlacedEntry(Mapping.ToEntry(r), space, calendar)));
            }
        }
        // Schedule order in a day: by clock time, entries without a time
        // first; a note reads notes and tasks in order.
        //
        // Trip items take their place among the timed entries of their
        // day; trip days lead the day.
        IEnumerable<PlacedEntry> entries = placed
            .OrderBy(p => p.Row.Day, StringComparer.Ordinal)
            .ThenBy(p => p.Row.Section, StringComparer.Ordinal)
            .ThenBy(p => noteOrder ? "" : p.Row.Start, StringComparer.Ordinal)
            .ThenBy(p => p.Row.Position)
            .Select(p => p.Read);

        var tripDays = await TripDaysAsync(home, from, to);

        // Trip items carry TripItem and go among the timed entries; trip days carry Trip and lead
        // their day.
        var items = tripDays.Where(e => e.TripItem is not null).ToList();
        IEnumerable<PlacedEntry> odd = tripDays.Where(e => e.Trip is not null);
        IEnumerable<PlacedEntry> timed;
        // In note order the items are only appended. The final sort by day in the return still
        // moves each one into its own day, after that day's entries.
        if (noteOrder) timed = entries.Concat(items);
        else timed = AmongSchedule(entries.ToList(), items);

        // OrderBy is stable, so sorting only by day keeps trip days (concatenated first) at the
        // head of each day and leaves the schedule order built above intact within the day.
        return odd.Concat(timed).OrderBy(e => e.Entry.Day, StringComparer.Ordinal).ToList();
    }

    /// Puts each trip item before the first schedule entry of its day
    /// that starts later; without one, after the last entry on or before
    /// its day.
    internal static List<PlacedEntry> AmongSchedule(
        List<PlacedEntry> entries, IReadOnlyList<PlacedEntry> items)
    {
        // A copy, so the caller's list is not changed by the inserts.
        var flow = new List<PlacedEntry>(entries);
        foreach (var item in items)
        {
            // Start is compared ordinally as a string, so times must share one fixed-width format
            // for "later" to mean later on the clock. Other trip items are skipped, so items never
            // order against each other here; each lands by the schedule entries alone.
            int i = flow.FindIndex(e => e.TripItem is null
                && Plans.SectionOf(e.Entry.Kind) == "schedule"
                && e.Entry.Day == item.Entry.Day
                && string.CompareOrdinal(e.Entry.Start, item.Entry.Start) > 0);
            // With no later-starting schedule entry that day, the item goes just after the last
            // entry whose day is on or before its own. If none exists, FindLastIndex gives -1, so
            // the +1 inserts it at index 0.
            if (i < 0) i = flow.FindLastIndex(e => string.CompareOrdinal(e.Entry.Day, item.Entry.Day) <= 0) + 1;
            flow.Insert(i, item);
        }
        return flow;
    }

    /// Everything placed somewhere in any space — meetings and stays with a
    /// place, latest day first.
    public static async Task<List<PlacedEntry>> AtPlacesAsync(Trail.Data.TrailDb home)
    {
        var plan = AppServices.SpaceOf(Module.Plan);
        var calendars = await CalendarsAsync();
        var placed = new List<PlacedEntry>();
        foreach (var space in AppServices.Spaces)
        {
            var own = calendars.Where(c => ReferenceEquals(c.Space, space)).ToList();
            var stored = own.Select(c => c.Calendar).ToList();
            List<PeriodEntryRow> rows;
            if (ReferenceEquals(space, plan))
                rows = await PlacedRowsAsync(home);
            else
            {
                await using var db = space.OpenDb();
                rows = await PlacedRowsAsync(db);
            }
            foreach (var r in rows)
            {
                var c = Calendars.Of(stored, r.Kind, r.Calendar);
                SpaceCalendar? calendar = c is null ? null : own.First(x => x.Uid == c.Uid);
                placed.Add(new PlacedEntry(Mapping.ToEntry(r), space, calendar));
            }
        }
        // Latest day first; within one day the earliest start comes first, compared ordinally.
        return placed.OrderByDescending(p => p.Entry.Day, StringComparer.Ordinal)
            .ThenBy(p => p.Entry.Start, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Reduces each entry to its day, attendance, place title and the place note's reference. The
    /// place values are null when an entry has no place.
    /// </summary>
    public static IEnumerable<EntryAtPlace> Visits(IEnumerable<PlacedEntry> entries)
        => entries.Select(e => new EntryAtPlace(e.Entry.Day, e.Entry.Attendance,
            e.Entry.Place?.Title, e.Entry.Place?.Note?.Ref));

    /// Every task in any space, tagged with its space.
    public static async Task<List<(Trail.Engine.Plan.TaskLine Task, Workspace Space)>> TasksAsync(
        Trail.Data.TrailDb home)
    {
        var plan = AppServices.SpaceOf(Module.Plan);
        var all = new List<(Trail.Engine.Plan.TaskLine, Workspace)>();
        foreach (var space in AppServices.Spaces)
        {
            // As in the other reads, the plan space is read through home and every other space
            // through its own database, each task paired with the space it came from.
            if (ReferenceEquals(space, plan))
                all.AddRange((await Stores.TasksAsync(home)).Select(t =>
                    (t, space)));
            else
            {
                await using var db = space.OpenDb();
                all.AddRange((await Stores.TasksAsync(db)).Select(t =>
                    (t, space)));
            }
        }
        return all;
    }

    /// Entries placed somewhere — only those with a date to show them on.
    private static Task<List<PeriodEntryRow>> PlacedRowsAsync(Trail.Data.TrailDb db)
        => db.PeriodEntries.AsNoTracking().Where(e =>
            e.Day != null && e.PlaceTitle != null
            && (e.Kind == "meeting" || e.Kind == "span")).ToListAsync();

    private static Task<List<PeriodEntryRow>> RowsAsync(
        Trail.Data.TrailDb db, string from, string to)
        => db.PeriodEntries.AsNoTracking()
        .Where(e => e.Day != null && string.Compare(e.Day, from) >= 0
                    && string.Compare(e.Day, to) <= 0).ToListAsync();
}

/// A calendar as a choice for the color picker: the stored color's key
/// and a label.
public record CalendarColorChoice(string Key, string Label);
