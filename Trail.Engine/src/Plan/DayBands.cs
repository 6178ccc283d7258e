namespace Trail.Engine.Plan;

/// <summary>
/// A day's plan, settled: timed entries in their times, the untimed after in
/// the order written.
/// </summary>
public static class DayBands
{
    /// <summary>The default Lunch boundaries.</summary>
    public const string LunchStart = "12:00";
    public const string LunchEnd = "13:00";

    /// <summary>
    /// A time as the module writes it, "12:05" rather than "12:5": single-digit hours pad so
    /// every comparison in band assignment and display is over zero-padded hours too.
    /// </summary>
    public static string NormalizeTime(string value)
    {
        var trimmed = value.Trim();
        // Only the shape "d:dd" pads: "9:05" becomes "09:05", while "9:5" and "12:5" stay as they
        // are.
        return trimmed.IndexOf(':') == 1 && trimmed.Length == 4 && char.IsDigit(trimmed[0])
            ? "0" + trimmed
            : trimmed;
    }

    /// <summary>Timed entries in their times; the untimed after in the order written.</summary>
    public static IReadOnlyList<T> InDayOrder<T>(
        IEnumerable<T> entries,
        Func<T, string> start,
        Func<T, string> end)
    {
        var sorted = new List<T>();
        // The index keeps the written order among equal times, and places untimed entries in the
        // order written, since all their time keys are equal.
        sorted.AddRange(entries
            .Select((entry, index) => (entry, index))
            .OrderBy(x => start(x.entry).Trim().Length > 0 ? 0 : 1)
            .ThenBy(x => NormalizeTime(start(x.entry)), StringComparer.Ordinal)
            .ThenBy(x => NormalizeTime(end(x.entry)), StringComparer.Ordinal)
            .ThenBy(x => x.index)
            .Select(x => x.entry));

        return new TimelineEntries<T>(sorted);
    }

    /// <summary>
    /// The band of a time: Morning before the lunch start, Afternoon from the lunch end,
    /// Lunch between. A missing time is the morning's.
    /// </summary>
    public static DayBand BandOf(string from, string lunchStart = LunchStart, string lunchEnd = LunchEnd)
    {
        // An empty time stays empty and sorts before any lunch start, so it falls in Morning.
        var value = NormalizeTime(from);
        if (string.CompareOrdinal(value, NormalizeTime(lunchStart)) < 0)
            return DayBand.Morning;

        // The end is exclusive for Lunch: "13:00" itself is Afternoon, while "12:59" is Lunch.
        return string.CompareOrdinal(value, NormalizeTime(lunchEnd)) >= 0
            ? DayBand.Afternoon
            : DayBand.Lunch;
    }
}
