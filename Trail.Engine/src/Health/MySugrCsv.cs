/*
 * Parses a mySugr CSV export into platform readings. Looks checks the header line; Read finds
 * columns by German or English names, then turns each data row into a reading using When for the
 * timestamp, Offset for the zone and the meal-time map for tags. Rows whose value or timestamp
 * fails to parse are counted, not kept, and the rest come back sorted by local time.
 */
using System.Globalization;
using Trail.Engine.Text;

namespace Trail.Engine.Health;

public static class MySugrCsv
{
    public const string Source = "mysugr";
    private const string SourceName = "mySugr";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static readonly string[] DateNames = ["Datum", "Date"];
    private static readonly string[] TimeNames = ["Zeit", "Time"];
    private static readonly string[] GlucoseNames = ["Blutzuckermessung", "Blood Sugar Measurement", "Blood Glucose Measurement"];

    /// <summary>mySugr's time-of-reading tags, German and English, to the platform's keys,
    /// case-insensitively. Others are dropped.</summary>
    private static readonly Dictionary<string, string> MealTimes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Nüchternblutzucker"] = "fasting",
        ["Nüchtern"] = "fasting",
        ["Fasting"] = "fasting",
        ["Vor dem Essen"] = "beforeMeal",
        ["Before meal"] = "beforeMeal",
        ["Nach dem Essen"] = "afterMeal",
        ["After meal"] = "afterMeal",
    };

    /// <summary>
    /// Returns the first header cell that, trimmed and ignoring case, equals (or with prefix,
    /// starts with) any name; -1 if none does.
    /// </summary>
    private static int Find(List<string> head, string[] names, bool prefix = false) =>
        head.FindIndex(h => names.Any(n => prefix ? h.Trim().StartsWith(n, StringComparison.OrdinalIgnoreCase) : string.Equals(h.Trim(), n, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A mySugr CSV: its header line starts with a date column and names a blood sugar column.</summary>
    public static bool Looks(string text)
    {
        // Only the first line counts, after a byte-order mark; the date name must open it,
        // optionally after a quote.
        string first = text.TrimStart('\uFEFF').Split('\n')[0];
        return GlucoseNames.Any(n => first.Contains(n, StringComparison.OrdinalIgnoreCase))
            && DateNames.Any(n => first.TrimStart('"').StartsWith(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <param name="person">the person the readings belong to.</param>
    public static MySugrExport Read(string text, Guid person)
    {
        // Missing optional columns (index -1) and short rows both give an empty cell.
        string Cell(List<string> row, int at) => at < 0 || at >= row.Count ? "" : row[at].Trim();

        List<List<string>> material;
        try { material = Csv.Rows(text.TrimStart('\uFEFF')); }
        catch (CsvException) { throw new MySugrExportException("unbalanced quote"); }
        if (material.Count == 0) throw new MySugrExportException("empty");
        List<string> header = material[0];
        // Glucose matches by prefix so a header with a unit suffix still matches; date and time
        // must match exactly.
        int date = Find(header, DateNames), time = Find(header, TimeNames), glucose = Find(header, GlucoseNames, true);
        if (date < 0 || time < 0 || glucose < 0) throw new MySugrExportException("no date, time or blood sugar column");
        // The glucose header alone decides the unit: mg/dl values go through
        // AppleHealth.GlucoseFromMgDl, others are rounded to one decimal, midpoint away from zero.
        bool mgDl = header[glucose].Contains("mg/dl", StringComparison.OrdinalIgnoreCase);
        int tags = Find(header, new[] { "Tags" }), note = Find(header, new[] { "Notiz", "Note" }), zone = Find(header, new[] { "Zeitzone", "Time zone", "Timezone" });

        List<MySugrReading> parsed = [];
        int unreadable = 0;
        foreach (List<string> row in material.Skip(1))
        {
            // A decimal comma becomes a point, so "5,6" parses as 5.6; blank rows fail here and
            // count as unreadable.
            if (!decimal.TryParse(Cell(row, glucose).Replace(',', '.'), NumberStyles.Float, Invariant, out decimal value)) { unreadable++; continue; }
            if (When(Cell(row, date), Cell(row, time)) is not DateTime moment) { unreadable++; continue; }
            string local = moment.ToString("yyyy-MM-dd'T'HH:mm:ss", Invariant);
            TimeSpan? offset = Offset(Cell(row, zone));
            // The first comma-separated tag the map knows wins: "Sport, Nach dem Essen" gives
            // "afterMeal", and no known tag gives "".
            string meal = Cell(row, tags).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => MealTimes.GetValueOrDefault(t)).FirstOrDefault(t => t != null) ?? "";
            Reading reading = new(Guid.Empty, person, local, Glucose: mgDl ? AppleHealth.GlucoseFromMgDl(value) : Math.Round(value, 1, MidpointRounding.AwayFromZero), GlucoseWhen: meal, Note: Cell(row, note), Source: Source, SourceName: SourceName);
            parsed.Add(new MySugrReading(local, local, offset, reading));
        }
        // The fixed-width local form makes ordinal order chronological; OrderBy is stable, so
        // equal times keep file order.
        List<MySugrReading> end = [.. parsed.OrderBy(r => r.Local, StringComparer.Ordinal)];
        return new MySugrExport(end.AsReadOnly(), unreadable);
    }

    private static DateTime? When(string day, string time)
    {
        string[] patterns = ["dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "d.M.yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "MMM d, yyyy h:mm:ss tt", "MMM d, yyyy h:mm tt"];
        // Date and time are joined with a space and must fully match one pattern.
        return DateTime.TryParseExact(day + " " + time, patterns, Invariant, DateTimeStyles.None, out DateTime moment) ? moment : null;
    }

    /// <summary>A mySugr "Zeitzone" is "GMT+02:00"; the sign carries the ISO convention (hours east of UTC). "GMT" alone is zero hours away, distinct from unrecorded; null otherwise.</summary>
    public static TimeSpan? Offset(string text)
    {
        string t = text.Trim();
        if (t.StartsWith("GMT", StringComparison.OrdinalIgnoreCase) || t.StartsWith("UTC", StringComparison.OrdinalIgnoreCase)) t = t[3..];
        // A bare prefix gives zero hours; blank text gives null.
        if (t.Length == 0) return text.Trim().Length > 0 ? TimeSpan.Zero : null;
        int sign = t[0] == '+' ? 1 : t[0] == '-' ? -1 : 0;
        // A sign is required: "+02:00" gives two hours, "-5:30" minus five and a half.
        if (sign == 0 || !TimeSpan.TryParseExact(t[1..], ["hh\\:mm", "h\\:mm", "hhmm"], Invariant, out TimeSpan by)) return null;
        return sign * by;
    }
}
