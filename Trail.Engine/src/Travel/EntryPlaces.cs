using System.Text.RegularExpressions;
using TextLib = Trail.Engine.Text;

namespace Trail.Engine.Travel;

/// <summary>An entry that took place <em>at</em> a place other than where it is filed.</summary>
public sealed record EntryAtPlace(string Day, string? Attendance, string PlaceTitle, string? PlacePath);

/// <summary>
/// Working out which board place, city or country an entry took place <em>at</em>,
/// and on which days each of them was visited.
/// </summary>
public static partial class EntryPlaces
{
    // Shortest address worth comparing.
    private const int MinimumAddress = 6;

    /// <summary>The board item a place name or path refers to, or <c>null</c>.</summary>
    public static string? Target(string? title, string? path, TravelBoard board)
    {
        // A path is taken as given only when it names an existing place, city or country.
        // Otherwise the title decides.
        if (!string.IsNullOrEmpty(path))
            if (board.Places.Any(p => p.Path == path) || board.Cities.Any(c => c.Path == path) || board.Countries.Any(c => c.Path == path))
                return path;

        var name = TextLib.JsText.Trim(title ?? "");
        if (name.Length == 0) return null;

        var whole  = TextLib.CaseFold.Fold(name);
        // The part before the first comma is tried as the place's own title, so a name followed by
        // its address can still match.
        var place  = TextLib.CaseFold.Fold(name.Split(',')[0]);
        var spaced = Spaced(name);

        // A place whose title is the name and whose address the name also
        // gives comes first; then a place by title alone, a city, a country,
        // and last a place whose address the name gives.
        return board.Places.FirstOrDefault(p => TextLib.CaseFold.Fold(p.Title) is var t && (t == place || t == whole)
                && (Spaced(p.Address ?? "") is { Length: >= MinimumAddress } a
                    && (" " + spaced + " ").Contains(" " + a + " ", StringComparison.Ordinal)))?.Path
            ?? board.Places.FirstOrDefault(p => TextLib.CaseFold.Fold(p.Title) == place || TextLib.CaseFold.Fold(p.Title) == whole)?.Path
            ?? board.Cities.FirstOrDefault(c => TextLib.CaseFold.Fold(c.Title) == whole)?.Path
            ?? board.Countries.FirstOrDefault(c => TextLib.CaseFold.Fold(c.Title) == whole)?.Path
            ?? board.Places.FirstOrDefault(p =>
                   Spaced(p.Address ?? "") is { Length: >= MinimumAddress } a && (" " + spaced + " ").Contains(" " + a + " ", StringComparison.Ordinal))?.Path;
    }

    /// <summary>
    /// Each board place paired with the days on which entries took place at it, earliest first.
    /// </summary>
    /// <param name="today">Later entries are plans, not visits.</param>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Visits(
        IEnumerable<EntryAtPlace> entries, TravelBoard board, string today)
    {
        var visits = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Later days are skipped by string order, which needs Day and today in the same ISO
            // form. Declined and cancelled entries are not visits.
            if (string.CompareOrdinal(entry.Day, today) > 0 || !Attended(entry.Attendance)) continue;
            var target = Target(entry.PlaceTitle, entry.PlacePath, board);
            if (target is null) continue;
            if (!visits.TryGetValue(target, out var days)) visits[target] = days = [];
            // A place visited twice on one day keeps that day once.
            if (!days.Contains(entry.Day)) days.Add(entry.Day);
        }
        // Days are sorted by ordinal order, which is date order for ISO days.
        return visits.ToDictionary(p => p.Key, IReadOnlyList<string> (p) => [.. p.Value.Order(StringComparer.Ordinal)],
                                   StringComparer.Ordinal);
    }

    /// <summary>
    /// Two reports' visits put together: a place's days are the days of both.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Merge(
        IReadOnlyDictionary<string, IReadOnlyList<string>>? first,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? second)
    {
        var merged = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var source in new[] { first, second })
            foreach (var (target, days) in source ?? new Dictionary<string, IReadOnlyList<string>>())
                merged[target] = merged.TryGetValue(target, out var existing)
                    ? [.. existing.Union(days, StringComparer.Ordinal)]
                    : days;
        return merged;
    }

    /// <summary>Whether an entry’s attendance counts as a visit.</summary>
    /// <remarks>Only “declined” and “cancelled” do not count; anything else, nothing entered included, does.</remarks>
    public static bool Attended(string? attendance) => attendance is not ("declined" or "cancelled");

    /// <summary>
    /// Case-folds the text, treats commas as spaces and collapses whitespace, so a title and an
    /// address written with different punctuation can still compare equal.
    /// </summary>
    private static string Spaced(string text)
        => Spaces().Replace(TextLib.CaseFold.Fold(text).Replace(',', ' '), " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
