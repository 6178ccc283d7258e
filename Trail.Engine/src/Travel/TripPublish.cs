using System.Globalization;
using System.Linq;

namespace Trail.Engine.Travel;

/// <summary>The trip projected onto NODAcal, and the change set that projection asks of a device.</summary>
/// <remarks>
/// <para>
/// Publishing turns a trip's start date and its stops into calendar events.
/// </para>
/// <para>
/// Identity here is the <b>link URL anchored in each event's notes</b>: an event is ours
/// when its URL or a marker line in its notes carries one of our schemes.
/// </para>
/// <para>
/// The change set is a pure function. This class keeps no state between runs.
/// </para>
/// </remarks>
public static class TripPublish
{
    /// <summary>Scheme for a trip projection.</summary>
    public const string Scheme = "nodatrail://trip/";

    /// <summary>Scheme for a life-entry projection. Sibling to <see cref="Scheme"/>.</summary>
    public const string EntryScheme = "nodatrail://entry/";

    /// <summary>Prefix of an entry's key, which is not its URL.</summary>
    /// <remarks>
    /// Trip keys are the URL-encoded path, so they never begin with it — every consumer can
    /// ask <see cref="IsTripKey"/> instead of hand-rolling the string.
    /// </remarks>
    public const string EntryPrefix = "entry:";

    /// <summary>Sentinel for "no reminder".</summary>
    public const int NoAlert = -1;

    /// <summary>
    /// An index beyond the list yields no alert rather than throwing.
    /// </summary>
    private static int? AlertOf(Trip trip, TripItemRef source) => source.List switch
    {
        TripList.Stops when source.Index < trip.Stops.Count => trip.Stops[source.Index].Alert,
        TripList.Transport when source.Index < trip.Transport.Count => trip.Transport[source.Index].Alert,
        _ => null,
    };

    /// <summary>
    /// Applies a reminder offset to timed events that do not carry their own, without touching
    /// the key.
    /// </summary>
    public static IReadOnlyList<PublishedEvent> WithAlert(
        IReadOnlyList<PublishedEvent> events,
        int? minutes)
    {
        // A null offset leaves the list as it came, not a copy.
        if (minutes is not { } offset)
        {
            return events;
        }

        // All-day events never get the offset; an event already carrying an alert keeps it.
        return [.. events.Select(e => e.AllDay is false && e.Alert is null ? e with { Alert = offset } : e)];
    }

    public const string MarkerPrefix = "NODAtrail: ";

    /// <summary>The line a publisher writes into notes to say which event it wrote there.</summary>
    public static string MarkerLine(string key)
    {
        return MarkerPrefix + Url(key);
    }

    /// <summary>The URI for a projected trip.</summary>
    public static string Url(string key)
    {
        // Keys with the entry prefix drop it and use the entry scheme; every other key is a trip
        // path.
        if (!key.StartsWith(EntryPrefix, StringComparison.Ordinal))
        {
            return Scheme + Uri.EscapeDataString(key);
        }

        return EntryScheme + Uri.EscapeDataString(key[EntryPrefix.Length..]);
    }

    /// <summary>
    /// The event's key, or null when it is not one of ours.
    /// </summary>
    public static string? KeyOf(string? url, string? notes = null)
    {
        return KeyIn(url, notes, Scheme, string.Empty)
            ?? KeyIn(url, notes, EntryScheme, EntryPrefix);
    }

    internal static string? KeyIn(string? url, string? notes, string scheme, string prefix)
    {
        if (url is not null && url.StartsWith(scheme, StringComparison.Ordinal))
        {
            return prefix + Unescape(url[scheme.Length..]);
        }

        if (notes is null)
        {
            return null;
        }

        // The last marker counts, so a marker appended after an older one in user-edited notes
        // takes precedence.
        var start = notes.LastIndexOf(MarkerPrefix + scheme, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        var rest = notes[(start + MarkerPrefix.Length + scheme.Length)..];
        // The key ends at the first line break or space, since Url escapes spaces and a raw one
        // can only follow the key.
        var end = rest.IndexOfAny(['\r', '\n', ' ']);
        return prefix + Unescape(end < 0 ? rest : rest[..end]);
    }

    /// <summary>Trips are keyed by path. Entries carry <see cref="EntryPrefix"/>.</summary>
    public static bool IsTripKey(string key)
    {
        return key.StartsWith(EntryPrefix, StringComparison.Ordinal) is false;
    }

    /// <summary>Whether an event is one of ours, and therefore rewritable.</summary>
    public static bool IsPublished(string? url, string? notes)
    {
        return KeyOf(url, notes) is not null;
    }

    /// <summary>
    /// The events a trip becomes over a date range.
    /// </summary>
    /// <remarks>
    /// One all-day event per trip over its days, plus one event per planned line. Trips
    /// are selected by their start date — not by overlap with the window, which would sweep
    /// up a trip that ended the day before the window began.
    /// </remarks>
    public static IReadOnlyList<PublishedEvent> Events(
        IEnumerable<Trip> trips,
        string from,
        string to,
        string today)
    {
        var all = trips.ToList();
        var events = new List<PublishedEvent>();

        // Build the whole envelope once, for everyone.
        var items = TripCalendar.Items(all, Shift(from, -60), Shift(to, +60), today);

        foreach (var trip in all)
        {
            var day = Itinerary.DatePart(trip.Departure);
            // Selection is by departure date inside the window; a trip without a date part is
            // never published.
            if (day is null || string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0)
            {
                continue;
            }

            // The trip's days are looked up from its start up to 3660 days on; the trip event
            // spans to the day after its last planned day, as all-day ends are exclusive.
            var plan = TripCalendar.Days(new[] { trip }, day, Shift(day, +3660), today);
            if (plan.Count == 0)
            {
                continue;
            }

            var key = KeyFor(trip, "trip");
            events.Add(new PublishedEvent(
                key, trip.Title, day, Shift(plan[^1].Day, +1),
                AllDay: true, Location: null, Notes(trip, null, key)));
        }

        // Per line, not per day: multi-day stops appear once per spanning day, and the first
        // of them carries the event's start.
        foreach (var group in items
            .Where(i => i.Line.Source is not null && i.Line.Kind != ItineraryLineKind.Arrival)
            .GroupBy(i => (i.Trip.Path, i.Line.Source!.Value)))
        {
            var first = group.First();
            var trip = first.Trip;
            // A line key is the trip path, "#", then list and index lowercased, e.g. path "rome"
            // with Stops 2 gives "rome#stops-2"; reordering stops changes keys.
            var key = KeyFor(trip, $"{first.Line.Source!.Value.List}-{first.Line.Source!.Value.Index}".ToLowerInvariant());
            var notes = Notes(first.Trip, first.Line.Detail, key);

            PublishedEvent projected;
            if (first.IsStay)
            {
                projected = new PublishedEvent(
                    key, first.Line.Text, first.Day, Shift(group.Last().Day, +1),
                    AllDay: true, Location: null, notes);
            }
            else if (first.Start.Length == 0)
            {
                // Untimed but still a point in the day.
                projected = new PublishedEvent(key, first.Line.Text, first.Day, Shift(first.Day, +1), AllDay: true, null, notes);
            }
            else
            {
                // A timed line ends at its timed arrival, else at its own end, else where it starts.
                var arrival = items.FirstOrDefault(n => n.Trip.Path == first.Trip.Path
                    && n.Line.Kind == ItineraryLineKind.Arrival && n.Line.Source == first.Line.Source);
                // An arrival counts only with a time; otherwise the line's own end, else a
                // zero-length event at its start.
                var ends = arrival is { Start.Length: > 0 }
                    ? arrival.Day + "T" + arrival.Start
                    : first.End.Length > 0
                        ? first.Day + "T" + first.End
                        : first.Day + "T" + first.Start;
                projected = new PublishedEvent(key, first.Line.Text, first.Day + "T" + first.Start,
                    ends, false, null, notes, AlertOf(first.Trip, first.Line.Source!.Value));
            }

            // The first ten characters are the date, whether Start is a date or a date-time, so
            // timed and all-day events filter alike.
            var range = projected.Start[..10];
            if (string.CompareOrdinal(range, from) >= 0 && string.CompareOrdinal(range, to) <= 0)
            {
                events.Add(projected);
            }
        }

        // Ordered by start; where two start together the key settles it.
        return [.. events
            .OrderBy(e => e.Start, StringComparer.Ordinal)
            .ThenBy(e => e.Key, StringComparer.Ordinal)];
    }

    /// <summary>
    /// What to delete and create to bring the near-term calendar into line with the trip.
    /// </summary>
    /// <remarks>
    /// Ownership is established by the link URL rather than remembering identifiers.
    /// </remarks>
    public static PublishPlan Plan(
        IReadOnlyList<PublishedEvent> wanted,
        IReadOnlyList<EventOnDevice> there,
        string from,
        string to,
        Func<string, bool>? mine = null)
    {
        // Events that are not ours are left as the device carries them.
        var held = new Dictionary<string, EventOnDevice>(StringComparer.Ordinal);
        var surrender = new List<string>();
        foreach (var device in there)
        {
            if (mine is not null && mine(device.Event.Key) is false)
            {
                continue;
            }

            // Events whose start date lies outside the window are not surrendered.
            var day = device.Event.Start.Length >= 10 ? device.Event.Start[..10] : string.Empty;
            // An event with a start shorter than a date gets an empty day, which sorts before any
            // from and so is never touched.
            if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0)
            {
                continue;
            }

            // Two device events with the same key: the first seen is kept, every later one is
            // deleted, so duplicates collapse to one.
            if (held.ContainsKey(device.Event.Key))
            {
                surrender.Add(device.Id);
            }
            else
            {
                held[device.Event.Key] = device;
            }
        }

        var create = new List<PublishedEvent>();
        var update = new List<EventOnDevice>();
        var keys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var e in wanted)
        {
            keys.Add(e.Key);
            if (held.TryGetValue(e.Key, out var device) is false)
            {
                create.Add(e);
            }
            else if (Same(device.Event, e) is false)
            {
                update.Add(device with { Event = e });
            }
        }

        // Held events whose key no trip still produces are deleted; only events inside the window
        // reach this point.
        surrender.AddRange(held.Values.Where(e => keys.Contains(e.Event.Key) is false).Select(e => e.Id));

        return new PublishPlan(create, update, surrender);
    }

    /// <summary>
    /// Whether an event on the device already says what the trip says.
    /// </summary>
    private static bool Same(PublishedEvent there, PublishedEvent wanted)
    {
        if (there.Title != wanted.Title
            || there.Start != wanted.Start
            || there.End != wanted.End
            || there.AllDay != wanted.AllDay
            || (there.Location ?? string.Empty) != (wanted.Location ?? string.Empty)
            || Clean(there.Notes) != Clean(wanted.Notes)
            || wanted.Alert is { } alert && there.Alert != alert)
        {
            return false;
        }

        return true;
    }

    /// <summary>Device notes carry CRLF; ours are LF. Same text either way.</summary>
    internal static string Clean(string notes)
    {
        // Trimming also ignores leading and trailing whitespace the device may add.
        return notes.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    private static string KeyFor(Trip trip, string line) => trip.Path + "#" + line;

    private static string Notes(Trip trip, string? detail, string key)
    {
        var lines = new[]
        {
            string.IsNullOrWhiteSpace(detail) is false ? detail.Trim() : null,
            trip.Title,
            string.Empty,
            MarkerLine(key),
        };

        // The detail line is dropped when blank; the empty string stays as a spacer before the
        // marker, which is always last.
        return string.Join("\n", lines.Where(s => s is not null));
    }

    /// <summary>Decodes a key back out of a link URL. Tolerant: a malformed escape keeps its raw text.</summary>
    private static string Unescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }

    private static string Shift(string iso, int days)
    {
        // Input must be exactly yyyy-MM-dd; anything else throws FormatException.
        return DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(days)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
