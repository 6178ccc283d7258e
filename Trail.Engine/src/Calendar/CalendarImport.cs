using System.Globalization;

using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;

using Trail.Engine.Travel;

namespace Trail.Engine.Calendar;

public static class CalendarImport
{
    // The attendance written for a meeting the calendar has cancelled.
    public const string CancelledAnswer = "cancelled";

    // The key an occurrence and a filed entry are matched by: the day, the clock it starts at, and
    // the case-folded words.
    public static string Key(string day, string start, string text) => $"{day}|{start}|{Text.CaseFold.Fold(text)}";

    // The events that may be asked about now. A start before `from` can still own a day inside the
    // range, so the scan opens a day before it.
    public static IReadOnlyList<CalendarOccurrence> Read(string ics, string from, string to, string zone, string? myEmail = null)
    {
        var calendar = Ical.Net.Calendar.Load(ics) ?? throw new FormatException("Not a calendar.");

        // Without an address, the calendar's owner answers, when the calendar names one.
        myEmail = string.IsNullOrWhiteSpace(myEmail) ? Owner(ics) : myEmail;

        var range = (
            start: DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            end: DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        var timeZone = IanaZone(zone);
        // The query start is UTC midnight a day early, so a start converted into a zone far west
        // of UTC is not missed.
        var query = new CalDateTime(range.start.AddDays(-1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), true);

        var found = new List<CalendarOccurrence>();
        foreach (Occurrence occurrence in calendar.GetOccurrences<CalendarEvent>(query))
        {
            Period period = occurrence.Period;
            // The same bound as in Read: past two days after `to`, no start can reach a day in the
            // range in any zone.
            if (period.StartTime.Date > range.end.AddDays(2)) break;   // occurrences come back in order: nothing later reaches the window

            if (occurrence.Source is not CalendarEvent calendarEvent) continue;
            // Cancelled events are left to Cancelled, so a meeting is never listed as live and
            // cancelled from one source.
            if (string.Equals(calendarEvent.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;

            Place(found, calendarEvent, period.StartTime, period.EffectiveEndTime, Answer(calendarEvent, myEmail), range.start, range.end, timeZone);
        }

        return Ordered(found);
    }

    // What the calendar has said is cancelled, which Read skips.
    //
    // Three shapes reach here: a whole series (STATUS:CANCELLED on the event itself), a cancelled
    // single event or override carrying RECURRENCE-ID, and a meeting taken out of a series as an
    // EXDATE rather than written as an override.
    public static IReadOnlyList<CalendarOccurrence> Cancelled(string ics, string from, string to, string zone)
    {
        var calendar = Ical.Net.Calendar.Load(ics) ?? throw new FormatException("Not a calendar.");
        var range = (
            start: DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            end: DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        var timeZone = IanaZone(zone);
        var query = new CalDateTime(range.start.AddDays(-1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), true);

        var found = new List<CalendarOccurrence>();
        foreach (CalendarEvent calendarEvent in calendar.Events)
        {
            CalDateTime? seedStart = calendarEvent.DtStart;
            if (seedStart is null) continue;

            if (string.Equals(calendarEvent.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
            {
                // An override or a one-off carries no series to expand, so its own start is placed
                // once and only when it lands in the range.
                if (calendarEvent.RecurrenceIdentifier is not null || calendarEvent.RecurrenceRule is null)
                {
                    Place(found, calendarEvent, seedStart, calendarEvent.DtEnd, CancelledAnswer, range.start, range.end, timeZone);
                    continue;
                }

                foreach (Occurrence occurrence in calendarEvent.GetOccurrences(query))
                {
                    if (occurrence.Period.StartTime.Date > range.end.AddDays(2)) break;
                    Place(found, calendarEvent, occurrence.Period.StartTime, occurrence.Period.EffectiveEndTime, CancelledAnswer, range.start, range.end, timeZone);
                }

                continue;
            }

            // Only a series master can hold EXDATEs; overrides and one-offs that are still live
            // are left to Read.
            if (calendarEvent.RecurrenceIdentifier is not null || calendarEvent.RecurrenceRule is null) continue;

            CalDateTime? seedEnd = calendarEvent.DtEnd;
            // A seed with no end gives excepted dates no end either; with one, each excepted date
            // keeps the seed's length, so a 10:00–11:00 seed excepted at 14:00 yields 14:00–15:00.
            TimeSpan? seedWidth = seedEnd is null ? null : seedEnd.Value - seedStart.Value;

            foreach (CalDateTime excepted in calendarEvent.ExceptionDates.GetAllDates())
            {
                CalDateTime? exceptedEnd = seedWidth is TimeSpan width
                    ? new CalDateTime(excepted.Value.Add(width), excepted.TzId, excepted.HasTime)
                    : null;

                Place(found, calendarEvent, excepted, exceptedEnd, CancelledAnswer, range.start, range.end, timeZone);
            }
        }

        return Ordered(found);
    }

    // Adds the occurrence when its day falls inside the range. Untitled and published events are
    // skipped; an all-day event adds one line per day it covers.
    private static void Place(List<CalendarOccurrence> found, CalendarEvent calendarEvent, CalDateTime startTime, CalDateTime? endTime, string attendance, DateOnly first, DateOnly last, string zoneId)
    {
        string title = (calendarEvent.Summary ?? "").Trim();
        if (title.Length == 0) return;
        if (TripPublish.IsPublished(calendarEvent.Url?.OriginalString, calendarEvent.Description)) return;

        // Without a Uid the title stands in, so untitled-uid events with one title share a uid for
        // moves and for removing duplicates.
        string uid = calendarEvent.Uid ?? title;
        string? place = string.IsNullOrWhiteSpace(calendarEvent.Location) ? null : calendarEvent.Location.Trim();

        // A date-only start, or an event flagged all-day, is placed by its calendar date without
        // moving it into the zone.
        if (!startTime.HasTime || calendarEvent.IsAllDay)
        {
            DateOnly day = startTime.Date;

            // The end date is exclusive: an event on the 3rd ending the 5th yields lines for the
            // 3rd and 4th only.
            DateOnly lastDay = endTime?.Date ?? day.AddDays(1);
            if (lastDay <= day) lastDay = day.AddDays(1);   // an all-day event may omit its end date

            // Every covered day that falls within the range is added, whichever day the event
            // starts on.
            for (DateOnly counted = day < first ? first : day; counted < lastDay && counted <= last; counted = counted.AddDays(1))
                found.Add(new CalendarOccurrence(uid, Iso(counted), "", "", title, attendance, true, place));

            return;
        }

        // A floating time has no zone and is kept as written; any other start is converted so the
        // day and clock are the zone's.
        CalDateTime local = InZone(startTime, zoneId);
        // The day test runs after conversion, which is why the scan reaches a day before `from`
        // and two days past `to`.
        if (local.Date < first || local.Date > last) return;

        CalDateTime? localEnd = endTime is null ? null : InZone(endTime, zoneId);
        found.Add(new CalendarOccurrence(uid, Iso(local.Date), Clock(local), localEnd is null ? "" : Clock(localEnd), title, attendance, false, place));
    }

    // One occurrence per meeting, which an all-day range or an exception to a recurring series can
    // produce twice — the same event read as an occurrence of the series and as an override of it.
    private static List<CalendarOccurrence> Ordered(IEnumerable<CalendarOccurrence> found) =>
        found.DistinctBy(o => (o.Uid, o.Day, o.Start)).OrderBy(o => o.Day, StringComparer.Ordinal).ThenBy(o => o.Start, StringComparer.Ordinal).ToList();

    // Compares a calendar read against the entries filed before it. An occurrence in `now` is New
    // when nothing is filed under its key, Changed when the filed end differs, Answered when the
    // attendance differs, and Present otherwise. A cancelled occurrence that is filed and no longer
    // live is Cancelled, or Present when it was already recorded as cancelled. One read before that
    // is filed and missing now is Gone. New and Gone lines of one uid are then paired as moves.
    public static IReadOnlyList<ImportLine> Plan(
        IReadOnlyList<CalendarOccurrence> now,
        IEnumerable<ExistingEntry> existing,
        IEnumerable<CalendarOccurrence> before,
        IEnumerable<CalendarOccurrence>? cancelled = null)
    {
        // Several filed entries under one key collapse to the first, so a key never throws on a
        // duplicate.
        var filed = existing.GroupBy(e => Key(e.Day, e.Start, e.Text)).ToDictionary(g => g.Key, g => g.First());

        var lines = new List<ImportLine>();

        foreach (CalendarOccurrence occurrence in now)
        {
            if (!filed.TryGetValue(occurrence.Key, out ExistingEntry? entry))
            {
                lines.Add(new ImportLine(ImportStatus.New, occurrence, null, null, false));
            }
            else if (entry.End is { } stamped && stamped != occurrence.End)
            {
                lines.Add(new ImportLine(ImportStatus.Changed, occurrence, entry.Uid, null, false));
            }
            else if (entry.Attendance != occurrence.Attendance)
            {
                lines.Add(new ImportLine(ImportStatus.Answered, occurrence, entry.Uid, null, false));
            }
            else
            {
                lines.Add(new ImportLine(ImportStatus.Present, occurrence, entry.Uid, null, false));
            }
        }

        HashSet<string> liveKeys = now.Select(o => o.Key).ToHashSet(StringComparer.Ordinal);
        var cancelledKeys = new HashSet<string>(StringComparer.Ordinal);
        // Each key is handled once even when EXDATE and a cancelled override both report the same
        // meeting.
        foreach (CalendarOccurrence occurrence in (cancelled ?? []).DistinctBy(o => o.Key))
        {
            if (liveKeys.Contains(occurrence.Key)) continue;                   // bound both as EXDATE and as a CANCELLED override: live wins, answers kept
            // A cancellation of a meeting never filed produces no line at all.
            if (!filed.TryGetValue(occurrence.Key, out ExistingEntry? entry)) continue;

            cancelledKeys.Add(occurrence.Key);
            var cancelledLine = occurrence with { Attendance = CancelledAnswer };
            // The line always carries the cancelled answer, whatever the cancelled read held.
            lines.Add(new ImportLine(
                entry.Attendance == CancelledAnswer ? ImportStatus.Present : ImportStatus.Cancelled,
                cancelledLine, entry.Uid, null, false));
        }

        // Duplicate keys in the earlier read would otherwise yield more than one Gone line for one
        // entry.
        foreach (CalendarOccurrence occurrence in before.DistinctBy(o => o.Key))
        {
            if (liveKeys.Contains(occurrence.Key)) continue;
            if (cancelledKeys.Contains(occurrence.Key)) continue;               // the cancellation line said this already
            // Only a meeting still filed can go; one the user already removed produces nothing.
            if (!filed.TryGetValue(occurrence.Key, out ExistingEntry? filedBefore)) continue;

            lines.Add(new ImportLine(ImportStatus.Gone, occurrence, filedBefore.Uid, null, false));
        }

        // Moves changes the line set, so the order by day and clock is taken after it.
        return Moves(lines, existing)
            .OrderBy(l => l.Occurrence.Day, StringComparer.Ordinal)
            .ThenBy(l => l.Occurrence.Start, StringComparer.Ordinal)
            .ToList();
    }

    // A New line and a Gone line of the same uid are one meeting moved: it keeps the filed entry
    // and takes the calendar's new occurrence. Lines are paired first where the day agrees; when
    // one of each is left over, those two are paired too.
    private static List<ImportLine> Moves(List<ImportLine> lines, IEnumerable<ExistingEntry> existing)
    {
        Dictionary<Guid, ExistingEntry> entries = existing.GroupBy(entry => entry.Uid).ToDictionary(g => g.Key, g => g.First());
        // Pairs are taken out of this copy while `lines` stays whole for picking the uids to
        // visit.
        var remaining = new List<ImportLine>(lines);

        // An empty uid is never paired, since it would tie unrelated meetings together.
        foreach (string uid in lines.Where(l => l.Status == ImportStatus.New && l.Occurrence.Uid.Length > 0).Select(l => l.Occurrence.Uid).Distinct(StringComparer.Ordinal))
        {
            List<ImportLine> arrived = remaining.Where(l => l.Status == ImportStatus.New && l.Occurrence.Uid == uid).ToList();
            List<ImportLine> gone = remaining.Where(l => l.Status == ImportStatus.Gone && l.Occurrence.Uid == uid).ToList();
            if (gone.Count == 0) continue;

            var pairs = new List<(ImportLine arrival, ImportLine line)>();
            // A copy is walked because matched arrivals are removed from `arrived` inside the
            // loop.
            foreach (ImportLine arrival in arrived.ToList())
            {
                // Each Gone line is used at most once: it is taken out of `gone` when paired.
                ImportLine? line = gone.FirstOrDefault(g => g.Occurrence.Day == arrival.Occurrence.Day);
                if (line is null) continue;

                pairs.Add((arrival, line));
                arrived.Remove(arrival);
                gone.Remove(line);
            }

            // One line left on each side is the same meeting on another day.
            if (arrived.Count == 1 && gone.Count == 1) pairs.Add((arrived[0], gone[0]));

            foreach ((ImportLine arrival, ImportLine line) in pairs)
            {
                remaining.Remove(arrival);
                remaining.Remove(line);
                // Every Gone line is built with its filed uid, so Existing is set here.
                ExistingEntry? filed = entries.GetValueOrDefault(line.Existing!.Value);
                // The flag is set only when the place moved, the filed entry is not linked to a
                // place, and its place still matches the old location, so it was taken from the
                // calendar and not entered by hand.
                bool unlinked = arrival.Occurrence.Location != line.Occurrence.Location
                    && filed is { PlaceLinked: false }
                    && (filed.Place ?? "") == (line.Occurrence.Location ?? "");

                remaining.Add(new ImportLine(ImportStatus.Moved, arrival.Occurrence, line.Existing, line.Occurrence, unlinked));
            }
        }

        return remaining;
    }

    // The calendar's owner, when its X-WR-CALNAME is a mail address; any other name is a
    // calendar's, not a mailbox's.
    public static string? Owner(string ics)
    {
        // Splitting on line feeds leaves any carriage return at the end, which Trim removes;
        // folded continuation lines are not joined.
        foreach (string raw in ics.Split('\n'))
        {
            if (!raw.StartsWith("X-WR-CALNAME:", StringComparison.OrdinalIgnoreCase)) continue;

            string value = raw["X-WR-CALNAME:".Length..].Trim();
            // Only the first X-WR-CALNAME is read; a later one is never looked at.
            return value.Contains('@') && !value.Contains(' ') ? value : null;
        }

        return null;
    }

    // The answer the recipient has given: their PARTSTAT as the calendar reports it.
    // ACCEPTED and anything else unrecognised count as no recorded answer.
    private static string Answer(CalendarEvent calendarEvent, string? myEmail)
    {
        // With no address there is no attendee to find, so every meeting reads as having no
        // recorded answer.
        if (string.IsNullOrWhiteSpace(myEmail)) return "";

        string mailto = "mailto:" + myEmail.Trim();

        // The attendee is matched by the full mailto value, ignoring case; an attendee written
        // another way gives no answer.
        return calendarEvent.Attendees.FirstOrDefault(a => string.Equals(a.Value?.ToString(), mailto, StringComparison.OrdinalIgnoreCase))?.ParticipationStatus?.ToUpperInvariant() switch
        {
            "TENTATIVE" => "tentative",
            "NEEDS-ACTION" => "unanswered",
            "DECLINED" => "declined",
            _ => "",
        };
    }

    private static CalDateTime InZone(CalDateTime value, string zoneId) =>
        value.IsFloating ? value : value.ToTimeZone(zoneId);

    private static string Clock(CalDateTime value) => $"{value.Hour:00}:{value.Minute:00}";

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // A Windows zone id is turned into its IANA id; any other id is kept as it is.
    public static string IanaZone(string zone) =>
        TimeZoneInfo.TryConvertWindowsIdToIanaId(zone, out string? iana) ? iana : zone;
}
