using System.Text.Json;
using System.Text.RegularExpressions;
using Trail.Engine.Seed;
using Trail.Engine.Text;

namespace Trail.Engine.Travel;

/// <summary>
/// What actually went on. The declared flag is only half the story
/// — a place the traveller logged a stay at, or a day that links to it, is visited whether the
/// flag is set or not, and the flag goes stale the moment a day is appended from the field.
/// </summary>
/// <param name="FromTrips">True if a trip stop is part of the claim.</param>
public sealed record DerivedVisit(bool Visited, string? LastVisit, bool FromTrips);

/// <summary>
/// One country and what the traveller has done there — shown on the picker's detail panel and
/// wherever a trip's route names a country.
/// </summary>
public sealed record CountryVisit(bool Visited, string? LastVisit);

/// <summary>
/// Derived visits: a place is visited when a <em>Day</em> note links it, or when a finished trip's
/// route stops there. Computed, never stored.
/// </summary>
public static partial class Visits
{
    /// <summary>Place title → the dates something was <em>physically</em> there (trip stops),
    /// ISO prefixes. Built from finished trips; callers combine it with the note's
    /// own <c>visited</c>/<c>lastVisit</c> claim.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Index(IEnumerable<Trip> trips)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var trip in trips)
        {
            // Only finished trips prove presence; planned or ongoing routes are ignored.
            if (trip.EffectiveStatus != "Over")
            {
                continue;
            }
            foreach (var stop in trip.Stops)
            {
                if (string.IsNullOrEmpty(stop.PlaceTitle))
                {
                    continue;
                }
                // The day they were physically there: the leg's arrival, else the return, else the
                // departure (their stopping day).
                var at = stop.From ?? trip.Return ?? trip.Departure;
                if (!map.TryGetValue(stop.PlaceTitle, out var dates))
                {
                    map[stop.PlaceTitle] = dates = new List<string>();
                }
                // A stop with no date on itself or its trip still records an empty entry, which
                // marks the place as visited via trips while Derive filters the empty string out
                // of the date choice.
                dates.Add(at is null ? "" : RelativeDays.DatePrefix(at));
            }
        }
        return map.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value, StringComparer.Ordinal);
    }

    /// <summary>Visited is true when the note says so or a stop or day says so;
    /// <see cref="DerivedVisit.LastVisit"/> the newest of all the dates (ISO strings
    /// order like the dates).</summary>
    public static DerivedVisit Derive(
        string title,
        VisitClaim claim,
        IReadOnlyDictionary<string, IReadOnlyList<string>> index,
        IReadOnlyList<string>? dayDates = null)
    {
        var tripDates = index.TryGetValue(title, out var found) ? found : Array.Empty<string>();
        dayDates ??= Array.Empty<string>();
        // Empty and null dates are dropped here, so a place can be visited yet have no last visit.
        var all = new[] { claim.LastVisit }.Concat(tripDates).Concat(dayDates).Where(d => !string.IsNullOrEmpty(d)).ToList();
        // Ordinal comparison picks the newest because ISO dates sort like the dates, e.g.
        // 2024-11-03 beats 2024-02-28.
        var last = all.Count == 0 ? null : all.Aggregate((a, b) => string.CompareOrdinal(a, b) > 0 ? a : b);
        return new DerivedVisit(claim.Visited || tripDates.Count > 0 || dayDates.Count > 0, last, FromTrips: tripDates.Count > 0);
    }

    /// <summary>Has the traveller actually been there — and when did that most recently happen.
    /// Any place or city they've visited within the country counts (a capital you stayed at makes
    /// the country visited); <see cref="CountryVisit.LastVisit"/> is the most recent of those.</summary>
    public static CountryVisit ForCountry(TravelCountry country, TravelBoard board)
    {
        var visited = false;
        string? last = null;

        void Merge(NoteRef? countryRef, bool isVisited, string? lastVisit)
        {
            // Cities and places are matched to this country by title after resolving their
            // reference, and unvisited entries add nothing.
            if (board.CountryAt(countryRef)?.Title != country.Title || !isVisited)
            {
                return;
            }
            visited = true;
            // Only a strictly newer non-empty date replaces the current one, so order of cities
            // and places does not change the result.
            if (!string.IsNullOrEmpty(lastVisit) && (last is null || string.CompareOrdinal(lastVisit, last) > 0))
            {
                last = lastVisit;
            }
        }

        foreach (var city in board.Cities)
        {
            Merge(city.Country, city.Visited, city.LastVisit);
        }
        foreach (var place in board.Places)
        {
            Merge(place.Country, place.Visited, place.LastVisit);
        }
        return new CountryVisit(visited, last);
    }

    /// <summary>A wiki link — its target, without any heading or alias.</summary>
    [GeneratedRegex(@"\[\[([^\]|#]+)(?:[#|][^\]]*)?\]\]")]
    private static partial Regex Link();

    /// <summary>A day note's title — an ISO date.</summary>
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}$")]
    private static partial Regex DayTitle();

    /// <summary>Is this note a day in the one shared log (see <see cref="DayVisits(IEnumerable{RawNote})"/>)?</summary>
    public static bool IsDayTitle(string title) => DayTitle().IsMatch(JsText.Trim(title));

    /// <summary>
    /// Note path → ISO day titles of the day notes that link to it, through any frontmatter string
    /// or the body. Self references are dropped.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> DayVisits(IEnumerable<RawNote> notes)
    {
        // Sorting by path makes the first-file-wins rule below deterministic regardless of input
        // order.
        var files = notes.OrderBy(n => n.Path, StringComparer.Ordinal).ToList();
        // First file wins when two folders share a base name — index insertion order.
        var byTitle = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            byTitle.TryAdd(CaseFold.Fold(file.Title), file.Path);
        }
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var note in files)
        {
            if (!IsDayTitle(note.Title))
            {
                continue;
            }
            var hits = new List<string>();
            // A day linking the same note from several fields or several times is recorded once,
            // keeping each day title unique per target.
            foreach (var text in TextsOf(note))
            {
                foreach (Match m in Link().Matches(text))
                {
                    var path = Resolve(m.Groups[1].Value, files, byTitle);
                    // A day linking itself is not a visit to itself.
                    if (path is not null && path != note.Path && !hits.Contains(path))
                    {
                        hits.Add(path);
                    }
                }
            }
            foreach (var path in hits)
            {
                if (!map.TryGetValue(path, out var days))
                {
                    map[path] = days = new List<string>();
                }
                days.Add(note.Title);
            }
        }
        return map.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value, StringComparer.Ordinal);
    }

    /// <summary>Note path → the ISO day titles of the days linking it, over a seed folder's notes.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> DayVisits(SeedFolder folder) =>
        DayVisits(folder.Manifest.Notes);

    /// <summary>Every frontmatter string plus the body — the places a day mentions, wherever the name goes.</summary>
    static IEnumerable<string> TextsOf(RawNote note)
    {
        if (note.Frontmatter is { } frontmatter)
        {
            foreach (var text in Strings(frontmatter))
            {
                yield return text;
            }
        }
        yield return note.Body;
    }

    /// <summary>All the strings inside a frontmatter tree, depth first.</summary>
    static IEnumerable<string> Strings(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // A null string value is yielded as empty so it is scanned but never matches a
                // link.
                yield return value.GetString() ?? "";
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                {
                    foreach (var text in Strings(item))
                    {
                        yield return text;
                    }
                }
                break;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    foreach (var text in Strings(property.Value))
                    {
                        yield return text;
                    }
                }
                break;
        }
    }

    /// <summary>Read a landmark's visited claim from its frontmatter.</summary>
    public static VisitClaim Claim(
        JsonElement? frontmatter,
        string visitedProperty = "visited",
        string lastVisitProperty = "lastVisit")
    {
        if (frontmatter is not { ValueKind: JsonValueKind.Object } fm)
        {
            return VisitClaim.None;
        }
        var visited = Find(fm, visitedProperty) is { } v && v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => CaseFold.Fold(v.GetString()) == "true",
            _ => false,
        };
        string? last = null;
        if (Find(fm, lastVisitProperty) is { ValueKind: JsonValueKind.String } date)
        {
            var text = JsText.Trim(date.GetString() ?? "");
            if (text.Length > 0)
            {
                var start = DateStart().Match(text);
                // A value starting with a date keeps just that date, e.g. 2024-05-01T10:00 becomes
                // 2024-05-01; anything else is kept as written.
                last = start.Success ? start.Groups[1].Value : text;
            }
        }
        return new VisitClaim(visited, last);
    }

    /// <summary>The ISO date at the start of a value.</summary>
    [GeneratedRegex(@"^([0-9]{4}-[0-9]{2}-[0-9]{2})")]
    private static partial Regex DateStart();

    /// <summary>Case-insensitive frontmatter lookup; an empty value reads as absent.</summary>
    static JsonElement? Find(JsonElement frontmatter, string name)
    {
        foreach (var property in frontmatter.EnumerateObject())
        {
            if (CaseFold.Fold(property.Name) != CaseFold.Fold(name))
            {
                continue;
            }
            // The first case-folded name match decides; a null or empty value hides any later
            // duplicate key.
            if (property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return null;
            }
            return property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() == ""
                ? null
                : property.Value;
        }
        return null;
    }

    /// <summary>A bare name by title, else a path by its trailing segments — case-folded but otherwise
    /// ordinal; a culture-aware EndsWith folds punctuation differently enough on Linux ICU
    /// to pick a different note.</summary>
    static string? Resolve(string target, List<RawNote> files, Dictionary<string, string> byTitle)
    {
        var t = JsText.Trim(target);
        if (t.EndsWith(".md", StringComparison.Ordinal))
        {
            // An explicit extension is dropped so link targets with and without .md resolve alike.
            t = t[..^3];
        }
        if (!t.Contains('/'))
        {
            return byTitle.TryGetValue(CaseFold.Fold(t), out var path) ? path : null;
        }
        // The leading slash anchors the match to whole path segments, so a/b.md does not match
        // xa/b.md.
        var suffix = "/" + CaseFold.Fold(t) + ".md";
        return files.FirstOrDefault(f => CaseFold.Fold("/" + f.Path).EndsWith(suffix, StringComparison.Ordinal))?.Path;
    }
}
