using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// Where a day's entries are kept, and where a new entry is placed among a period's entries.
/// </summary>
public static class Plans
{
    /// <summary>
    /// The folder path standing for a day that has no imported day folder: <c>app/days/YYYY-MM-DD</c>.
    /// </summary>
    public static string VirtualDayPath(string isoDay) => "app/days/" + isoDay;

    /// <summary>
    /// The day's folder - the one already stored for that date, one added in this session but not yet saved,
    /// or else a new day period at <see cref="VirtualDayPath"/>, which is added to the context (not saved).
    /// </summary>
    public static async Task<string> DayPathAsync(TrailDb db, string isoDay, CancellationToken cancel = default)
    {
        // Ordering by path makes the pick stable when several stored day folders share one date.
        var path = await db.Periods.Where(p => p.Level == "day" && p.FirstDay == isoDay)
            .OrderBy(p => p.Path).Select(p => p.Path).FirstOrDefaultAsync(cancel);
        // Day folders added to this context but not saved yet already belong to the day; without this a second
        // day period would be created for the same date.
        path ??= db.Periods.Local.Where(p => p.Level == "day" && p.FirstDay == isoDay)
            .Select(p => p.Path).FirstOrDefault();
        if (path is not null) return path;
        path = VirtualDayPath(isoDay);
        // Only added to the context; the caller's save writes it, and until then the local lookup
        // above finds it again.
        db.Periods.Add(new PeriodRow { Path = path, Title = isoDay, Level = "day", FirstDay = isoDay, LastDay = isoDay });
        return path;
    }

    /// <summary>
    /// The next free position among a period's entries in <paramref name="section"/>. Both the database and the
    /// entries tracked in this context are consulted, so two appends in the same session never get the same number:
    /// the in-memory max covers what this context added, the database covers what was written elsewhere.
    /// </summary>
    public static async Task<int> NextPositionAsync(TrailDb db, string periodPath, string section, CancellationToken cancel = default)
    {
        // The nullable cast makes an empty section give null instead of throwing, and -1 then
        // yields position 0.
        var stored = await db.PeriodEntries.Where(e => e.PeriodPath == periodPath && e.Section == section)
            .MaxAsync(e => (int?)e.Position, cancel) ?? -1;
        var local = db.PeriodEntries.Local.Where(e => e.PeriodPath == periodPath && e.Section == section)
            .Max(e => (int?)e.Position) ?? -1;
        // With a stored max of 4 and a local max of 6, the next position is 7; with nothing
        // anywhere it is 0.
        return Math.Max(stored, local) + 1;
    }

    /// <summary>Which section a timed entry belongs to: meetings and spans go to the schedule, the rest to thoughts.</summary>
    public static string SectionOf(string kind) => kind is "meeting" or "span" ? "schedule" : "thoughts";
}
