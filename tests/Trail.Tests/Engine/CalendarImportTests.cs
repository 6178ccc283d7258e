/*
 * Runs CalendarImport over one calendar text. Read expands its events into dated occurrences in a
 * time zone, Cancelled collects the excepted and cancelled ones, and Plan compares fresh
 * occurrences with entries already filed and gives each an ImportStatus.
 */
using Trail.Engine.Calendar;
using Xunit;

namespace Trail.Tests.Engine;

public class CalendarImportTests
{
    /// <summary>
    /// The attendee line carries the same mail address as the calendar name, and that attendee's
    /// tentative answer is what Read reports as the series' attendance.
    /// </summary>
    const string Ics = """
        BEGIN:VCALENDAR
        VERSION:2.0
        PRODID:-//test//EN
        X-WR-CALNAME:me@example.org
        BEGIN:VEVENT
        UID:standup
        DTSTART;TZID=Europe/Zurich:20260302T090000
        DTEND;TZID=Europe/Zurich:20260302T091500
        RRULE:FREQ=WEEKLY;COUNT=3
        EXDATE;TZID=Europe/Zurich:20260309T090000
        SUMMARY:Standup
        LOCATION:Room 4
        ATTENDEE;PARTSTAT=TENTATIVE:mailto:me@example.org
        END:VEVENT
        BEGIN:VEVENT
        UID:fair
        DTSTART;VALUE=DATE:20260305
        DTEND;VALUE=DATE:20260307
        SUMMARY:Trade fair
        END:VEVENT
        BEGIN:VEVENT
        UID:late
        DTSTART:20260303T230000Z
        DTEND:20260303T233000Z
        SUMMARY:Late call
        END:VEVENT
        BEGIN:VEVENT
        UID:gone
        DTSTART:20260310T120000Z
        STATUS:CANCELLED
        SUMMARY:Lunch
        END:VEVENT
        END:VCALENDAR
        """;

    [Fact]
    public void ReadPlacesOccurrencesOnTheZonesDaysWithTheOwnersAnswer()
    {
        var read = CalendarImport.Read(Ics, "2026-03-01", "2026-03-31", "Europe/Zurich");

        // Three weekly standups minus the excepted one leave the first and the third. The 23:00
        // UTC call lands at 00:00 on the next day under the zone's winter offset of one hour. The
        // all-day event's end date is exclusive, so it covers two days, and the cancelled lunch is
        // left out.
        Assert.Equal(
        [
            ("2026-03-02", "09:00", "09:15", "Standup", "tentative"),
            ("2026-03-04", "00:00", "00:30", "Late call", ""),
            ("2026-03-05", "", "", "Trade fair", ""),
            ("2026-03-06", "", "", "Trade fair", ""),
            ("2026-03-16", "09:00", "09:15", "Standup", "tentative"),
        ], read.Select(o => (o.Day, o.Start, o.End, o.Text, o.Attendance)));
        Assert.Equal("Room 4", read[0].Location);
        Assert.True(read[2].AllDay);
    }

    [Fact]
    public void CancelledFindsExceptedDatesAndCancelledEvents()
    {
        var cancelled = CalendarImport.Cancelled(Ics, "2026-03-01", "2026-03-31", "Europe/Zurich");

        // The excepted standup keeps its 09:00 to 09:15 slot, and the cancelled lunch at 12:00 UTC
        // becomes 13:00 local time with an empty end because it has no DTEND.
        Assert.Equal([("2026-03-09", "09:00", "09:15"), ("2026-03-10", "13:00", "")], cancelled.Select(o => (o.Day, o.Start, o.End)));
        Assert.All(cancelled, o => Assert.Equal(CalendarImport.CancelledAnswer, o.Attendance));
    }

    static CalendarOccurrence O(string uid, string day, string start, string end = "", string answer = "", string? place = null) =>
        new(uid, day, start, end, "Standup", answer, false, place);

    [Fact]
    public void PlanComparesAgainstTheFiledEntriesAndPairsMovesByUid()
    {
        Guid same = Guid.NewGuid(), longer = Guid.NewGuid(), answered = Guid.NewGuid(), moved = Guid.NewGuid(), cancelled = Guid.NewGuid();
        var plan = CalendarImport.Plan(
            now:
            [
                O("a", "2026-03-02", "09:00", "09:15"),
                O("b", "2026-03-03", "09:00", "10:00"),
                O("c", "2026-03-04", "09:00", "09:15", "declined"),
                O("m", "2026-03-06", "11:00", place: "Room 5"),
                O("n", "2026-03-07", "09:00"),
            ],
            existing:
            [
                new ExistingEntry(same, "2026-03-02", "09:00", "standup", "", "09:15"),
                new ExistingEntry(longer, "2026-03-03", "09:00", "Standup", "", "09:15"),
                new ExistingEntry(answered, "2026-03-04", "09:00", "Standup", ""),
                new ExistingEntry(moved, "2026-03-05", "11:00", "Standup", "", Place: "Room 4"),
                new ExistingEntry(cancelled, "2026-03-09", "09:00", "Standup", ""),
            ],
            before: [O("m", "2026-03-05", "11:00", place: "Room 4")],
            cancelled: [O("x", "2026-03-09", "09:00")]);

        // The first entry matches despite its lower-case title. A different end gives Changed and
        // a new answer gives Answered, while uid m, seen before a day earlier in another room,
        // marks its filed entry Moved. n has nothing filed, and the cancelled slot hits a filed
        // entry. Results follow the order of now, then the cancellations.
        Assert.Equal(
        [
            (ImportStatus.Present, (Guid?)same),
            (ImportStatus.Changed, longer),
            (ImportStatus.Answered, answered),
            (ImportStatus.Moved, moved),
            (ImportStatus.New, null),
            (ImportStatus.Cancelled, cancelled),
        ], plan.Select(l => (l.Status, l.Existing)));
        var move = plan.Single(l => l.Status == ImportStatus.Moved);
        Assert.Equal(("2026-03-05", true), (move.Before!.Day, move.UpdatesPlace));
    }
}
