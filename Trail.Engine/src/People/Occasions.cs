using System.Globalization;

namespace Trail.Engine.People;

/// One person's birthday, anniversary, or other dated occasion.
public sealed record Occasion(
    Guid Contact,
    string Name,
    bool IsBirthday,
    string Label,
    string Day,
    int? Years,
    int Index);

/// The birthdays and other dated details of the address book as
/// occasions. The annual repetition happens here, over a chosen span.
public static class Occasions
{
    /// The calendar the occasions are published under; their keys read
    /// "entry:{calendar N}/{year}-{index}/{contact id N}".
    public static readonly Guid Calendar = Guid.Parse("6f2c1f0e-5a8b-4c1e-9d3a-0ccc0a510000");

    /// The occasion's key: the year of its occurrence, its index and the
    /// contact. The index keeps two occasions of one contact in one year
    /// apart.
    public static string Key(Occasion occasion)
        => "entry:" + Calendar.ToString("N") + "/" + occasion.Day.Substring(0, 4) + "-" + occasion.Index + "/" + occasion.Contact.ToString("N");

    /// The contact behind an occasion key, or null for one that is
    /// another calendar's (or none of ours).
    public static Guid? ContactOf(string key)
        => key.StartsWith(("entry:" + Calendar.ToString("N") + "/"), StringComparison.Ordinal)
            && Guid.TryParseExact(key[(key.LastIndexOf('/') + 1)..], "N", out var id) ? id : null;

    /// The occasions as all-day events, each under its key with its
    /// marker line, and with the given alert, or -1 when none is given.
    public static IReadOnlyList<Travel.PublishedEvent> Events(IEnumerable<Occasion> occasions, Func<Occasion, string> title, int? alert)
    {
        return [.. occasions.Select(o =>
        {
            var key = Key(o);
            // An all-day event ends on the following day, so 2024-03-05 ends at 2024-03-06.
            var next = DateOnly.ParseExact(o.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new Travel.PublishedEvent(key, title(o), o.Day, next, true, null,
                Travel.TripPublish.MarkerLine(key), alert ?? -1);
        })];
    }

    /// <summary>
    /// Both bounds are inclusive; the result is sorted by day, then name, then index.
    /// </summary>
    public static IReadOnlyList<Occasion> Between(IEnumerable<Contact> contacts, string from, string to)
    {
        var a = DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var b = DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var occasions = new List<Occasion>();
        foreach (var c in contacts)
        {
            var fields = new List<(bool Birth, string Label, string Id)>();
            if (c.Birthday is { } birthday)
                fields.Add((true, "", birthday));
            fields.AddRange(c.Details.Where(d => d.Kind == "date").Select(d => (false, d.Label.Trim(), d.Value)));
            foreach (var (field, index) in fields.Select((d, i) => (d, i)))
            {
                var (birth, label, id) = field;
                var day = Birthdays.Parse(id, out _);
                if (day is null)
                    continue; // one unparsed day in the book does not end the year
                // Month and day are read from the end of the text, so they come out right whether
                // or not a year leads it.
                var month = int.Parse(day[^5..^3], CultureInfo.InvariantCulture);
                var dayOfMonth = int.Parse(day[^2..], CultureInfo.InvariantCulture);
                int? year = Birthdays.HasYear(day) ? int.Parse(day[..4], CultureInfo.InvariantCulture) : null;
                for (var y = a.Year; y <= b.Year; y++)
                {
                    // A day past the month's end is clamped to its last day, so 29 February falls
                    // on 28 February in a year that is not a leap year.
                    var occurrence = new DateOnly(y, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(y, month)));
                    // Occurrences before the span's first day or after its last are dropped, and
                    // so is any year before a known birth year; a year of 0 or less never filters.
                    if (occurrence < a || occurrence > b || year is > 0 && y < year)
                        continue;
                    occasions.Add(new Occasion(c.Uid, c.Title, birth, label, occurrence.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        y - year, birth ? 0 : index + (c.Birthday is null ? 1 : 0)));
                }
            }
        }

        // Ordinal order of the text days is date order, since every day is written as yyyy-MM-dd.
        return [.. occasions
            .OrderBy(o => o.Day, StringComparer.Ordinal)
            .ThenBy(o => o.Name, StringComparer.CurrentCulture)
            .ThenBy(o => o.Index)];
    }
}
