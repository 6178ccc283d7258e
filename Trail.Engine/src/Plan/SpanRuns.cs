namespace Trail.Engine.Plan;

/// <summary>Consecutive runs of days drawn as single bars — a trip, a week
/// off. Nothing downstream knows what the form is to call it: a meeting
/// with no time and a working elsewhere are pieces of the same arithmetic.</summary>
public static class SpanRuns
{
    /// <summary>The single-day forms drawn as a bar: an explicit span, or a
    /// meeting that carries no time of day. A meeting WITH a time is a real
    /// point — it keeps its row.</summary>
    public static bool IsDaySpan(PeriodEntry entry) =>
        entry.Kind is "span" or "meeting" && entry.Start.Length == 0;

    /// <summary>Runs of the days a plan already resolved. Grouped by text,
    /// declined state and group, split on a missing day; a day with no text
    /// earns no bar.</summary>
    public static IReadOnlyList<SpanRun> Runs(
        IEnumerable<PeriodEntry> entries, Func<PeriodEntry, string?>? groupOf = null)
    {
        var runs = new List<SpanRun>();
        foreach (var bucket in entries
            .Where(e => IsDaySpan(e) && e.Day is { Length: > 0 } && e.Text.Trim().Length > 0)
            .GroupBy(e => (Text: e.Text.Trim(), Gone: e.Attendance is "declined" or "cancelled", Group: groupOf?.Invoke(e))))
        {
            // Days that fail to parse are dropped, and a date listed twice collapses to one, so a
            // duplicated entry never splits or lengthens a run.
            List<DateOnly> days = [.. bucket.Select(e => Date(e.Day)).Where(d => d.HasValue).Select(d => d!.Value).Distinct().Order()];
            for (var i = 0; i < days.Count;)
            {
                var j = i;
                while (j + 1 < days.Count && days[j + 1] == days[j].AddDays(1)) j++;
                runs.Add(new SpanRun(bucket.Key.Text, Iso(days[i]), Iso(days[j]), bucket.Key.Gone, bucket.Key.Group));
                i = j + 1;
            }
        }
        List<SpanRun> canonical = [];
        // Earliest start first, then the longest run, then text and group, so the same entries
        // always yield the same list regardless of input order.
        canonical.AddRange(runs.OrderBy(r => r.First, StringComparer.Ordinal).ThenByDescending(r => r.Last, StringComparer.Ordinal).ThenBy(r => r.Text, StringComparer.Ordinal).ThenBy(r => r.Group, StringComparer.Ordinal));
        return canonical.AsReadOnly();
    }

    /// <summary>A run laid out inside one Monday–Sunday week; empty when the
    /// run never touches it. Clamped to the week; each piece takes the first
    /// row with its days still free.</summary>
    public static IReadOnlyList<SpanBar> Week(IEnumerable<SpanRun> runs, DateOnly monday)
    {
        var sunday = monday.AddDays(6);
        var pieces = runs.Select(r => (r, Start: Date(r.First)!.Value, End: Date(r.Last)!.Value))
            .Where(r => r.Start <= sunday && r.End >= monday)
            .Select(r =>
            {
                // Clamp to the week; a run from Saturday to Tuesday becomes Monday with span 2 and
                // fromBefore set in the following week.
                var first = r.Start < monday ? monday : r.Start;
                var last = r.End > sunday ? sunday : r.End;
                return (r.r, first, start: first.DayNumber - monday.DayNumber,
                    span: last.DayNumber - first.DayNumber + 1,
                    fromBefore: r.Start < monday, toAfter: r.End > sunday);
            })
            .OrderBy(p => p.start).ThenByDescending(p => p.span).ThenBy(p => p.r.Text, StringComparer.Ordinal)
            .ToList();
        var rows = new List<bool[]>();
        var bars = new List<SpanBar>();
        foreach (var piece in pieces)
        {
            // First-fit: the lowest row whose cells for these days are all free; a piece never
            // shares a cell with another in its row.
            var row = rows.FindIndex(l => !l.Skip(piece.start).Take(piece.span).Any(taken => taken));
            // No free row means a new empty seven-day row, so the row count grows only as far as
            // overlaps demand.
            if (row < 0) { rows.Add(new bool[7]); row = rows.Count - 1; }
            for (var d = piece.start; d < piece.start + piece.span; d++) rows[row][d] = true;
            bars.Add(new SpanBar(piece.r.Text, Iso(piece.first), piece.start, piece.span, row,
                piece.fromBefore, piece.toAfter, piece.r.IsDeclined, piece.r.Group));
        }
        return bars;
    }

    private static DateOnly? Date(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
