using Trail.Engine.Travel;

namespace Trail.Engine.Plan;

/// <summary>
/// Entries that stand for an event get promised by the chart, minted by the same function a
/// confirmed booking uses. An entry's key is the entry's own identity within the calendar.
/// </summary>
public static class EntryPublish
{
    private const string Prefix = "entry:";

    /// <summary>The stable key an entry's event publishes under.</summary>
    public static string Key(Guid calendar, Guid entry) => $"{Prefix}{calendar:N}/{entry:N}";

    /// <summary>Whether the key is one an entry published.</summary>
    public static bool Owns(Guid calendar, string key) =>
        key.StartsWith($"{Prefix}{calendar:N}/", StringComparison.Ordinal);

    /// <summary>
    /// The promises event-shaped entries make, for the window: meetings and spans that are
    /// dated, titled and neither declined nor cancelled.
    /// </summary>
    public static IReadOnlyList<PublishedEvent> Events(
        IEnumerable<PeriodEntry> entries, Guid calendar, string from, string to)
    {
        // Sorting by day, then start, then identity makes the stitching below see an untimed
        // title's days in calendar order, and gives equal entries a fixed order.
        var events = entries.Where(Promises)
            .OrderBy(e => e.Day, StringComparer.Ordinal).ThenBy(e => e.Start, StringComparer.Ordinal)
            .ThenBy(e => e.Uid)
            .ToList();

        var found = new List<PublishedEvent>();
        foreach (var entry in events.Where(e => e.Start.Length > 0))
        {
            var start = entry.Day + "T" + entry.Start;
            // An end earlier than the start is taken to run past midnight, so 22:00 to 01:00 on
            // 2024-03-09 ends at 2024-03-10T01:00; no end gives a zero-length event.
            var end = entry.End.Length == 0 ? start
                : string.CompareOrdinal(entry.End, entry.Start) >= 0 ? entry.Day + "T" + entry.End
                : Shift(entry.Day, 1) + "T" + entry.End;
            found.Add(Event(calendar, entry, start, end, false));
        }

        // Consecutive days of the same titled untimed entry are stitched into one all-day
        // event, named by its first day.
        var open = new Dictionary<string, (PeriodEntry First, string LastDay)>(StringComparer.Ordinal);
        // Emits the open span with an exclusive end the day after its last day, so a span over the
        // 3rd to the 5th ends on the 6th.
        void Close(string title)
        {
            var span = open[title];
            found.Add(Event(calendar, span.First, span.First.Day, Shift(span.LastDay, 1), true));
            open.Remove(title);
        }
        foreach (var entry in events.Where(e => e.Start.Length == 0))
        {
            var title = Title(entry);
            if (open.TryGetValue(title, out var span))
            {
                // A second untimed entry with the same title on the same day adds nothing; the
                // span already covers it.
                if (span.LastDay == entry.Day)
                {
                    continue;
                }

                // Only the very next calendar day extends the span; any gap closes it and starts a
                // new one from this entry.
                if (Shift(span.LastDay, 1) == entry.Day)
                {
                    open[title] = (span.First, entry.Day);
                    continue;
                }

                Close(title);
            }
            open[title] = (entry, entry.Day);
        }
        // Keys are copied first because Close removes from the dictionary being walked.
        foreach (var title in open.Keys.ToList())
        {
            Close(title);
        }

        // Only the first ten characters, the date, are compared, so a timed event is kept by its
        // day whatever its time, and a stitched span is kept only if its first day is in the
        // window.
        return
        [
            .. found
                .Where(e => string.CompareOrdinal(e.Start[..10], from) >= 0
                         && string.CompareOrdinal(e.Start[..10], to) <= 0)
                .OrderBy(e => e.Start, StringComparer.Ordinal).ThenBy(e => e.Key, StringComparer.Ordinal)
        ];
    }

    /// <summary>
    /// Entries without a title, even after the context fallback, are never published.
    /// </summary>
    private static bool Promises(PeriodEntry e) =>
        e.Kind is "meeting" or "span" && e.Day is not null
        && e.Attendance is not ("declined" or "cancelled")
        && Title(e).Length > 0;

    private static PublishedEvent Event(Guid calendar, PeriodEntry e, string start, string end, bool allDay)
    {
        var key = Key(calendar, e.Uid);
        var body = new List<string>();
        if (e.Persons.Count > 0)
        {
            body.Add(string.Join(", ", e.Persons.Select(p => p.Title)));
        }
        if (e.Notes.Trim().Length > 0)
        {
            body.Add(e.Notes.Trim());
        }
        // Blank line before the marker, so it never sits on the notes' own line.
        body.Add("");
        // The marker carries the key, so the event can be matched back to this entry.
        body.Add(TripPublish.MarkerLine(key));

        // All-day events never carry an alert.
        return new PublishedEvent(key, Title(e), start, end, allDay, e.Place?.Title,
            string.Join("\n", body), allDay ? null : e.Alert);
    }

    /// <summary>The entry's own words, falling back to the context it is attributed to.</summary>
    private static string Title(PeriodEntry e) => (e.Text.Length > 0 ? e.Text : e.Context?.Title ?? "").Trim();

    /// <summary>
    /// Throws on anything not exactly yyyy-MM-dd, so entry days must be stored in that form.
    /// </summary>
    private static string Shift(string iso, int days) =>
        DateOnly.ParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            .AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
