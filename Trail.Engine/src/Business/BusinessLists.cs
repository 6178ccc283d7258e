using System.Text.Json;
using System.Text.Json.Serialization;
using Trail.Engine.Tickets;

namespace Trail.Engine.Business;

/// <summary>One entry of a business list: its value, an optional display
/// label, and optional accent color and flags.</summary>
public sealed record ListEntry(string Value, string Label = null, string Color = null,
    bool Finished = false, bool Skip = false);

/// <summary>One named business list and its entries in order.</summary>
public sealed record BusinessList(string Name, IReadOnlyList<ListEntry> Entries)
{
    /// <summary>
    /// Matching trims the query but not stored values; Parse trims them, while entries built
    /// directly may not be.
    /// </summary>
    public ListEntry Find(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : Entries.FirstOrDefault(e => string.Equals(e.Value, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The value a user may write for that entry: a case-insensitive
    /// match is written back in its known spelling. An unknown value is
    /// returned trimmed, an empty one as null.</summary>
    public string Read(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : Find(value)?.Value ?? value.Trim();

    /// <summary>Position in workflow order, unknown values last.</summary>
    public int Order(string value)
    {
        // Blank sorts after unknown: known entries take 0..Count-1, unknown Count, blank Count+1.
        if (string.IsNullOrWhiteSpace(value)) return Entries.Count + 1;
        for (var i = 0; i < Entries.Count; i++)
            if (string.Equals(Entries[i].Value, value.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return Entries.Count;
    }

    /// <summary>Whether that entry is flagged Finished; unknown values are
    /// not, so they keep letting reminders through.</summary>
    public bool IsFinished(string value) => Find(value)?.Finished ?? false;

    /// <summary>
    /// An empty or whitespace value is never known.
    /// </summary>
    public bool Knows(string value) => Find(value) != null;
    public IEnumerable<string> Values => Entries.Select(e => e.Value);
}

/// <summary>
/// The fixed catalog of configurable business lists: names and built-in
/// defaults. A missing or empty saved list means the default, a saved one
/// replaces it.
///
/// Two kinds of list. Closed lists hold the values that may be used; an
/// unknown value is not one of them. Open lists are suggestions, not rules:
/// any value may be written. An open list is one whose name is in Open
/// (IsOpenList).
/// </summary>
public static class BusinessLists
{
    /// <summary>The colors an entry may carry; any other color is dropped
    /// when a saved list is parsed.</summary>
    public static readonly IReadOnlyList<string> Colors =
        ["cyan", "blue", "violet", "green", "orange", "red", "pink", "grey"];

    /// <summary>The closed lists, in catalog order.</summary>
    public static readonly IReadOnlyList<string> Closed =
    [
        TicketStages, TicketTypes, TicketPrios,
        DefectStatuses, DefectPrios, Risks, Occurrences,
    ];

    /// <summary>The open follow-up lists: suggested values, freely
    /// extendable.</summary>
    public static readonly IReadOnlyList<string> Open =
        [Escalations, Outcomes, Impacts, Countries];

    /// <summary>Closed lists followed by open lists, in catalog order.</summary>
    public static readonly IReadOnlyList<string> All = [.. Closed, .. Open];

    public const string TicketStages = "business.ticketStages";
    public const string TicketTypes = "business.ticketTypes";
    public const string TicketPrios = "business.ticketPrios";
    public const string DefectStatuses = "business.defectStatuses";
    public const string DefectPrios = "business.defectPrios";
    public const string Risks = "business.risks";
    public const string Occurrences = "business.occurrences";
    public const string Escalations = "business.escalations";
    public const string Outcomes = "business.outcomes";
    public const string Impacts = "business.impacts";
    public const string Countries = "business.countries";

    /// <summary>An open list, e.g. business.escalations: suggested rather
    /// than enforced.</summary>
    public static bool IsOpenList(string name) => Open.Contains(name);

    /// <summary>The built-in content of a list; a list whose saved JSON is
    /// missing, empty or invalid behaves exactly like this.</summary>
    public static BusinessList Default(string name)
    {
        // Only catalog names are accepted; any other name throws rather than yielding an empty
        // list.
        if (!DefaultEntries.TryGetValue(name, out var entries))
            throw new ArgumentException($"No business list is called {name}.", nameof(name));
        return new BusinessList(name, entries);
    }

    /// <summary>Whether that value is one of that list's built-in entries,
    /// as opposed to a value the owner added.</summary>
    public static bool IsDefaultValue(string name, string value) =>
        DefaultEntries.TryGetValue(name, out var entries)
        && entries.Any(e => string.Equals(e.Value, value, StringComparison.OrdinalIgnoreCase));

    static readonly IReadOnlyDictionary<string, IReadOnlyList<ListEntry>> DefaultEntries =
        new Dictionary<string, IReadOnlyList<ListEntry>>
        {
            [TicketStages] = new ListEntry[]
            {
                new("Ongoing"), new("Planned"), new("Backlog"), new("Blocked"),
                new("Review"), new("Done", Finished: true), new("Closed", Finished: true),
            },
            [TicketTypes] = new ListEntry[] { new("Complaint"), new("Support Ticket") },
            [TicketPrios] = new ListEntry[]
            {
                new("Critical", Color: "red"), new("High", Color: "orange"),
                new("Medium", Color: "blue"), new("Low", Color: "grey"),
            },
            [DefectStatuses] = new ListEntry[]
            {
                new("Submitted"), new("Incomplete"), new("Assigned"), new("Implemented"),
                new("Tested"), new("Released", Finished: true), new("Rejected", Finished: true),
            },
            [DefectPrios] = new ListEntry[]
            {
                new("High", Color: "red"), new("Medium", Color: "orange"), new("Low", Color: "grey"),
            },
            [Risks] = new ListEntry[]
            {
                new("High", Color: "red"), new("Medium", Color: "orange"), new("Low", Color: "grey"),
            },
            [Occurrences] = new ListEntry[] { new("Single"), new("Sporadic"), new("Reproduced") },
            // Open follow-up lists: no built-in entries.
            [Escalations] = [],
            [Outcomes] = [],
            [Impacts] = [],
            [Countries] = [],
        };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingDefault leaves
    /// out null Label and Color and false flags.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    /// <summary>The saved JSON of a list: an array of entries, each with a Value
    /// and optional Label and Color. Entries with an empty value are dropped,
    /// duplicates removed, and an unknown color is dropped to none, so a
    /// broken save cannot leave the catalog unusable.</summary>
    public static BusinessList Parse(string name, string json)
    {
        var defaults = Default(name);
        if (string.IsNullOrWhiteSpace(json)) return defaults;
        List<ListEntry> entries;
        // OfType drops null array members, so a JSON null inside the array is skipped instead of
        // failing later.
        try { entries = JsonSerializer.Deserialize<List<ListEntry>>(json, Json)?.OfType<ListEntry>().ToList(); }
        catch (JsonException) { return defaults; }
        // A literal JSON null deserializes to null and falls back to the defaults.
        if (entries == null) return defaults;

        // Duplicates are judged on the trimmed value, case-insensitively, and the first spelling
        // wins: "Done", " done " keeps "Done".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleaned = new List<ListEntry>();
        foreach (var e in entries)
        {
            var value = e.Value?.Trim();
            if (string.IsNullOrEmpty(value) || !seen.Add(value)) continue;
            // Finished and Skip pass through unchanged; only Value, Label and Color are
            // normalized.
            cleaned.Add(e with
            {
                Value = value,
                Label = string.IsNullOrWhiteSpace(e.Label) ? null : e.Label.Trim(),
                Color = e.Color is { } color && Colors.Contains(color) ? color : null,
            });
        }
        // A closed list that ends up empty (a bad paste, a config import)
        // would strand every skill that validates against it; the built-in
        // entries come back instead. An open list may legitimately end up
        // empty, so it behaves like any other list.
        if (cleaned.Count == 0 && !IsOpenList(name)) return defaults;
        return new BusinessList(name, cleaned);
    }

    /// <summary>A list's entries as a bare JSON array; members holding their
    /// default value are left out.</summary>
    public static JsonElement Value(BusinessList list) =>
        JsonSerializer.SerializeToElement(list.Entries, Json);
}

/// <summary>The business lists, defaulted: a list without a saved entry
/// behaves exactly like the built-in default.</summary>
public sealed record BusinessListSet(IReadOnlyDictionary<string, BusinessList> Lists)
{
    /// <summary>
    /// A name missing from the set falls back to the catalog default, and an unknown name throws
    /// through Default.
    /// </summary>
    public BusinessList this[string name] =>
        Lists.TryGetValue(name, out var list) ? list : BusinessLists.Default(name);
    public BusinessList TicketStages => this[BusinessLists.TicketStages];
    public BusinessList TicketTypes => this[BusinessLists.TicketTypes];
    public BusinessList TicketPrios => this[BusinessLists.TicketPrios];

    /// <summary>The built-in catalog defaults of every list.</summary>
    public static readonly BusinessListSet Defaults =
        new(BusinessLists.All.ToDictionary(n => n, BusinessLists.Default));
}

/// <summary>
/// Finds the tracking values of tickets that the ticket lists do not know
/// yet, and appends such values to a list.
/// </summary>
public static class TicketLists
{
    /// <summary>The ticket lists with the tracking values the given tickets
    /// carry that the lists do not know, in catalog order, each value once.</summary>
    public static IReadOnlyList<(string List, IReadOnlyList<string> Values)> Missing(
        BusinessListSet lists, IEnumerable<Ticket> tickets)
    {
        // Materialized once because the ticket sequence is walked once per checked list.
        var all = tickets.ToList();
        var found = new List<(string, IReadOnlyList<string>)>();
        void Check(string name, Func<Ticket, string> value)
        {
            var list = lists[name];
            // The first spelling of each unknown value is kept; later case variants are dropped,
            // and blanks are never reported.
            var missing = all
                .Select(value)
                .Select(v => v?.Trim())
                .OfType<string>()
                .Where(v => v.Length > 0 && !list.Knows(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Lists with nothing missing are left out, so an empty result means every ticket value
            // is known.
            if (missing.Count > 0) found.Add((name, missing));
        }
        Check(BusinessLists.TicketStages, t => t.Stage);
        Check(BusinessLists.TicketTypes, t => t.Type);
        Check(BusinessLists.TicketPrios, t => t.Prio);
        return found;
    }

    /// <summary>The list with the given values appended as plain entries:
    /// unknown ones only, none repeated, existing entries kept untouched and
    /// in order.</summary>
    public static BusinessList Append(BusinessList list, IEnumerable<string> values) =>
        list with
        {
            Entries = new List<ListEntry>(list.Entries)
                .Concat(values
                    .Where(v => !list.Knows(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(v => new ListEntry(v)))
                .ToList()
                .AsReadOnly(),
        };
}
