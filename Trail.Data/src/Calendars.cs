/*
 * Lists the calendars and calendar connections kept as JSON documents in `db.Records` and builds
 * the `lastResult` and `lastImport` elements stored inside them. Each listing method loads every
 * row of one family without tracking. It parses each row's `Json` and reads string fields through
 * a local helper that turns a missing or non-string field into an empty string. A row whose JSON
 * fails to parse is skipped. Writing and reading share one set of serializer options, so the
 * property names a write produces are the ones a later read looks for. `Of` picks the calendar a
 * schedule uses from a list the caller has already loaded.
 */
using System.Text.Json;
using Trail.Engine;
using Trail.Engine.Calendar;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>What one <c>UpdateCalendar</c> reader run did — the document's <c>lastResult</c>.</summary>
public sealed record ReadResult(int New, int Changed, int Answered, int Gone, string Error)
{
    /// <summary>
    /// An empty `Error` marks a run that succeeded, and any text at all marks it failed, so a
    /// reader that fails must leave some message.
    /// </summary>
    public bool Failed => Error.Length > 0;
}

/// <summary>One connection a calendar takes occurrences from — the reader Trail runs them through.</summary>
public sealed record CalendarConnection(Guid Uid, Guid Calendar, string Kind, string Source,
    string Reader, string ReaderName, string LastRead, ReadResult? LastResult)
{
    /// <summary>The <c>sourceName</c> the document beside <see cref="Uid"/> holds, kept apart because
    /// the constructor binds the row's columns, which <c>source</c> names differently.</summary>
    public string SourceName { get; init; } = "";

    /// <summary>
    /// This is an ordinal, case-sensitive comparison, so a stored kind of "Device" does not count
    /// as a device connection.
    /// </summary>
    public bool IsDevice => Kind == Calendars.DeviceKind;

    /// <summary>The name the user knows the source by — the one the phone put on the calendar
    /// — falling back to the device's identifier when it gave none.</summary>
    public string Shown => SourceName.Length > 0 ? SourceName : Source;
}

/// <summary>
/// Calendars and the connections that feed them: document-stored architectures under the
/// dedicated
/// families <c>calendar</c> and <c>calendarConnection</c>, as busy-time, publication and reader
/// blocks see them.
/// </summary>
public static class Calendars
{
    /// <summary>The family calendars are stored under.</summary>
    public const string Family = "calendar";

    /// <summary>Where they originate.</summary>
    public const string Source = "app";

    /// <summary>The family the connections a calendar takes occurrences from are stored under.</summary>
    public const string ConnectionFamily = "calendarConnection";

    /// <summary>What the phone read the source for — RFC 5546 scheduling on one address.</summary>
    public const string AddressKind = "address";

    /// <summary>Read on the phone — device displayed-time occurrences, across the platform's sources.</summary>
    public const string DeviceKind = "device";

    /// <summary>The fields a connection holds beside its <c>uid</c> and <c>client</c>: which calendar
    /// it feeds, the kind of connection (<c>address</c>, <c>device</c>), the source it reads (the address
    /// itself, the device's identifier for it), what it was called when made, the metadata to read it with,
    /// and when Trail last read against it and the outcome.</summary>
    public static readonly IReadOnlyList<string> ConnectionFields =
    [
        "calendar", "kind", "source", "sourceName", "reader", "readerName", "lastRead", "lastResult"
    ];

    /// <summary>Every connection the user has made, posted or stored. A document no longer
    /// valid as a connection — a retired contract its reader no longer carries, say — is skipped
    /// rather than an error thrown, so a stored connection outliving its reader cannot take the
    /// whole listing down.</summary>
    public static async Task<IReadOnlyList<CalendarConnection>>
        ConnectionsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        // One statement; lastResult is rehydrated from the document.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == ConnectionFamily)
            .ToListAsync(cancel);

        // Connections are added in the order the query returned their rows, and no sort is applied
        // afterwards, unlike `CalendarsAsync`.
        var found = new List<CalendarConnection>();
        foreach (var r in rows)
        {
            try
            {
                // The parsed document is disposed at the end of each iteration. That is sound
                // because everything kept from it is copied out as strings or as newly
                // deserialized objects.
                using var doc = JsonDocument.Parse(r.Json);
                var root = doc.RootElement;
                // `S(Family)` reads the "calendar" property, since `Family` is "calendar". `S` is
                // a local function declared further down, which C# allows to be called first. A
                // missing, non-string or non-GUID value skips the row, so every returned
                // connection names a calendar.
                if (!Guid.TryParse(S(Family), out var calendar)) continue;

                ReadResult? last = null;
                // `lastResult` is read only when it is a JSON object. If it is absent, null or any
                // other kind of value, `LastResult` is null.
                if (root.TryGetProperty("lastResult", out var p) && p.ValueKind == JsonValueKind.Object)
                    last = p.Deserialize<ReadResult>(Json);

                // `SourceName` is set through its initializer because the positional constructor
                // has no parameter for it. Left unset, it would stay "" and `Shown` would fall
                // back to `Source`.
                found.Add(new CalendarConnection(r.Uid, calendar,
                    S("kind"), S("source"), S("reader"), S("readerName"),
                    S("lastRead"), last) { SourceName = S("sourceName") });

                // The strings a connection's document holds under — kept beside the handler that writes them.
                string S(string name)
                {
                    // A property that is missing, or holds a number, boolean, null or object,
                    // yields "". For example, `"kind": 3` reads as "" rather than "3".
                    return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";
                }
            }
            catch (JsonException)
            {
                // Not valid as a connection — skipped as the subset test skips it.
            }
        }

        return found;
    }

    /// <summary>A reader run's outcome as a <c>lastResult</c> document.</summary>
    public static JsonElement Result(ReadResult result) => JsonSerializer.SerializeToElement(result, Json);

    /// <summary>
    /// The Web defaults write camelCase names (`new`, `changed`, `error` for `ReadResult`) and read
    /// names case-insensitively. Because `Result`, `History` and both readers share this instance,
    /// stored documents round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>Every calendar, in ascending <c>uid</c> order. A document no longer valid as a calendar
    /// is skipped rather than an error thrown, so a stored document outliving its shape cannot take the
    /// whole listing down as it takes one validated on the way in would.</summary>
    public static async Task<IReadOnlyList<StoredCalendar>> CalendarsAsync(
        this TrailDb db, CancellationToken cancel = default)
    {
        // One statement; lastImport is rehydrated from the document.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == Family)
            .ToListAsync(cancel);

        var found = new List<StoredCalendar>();
        foreach (var r in rows)
        {
            try
            {
                using var doc = JsonDocument.Parse(r.Json);
                var root = doc.RootElement;

                CalendarHistory? last = null;
                // Only an object-valued `lastImport` is deserialized, so a calendar never imported
                // from has a null history.
                if (root.TryGetProperty("lastImport", out var p) && p.ValueKind == JsonValueKind.Object)
                    last = p.Deserialize<CalendarHistory>(Json);

                // Nothing else validates a calendar, so an unknown colour is tolerated here and
                // shown as the first one.
                var color = S("color");
                // The colour must match an entry of `Colors` exactly, case included. For example,
                // "green" is kept, while "Green", "teal" or a missing colour ("") are all shown as
                // `Colors[0]`, "cyan".
                found.Add(new StoredCalendar(r.Uid, S("name"),
                    Colors.Contains(color) ? color : Colors[0],
                    S("email"), last));

                // The strings a calendar's document holds under — kept beside the handlers that write
                // them, since what the app offers once names only what its document holds.
                string S(string name)
                {
                    // As with connections, a missing or non-string field reads as "". So a
                    // calendar with no name gets an empty name rather than being skipped.
                    return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";
                }
            }
            catch (JsonException)
            {
                // Not valid as a calendar — skipped as the subset test skips it.
            }
        }

        var ordered = new List<StoredCalendar>();
        // Uids are compared as their lowercase hyphenated text, ordinally, so digits sort before
        // letters. For example, "0f…" comes before "9a…", which comes before "a1…".
        ordered.AddRange(found.OrderBy(c => c.Uid.ToString(), StringComparer.Ordinal));
        return ordered;
    }

    /// <summary>A reading's record as the <c>lastImport</c> document — the reader Trail chose, what
    /// reading it came to, and the occurrences it returned, so its history can be watched over.</summary>
    public static JsonElement History(string from, string to,
        IReadOnlyList<CalendarOccurrence> occurrences)
        => JsonSerializer.SerializeToElement(new CalendarHistory(from, to, occurrences), Json);

    /// <summary>Which calendar a schedule refers to: the one its architecture names
    /// (<paramref name="named"/>), or — where none does — the first calendar. A kind outside the
    /// schedule section refers to none.</summary>
    public static StoredCalendar? Of(IReadOnlyList<StoredCalendar> calendars, string kind, Guid? named)
    {
        // Only a kind whose section is "schedule" gets a calendar, and every other kind returns
        // null even when calendars exist.
        if (Plans.SectionOf(kind) == "schedule")
        {
            // When `named` is null, the pattern fails for every calendar and `match` is null. A
            // named uid that is not in the list falls through the same way.
            var match = calendars.FirstOrDefault(c => named is { } g && c.Uid == g);
            if (match != null) return match;

            // Fallback is the first calendar in the order passed in, which is ascending uid text
            // when the list came from `CalendarsAsync`. An empty list gives null.
            return calendars.FirstOrDefault();
        }

        return null;
    }

    /// <summary>The fields a calendar holds beside its Ophiuchus <c>uid</c>: its name, its colour, the
    /// shared history Trail imported from, and an address no phone calendar carries but the shared
    /// one a network calendar belongs to — so importing from somewhere arrives at that shared one rather
    /// than becoming one of yours and a second import into it appends instead of replacing.</summary>
    public static readonly IReadOnlyList<string> Fields = ["name", "color", "email", "lastImport"];

    /// <summary>The colours a calendar may be shown in and the one a new one is given — chosen where
    /// it is made and changed after, like any of its properties; the first is the one a calendar that
    /// stores none of its own shows in.</summary>
    public static readonly IReadOnlyList<string> Colors =
    [
        "cyan", "blue", "violet", "green", "orange", "red", "pink", "grey"
    ];
}
