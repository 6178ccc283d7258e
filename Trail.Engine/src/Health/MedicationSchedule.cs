using System.Globalization;

namespace Trail.Engine.Health;

/// <summary>A reminder to file: one per day and time for a dated medication, one per time for a daily one.
/// Names lists the medications due at that time.</summary>
/// <remarks>Id = day + "-" + time, or "daily-" + time for a daily treatment (then Day is null). The time is "HH:mm".
/// Up to <see cref="Medications.DaysAhead"/> days ahead, at most <see cref="Medications.MostReminders"/> in total.</remarks>
public sealed record PlannedReminder(string Id, string Time, string Day, IReadOnlyList<string> Names);

/// <summary>Medication schedules. A medication recurs by a weekday list, an every:N interval or "daily"; <see cref="DueOn"/>
/// expands the plan into the day's doses, and a dose is ticked (or skipped) by exact occurrence.</summary>
public static class Medications
{
    /// <summary>Days for a treatment taken every day.</summary>
    public const string Daily = "daily";

    /// <summary>Days for an interval — <c>every:N</c>, every N-th day counting from <see cref="Medication.From"/>
    /// (day 0). N ≥ 1.</summary>
    public const string EveryPrefix = "every:";

    /// <summary>Status of a dose that was taken.</summary>
    public const string Taken = "taken";

    /// <summary>Status of a dose deliberately skipped.</summary>
    public const string Skipped = "skipped";

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>Weekday tokens, Monday first — a weekday Days value is a comma-joined list of them.</summary>
    public static readonly string[] Weekdays = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>How many days ahead the reminders of dated medications are planned.</summary>
    public const int DaysAhead = 14;

    /// <summary>The most reminders planned in total; the soonest are kept and the rest dropped.</summary>
    public const int MostReminders = 60;

    /// <summary>Is this a time in exactly HH:mm form?</summary>
    public static bool IsTime(string time) =>
        time.Length == 5 && TimeOnly.TryParseExact(time, "HH:mm", Invariant, DateTimeStyles.None, out _);

    /// <summary>Typed dose times → HH:mm, or null when any token is not a time. Tokens split on comma, semicolon or space
    /// — "08.00, 20.00" is two; the dot normalises to the clock colon ("8.30" → 08:30). Sorted, deduped; empty → none.</summary>
    public static IReadOnlyList<string>? ParseTimes(string typed)
    {
        // Ordinal comparison of fixed-width yyyy-MM-dd keys matches date order, and IsCurrent and
        // HasEnded rely on this as well.
        var times = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var raw in typed.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var token = raw.Replace('.', ':');
            // A bare hour such as "8" becomes "8:00". The Contains check runs after the dot
            // replacement, so "8.30" is not padded.
            if (!token.Contains(':')) token += ":00"; // hour only
            // A single bad token makes the whole input null rather than dropping only that token.
            // Input that is empty or only separators gives an empty list.
            if (!TimeOnly.TryParseExact(token, ["H:mm", "HH:mm"], Invariant, DateTimeStyles.None, out var t)) return null;
            times.Add(t.ToString("HH:mm", Invariant));
        }
        // The ordinal SortedSet works here because zero-padded HH:mm text sorts in clock order and
        // removes duplicates such as "8" and "08:00".
        return [.. times];
    }

    /// <summary>Days is <see cref="Daily"/>, an every:N interval with N ≥ 1, or a non-empty comma list of weekday tokens.</summary>
    public static bool IsDays(string days) =>
        days == Daily
        || (days.StartsWith(EveryPrefix, StringComparison.Ordinal) && int.TryParse(days[EveryPrefix.Length..], NumberStyles.None, Invariant, out var every) && every >= 1)
        || (days.Length > 0 && days.Split(',').All(d => Weekdays.Contains(d)));

    /// <summary>Is a treatment IN its run on this day? From/Until are inclusive yyyy-MM-dd day keys — an empty one
    /// is open.</summary>
    public static bool IsCurrent(Medication m, string day) =>
        (m.From.Length == 0 || string.CompareOrdinal(m.From, day) <= 0)
        && (m.Until.Length == 0 || string.CompareOrdinal(day, m.Until) <= 0);

    /// <summary>Has a dated treatment ended — its Until day strictly before today?</summary>
    public static bool HasEnded(Medication m, string today) => m.Until.Length > 0 && string.CompareOrdinal(m.Until, today) < 0;

    /// <summary>Is this medication owed on this day — inside its run (From/Until, inclusive) and on its interval?
    /// <see cref="Medication.Days"/> = <see cref="Daily"/> (every day), <c>every:N</c> (every N-th day counting from
    /// <c>From</c>, day 0), or a comma list of weekday tokens.</summary>
    public static bool IsDueOn(Medication m, string day)
    {
        // A dose is never due for an as-needed medication, for one with no times, or on a day
        // outside its run.
        if (m.AsNeeded || m.Times.Count == 0 || !IsCurrent(m, day)) return false;
        if (m.Days == Daily) return true;
        var date = DateOnly.ParseExact(day, "yyyy-MM-dd", Invariant);
        return m.Days.StartsWith(EveryPrefix, StringComparison.Ordinal)
            ? int.TryParse(m.Days[EveryPrefix.Length..], NumberStyles.None, Invariant, out var every) && every >= 1
              && (m.From.Length == 0 ? every == 1 // no start day → only every:1 is due
                  : (date.DayNumber - DateOnly.ParseExact(m.From, "yyyy-MM-dd", Invariant).DayNumber) % every == 0)
            : m.Days.Split(',').Contains(Weekdays[((int)date.DayOfWeek + 6) % 7]);
    }

    /// <summary>The due stamp of a dose: the day and the time, joined by "T".</summary>
    public static string Due(string day, string time) => $"{day}T{time}";

    /// <summary>The day's doses — due-time ascending, the medication's name breaking ties.</summary>
    public static IReadOnlyList<DueDose> DueOn(IEnumerable<Medication> plan, string day) =>
        [.. plan.Where(m => IsDueOn(m, day))
            .SelectMany(m => m.Times.Select(t => new DueDose(m, Due(day, t))))
            .OrderBy(d => d.Due, StringComparer.Ordinal).ThenBy(d => d.Medication.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>The outcome a dose occurrence already has, or null — matched by exact occurrence (Medication + Due),
    /// so two doses an hour apart are two marks.</summary>
    public static Dose? Ticked(IEnumerable<Dose> doses, Guid medication, string due) =>
        doses.FirstOrDefault(d => d.Medication == medication && d.Due == due && d.Status.Length > 0);

    /// <summary>Dosing changed mid-treatment (strength, dose, days, as-needed or times)? The plan, started before today,
    /// then ends yesterday, and the new plan starts today with a fresh Id, so past doses keep pointing at the old plan.
    /// Null when nothing changed, or when the plan has no start day or starts today or later.</summary>
    public static (Medication Ended, Medication Started)? SplitOnChange(Medication before, Medication after, string today, Guid newId)
    {
        // Only a plan that started strictly before today is split, so the ended part ends
        // yesterday and is never empty. Times are compared in order, so the same times in a
        // different order count as a change.
        if (!(before.Strength != after.Strength || before.Dose != after.Dose || before.Days != after.Days || before.AsNeeded != after.AsNeeded
            || !before.Times.SequenceEqual(after.Times)) || before.From.Length == 0 || string.CompareOrdinal(before.From, today) >= 0) return null;
        // Yesterday comes from calendar arithmetic, not from the string, so month and year turns
        // work: 2024-03-01 gives 2024-02-29.
        var yesterday = DateOnly.ParseExact(today, "yyyy-MM-dd", Invariant).AddDays(-1).ToString("yyyy-MM-dd", Invariant);
        return (before with { Until = yesterday }, after with { Id = newId, From = today });
    }

    /// <summary>The ended plan's doses already marked today at a time the started plan also owes today — to be
    /// re-pointed to the started plan.</summary>
    public static IReadOnlyList<Dose> CarriedOver(IEnumerable<Dose> doses, Medication ended, Medication started, string today) =>
        [.. doses.Where(d => d.Medication == ended.Id && d.Status.Length > 0 && d.Due.Length >= 16 && d.Due.StartsWith(today + "T", StringComparison.Ordinal)
            && started.Times.Contains(d.Due[11..16]) && IsDueOn(started, today))];

    /// <summary>The reminders to file — deduped by time (two medications at 08:00 are one reminder).</summary>
    public static IReadOnlyList<PlannedReminder> Reminders(IEnumerable<Medication> plan, string today, bool names)
    {
        // A medication is included only if it is reminded, not as-needed, has times and has not
        // ended. A medication that starts later is still included and is picked up on the days
        // inside its run.
        var inRun = plan.Where(m => m.Remind && !m.AsNeeded && m.Times.Count > 0 && !HasEnded(m, today)).ToList();
        // Only an open-ended daily treatment that has started gets the "daily-" reminders; a dated one expands day by day.
        bool IsDailyRun(Medication m) => m.Days == Daily && m.Until.Length == 0 && IsCurrent(m, today);
        var daily = inRun.Where(IsDailyRun).ToList();

        var reminders = new List<PlannedReminder>();
        // Times are ordinal-sorted and distinct. Each "daily-" reminder names every open daily
        // medication taken at that time.
        foreach (var time in daily.SelectMany(m => m.Times).Distinct().Order(StringComparer.Ordinal))
            reminders.Add(new PlannedReminder("daily-" + time, time, null, [.. daily.Where(m => m.Times.Contains(time)).Select(m => m.Name).Order(StringComparer.CurrentCultureIgnoreCase)]));
        // When names is false, a dated reminder at a time already covered by a daily one is left
        // out so the same time does not fire twice.
        var dailyTimes = reminders.Select(r => r.Time).ToHashSet(StringComparer.Ordinal);

        // The other medications expand day by day over the days ahead.
        var dated = inRun.Where(m => !IsDailyRun(m)).ToList();
        var start = DateOnly.ParseExact(today, "yyyy-MM-dd", Invariant);
        // Days run from today (n = 0) through DaysAhead - 1. The loop stops early when there are
        // no dated medications.
        for (var n = 0; n < DaysAhead && dated.Count > 0; n++)
        {
            var dayKey = start.AddDays(n).ToString("yyyy-MM-dd", Invariant);
            // Doses are grouped by time so that several medications at one time give one reminder
            // for that day. Distinct handles a medication listed at the same time more than once.
            foreach (var at in DueOn(dated, dayKey).GroupBy(d => d.Time))
                if (names || !dailyTimes.Contains(at.Key))
                    reminders.Add(new PlannedReminder(dayKey + "-" + at.Key, at.Key, dayKey, [.. at.Select(d => d.Medication.Name).Distinct().Order(StringComparer.CurrentCultureIgnoreCase)]));
        }

        // More than the cap: the soonest are kept and the rest dropped.
        return [.. reminders.Take(MostReminders)];
    }
}
