using System.Globalization;
using Trail.Engine.Travel;

namespace Trail.Engine.Calendar;

/// <summary>
/// The device's own calendar events, as parsed from the .ics, turned into
/// occurrences for a day, a week or a month.
/// </summary>
public static class DeviceEvents
{
    /// <summary>
    /// The displayable events of the range, one occurrence per day each. An
    /// all-day event spanning several days appears on every one of them.
    /// Cancelled meetings are history, not schedule, and published trip
    /// events are left out.
    /// </summary>
    public static IReadOnlyList<CalendarOccurrence> Occurrences(
        IEnumerable<DeviceEvent> events, string from, string to)
    {
        // Both bounds are inclusive days in yyyy-MM-dd; any other shape throws FormatException
        // before any event is read.
        var start = DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var found = new List<CalendarOccurrence>();
        foreach (var ev in events)
        {
            var title = ev.Title.Trim();
            if (ev.Cancelled || title.Length == 0 || TripPublish.IsPublished(ev.Url, ev.Notes))
                continue;

            // Without a UID the trimmed title becomes the identity, so two untitled-UID events
            // with the same title on the same day and start collapse into one.
            var uid = ev.Uid.Length > 0 ? ev.Uid : title;
            var location = string.IsNullOrWhiteSpace(ev.Location) ? null : ev.Location.Trim();
            // All-day entries never carry an attendance state, whatever the answer was.
            var attendance = ev.AllDay ? "" : Attendance(ev.Answer);

            var day = DateOnly.FromDateTime(ev.Start);
            if (ev.AllDay)
            {
                // DTEND is exclusive for whole days: Aug 3 to Aug 5 covers the 3rd and the 4th.
                var last = DateOnly.FromDateTime(ev.End.TimeOfDay == TimeSpan.Zero ? ev.End.AddDays(-1) : ev.End);
                // An end at or before the start still yields the start day, so a malformed all-day
                // event shows once rather than not at all.
                if (last < day) last = day;
                // Every covered day that falls within the range is emitted, whichever day the
                // event starts on.
                if (last < start || day > end) continue;
                for (var d = day < start ? start : day; d <= last && d <= end; d = d.AddDays(1))
                    found.Add(new CalendarOccurrence(uid, Iso(d), "", "", title, "", true, location));
            }
            else
            {
                if (day < start || day > end) continue;
                // An end not after the start yields an empty end time, so zero-length events show
                // only their start.
                found.Add(new CalendarOccurrence(
                    uid, Iso(day), Clock(ev.Start), ev.End > ev.Start ? Clock(ev.End) : "",
                    title, attendance, false, location));
            }
        }
        // The same event on the same day and start is shown once.
        return [.. found
            .DistinctBy(o => (o.Uid, o.Day, o.Start))
            .OrderBy(o => o.Day, StringComparer.Ordinal)
            .ThenBy(o => o.Start, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Any other answer, accepted included, maps to the empty string, which means no marker.
    /// </summary>
    static string Attendance(string answer) => answer switch
    {
        "tentative" => "tentative",
        "declined" => "declined",
        "unanswered" => "unanswered",
        _ => "",
    };

    static string Clock(DateTime t) => $"{t.Hour:00}:{t.Minute:00}";
    static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
