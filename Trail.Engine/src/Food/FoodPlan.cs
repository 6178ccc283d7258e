
namespace Trail.Engine.Food;

/// <summary>
/// One meal on the picker: the meal and whether it was delivered within the last cycle.
/// </summary>
public sealed record PickerMeal(Meal Meal, bool Delivered);

/// <summary>
/// Week and day arithmetic for plans, and the picker's search.
/// </summary>
public static class FoodPlan
{

    // W E E K  &  D A Y  -----------------------------------------

    /// <summary>The ISO week containing <paramref name="day"/>, as "2026-W02".</summary>
    public static string WeekOf(DateOnly day) =>
        $"{System.Globalization.ISOWeek.GetYear(day.ToDateTime(TimeOnly.MinValue))}-"
        + $"W{System.Globalization.ISOWeek.GetWeekOfYear(day.ToDateTime(TimeOnly.MinValue)):00}";

    /// <summary>The Monday a week id falls on, or null when the id is malformed.</summary>
    public static DateOnly? Monday(string week)
    {
        var parts = week.Split("-W");
        // The week number must lie within that year's ISO weeks, which is 52 or 53, so "2026-W53"
        // is rejected unless that year has 53 weeks.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var year)
            || !int.TryParse(parts[1], out var number) || number is < 1
                || number > System.Globalization.ISOWeek.GetWeeksInYear(year))
        {
            return null;
        }
        return DateOnly.FromDateTime(System.Globalization.ISOWeek.ToDateTime(year, number, DayOfWeek.Monday));
    }

    /// <summary>
    /// The week <paramref name="weeks"/> away — a Monday is what makes the count exact
    /// across a year boundary.
    /// </summary>
    public static string Shift(string week, int weeks) =>
        Monday(week) is { } monday ? WeekOf(monday.AddDays(7 * weeks)) : week;

    /// <summary>The weekday a date falls on, in day-table vocabulary.</summary>
    public static string DayOf(DateOnly date) => Weekdays.All[((int)date.DayOfWeek + 6) % 7];

    /// <summary>
    /// A slot's place in the plan. Unknown slots sort after the known ones rather than failing.
    /// </summary>
    public static int SlotOrder(string slot)
    {
        var index = MealSlots.All.ToList().IndexOf(slot);
        return index < 0 ? MealSlots.All.Count : index;
    }

    /// <summary>One person's week, days Monday to Sunday, each in plan order.</summary>
    public static PlanWeek Week(FoodBoard board, string week, string person)
    {
        var entries = board.Week(week, person);
        // A malformed week id still yields seven days, dated from DateOnly.MinValue instead of
        // failing.
        var monday = Monday(week) ?? DateOnly.MinValue;
        var days = Weekdays.All.Select((day, i) => new PlanDay(
            day,
            monday.AddDays(i).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            entries.Where(e => e.Day == day).OrderBy(e => SlotOrder(e.Slot)).ThenBy(e => e.Position).ToList()
        )).ToList();
        // Entries whose day is not a known weekday are kept apart rather than dropped, so they
        // stay visible.
        return new PlanWeek(week, person, days,
            entries.Where(e => !Weekdays.All.Contains(e.Day)).OrderBy(e => e.Position).ToList());
    }

    /// <summary>Everyone's day, in plan order.</summary>
    public static IReadOnlyList<MealEntry> Day(FoodBoard board, DateOnly date)
    {
        var week = WeekOf(date);
        var day = DayOf(date);
        return board.Entries.Where(e => e.Week == week && e.Day == day)
            .OrderBy(e => SlotOrder(e.Slot))
            .ThenBy(e => e.PersonTitle, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => e.Position).ToList();
    }

    /// <summary>
    /// Where marking a week writes: the plan file the week already uses, else a new one
    /// under <paramref name="folder"/>.
    /// </summary>
    public static string PlanPath(FoodBoard board, string week, string person, string folder = "Essen/Essenspläne")
    {
        // Entries with an empty plan path are skipped. If none of the week's entries names a file,
        // a new path is built.
        var existing = board.Week(week, person).Select(e => e.PlanPath).FirstOrDefault(p => p.Length > 0);
        // week[..4] takes the ISO year, so "2026-W01" files under "2026" even when its Monday
        // falls in December. Spaces are dropped from the person's name, the same way NextId does.
        return existing ?? $"{folder}/{week[..4]}/{week}-{person.Replace(" ", "")}-MealPlan.md";
    }

    /// <summary>
    /// The next free id in a (week, person) plan — one past the highest number its ids carry.
    /// </summary>
    public static string NextId(FoodBoard board, string week, string person)
    {
        var stem = $"mp-{week}-{person.Replace(" ", "")}-";
        var top = board.Week(week, person)
            .Select(e => e.EntryId.StartsWith(stem, StringComparison.Ordinal)
                && int.TryParse(e.EntryId[stem.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return stem + (top + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The position a person's next meal lands on.</summary>
    public static int NextPosition(FoodBoard board, string week, string person) =>
        board.Week(week, person).Select(e => e.Position + 1).DefaultIfEmpty(0).Max();

    // P I C K E R  -----------------------------------------------

    /// <summary>The meals of the most recent delivery, by title.</summary>
    public static IReadOnlySet<string> LastDelivery(FoodBoard board)
    {
        // Delivery dates are compared as ordinal strings, so this picks the latest only while
        // dates keep a sortable text form such as yyyy-MM-dd. Undated deliveries never win.
        var last = board.Deliveries.Where(d => d.DeliveryDate is not null)
            .MaxBy(d => d.DeliveryDate, StringComparer.Ordinal);
        if (last is null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A delivery without its own item list falls back to the meals selected in the orders it
        // names. An empty result gives an empty set, and then nothing sorts as delivered.
        return last.Items.Count > 0
            ? last.Items.Select(i => i.MealTitle).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : board.Orders.Where(o => last.OrderTitles.Contains(o.Title, StringComparer.OrdinalIgnoreCase))
                .SelectMany(o => o.Selections).SelectMany(s => s.Lines)
                .Select(l => l.MealTitle).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The picker's list. Left empty it gives every meal, ones delivered in the last cycle
    /// first, then by title. Typed it searches instead: prefix matches first, then
    /// substring, then fuzzy — every letter in order. Ties within a stage break the same
    /// way, delivered first.
    /// </summary>
    public static IReadOnlyList<PickerMeal> Picker(FoodBoard board, string typed)
    {
        var delivered = LastDelivery(board);
        var query = typed.Trim();
        if (query.Length == 0)
        {
            return board.Meals.OrderBy(m => !delivered.Contains(m.Title) ? 1 : 0)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(m => new PickerMeal(m, delivered.Contains(m.Title))).ToList();
        }
        return board.Meals.Select(m => (Meal: m, Stage: Match(m.Title, query)))
            .Where(x => x.Stage < 3)
            .OrderBy(x => x.Stage)
            .ThenBy(x => !delivered.Contains(x.Meal.Title) ? 1 : 0)
            .ThenBy(x => x.Meal.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new PickerMeal(x.Meal, delivered.Contains(x.Meal.Title))).ToList();
    }

    /// <summary>
    /// The stage a title matches: 0 prefix, 1 substring, 2 every letter in order, 3 no match.
    /// </summary>
    static int Match(string title, string query)
    {
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        const System.Globalization.CompareOptions Fold =
            System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
        // Folding ignores case and diacritics, so "cafe" is a prefix of "Café". The prefix test
        // runs before the substring test because every prefix is also a substring.
        if (compare.IsPrefix(title, query, Fold)) return 0;
        if (compare.IndexOf(title, query, Fold) >= 0) return 1;

        // The fuzzy stage needs each query letter to appear after the previous letter's hit. For
        // "pst" against "Pasta", p is found at 0, s at 2 and t at 3, so it matches. Whitespace in
        // the query is skipped, so "pa st" still matches.
        var from = 0;
        foreach (var needle in query.Where(c => !char.IsWhiteSpace(c)))
        {
            var at = compare.IndexOf(title, needle.ToString(), from, Fold);
            if (at < 0) return 3;
            from = at + 1;
        }
        return 2;
    }

    /// <summary>
    /// The first uneaten row of this meal planned on <paramref name="date"/> for this
    /// person, or null.
    /// </summary>
    public static MealEntry? Planned(FoodBoard board, string mealTitle, DateOnly date, string person)
    {
        return board.Week(WeekOf(date), person)
            .Where(e => e.Day == DayOf(date) && e.Eaten != true
                && string.Equals(e.MealTitle, mealTitle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Position).FirstOrDefault();
    }

    /// <summary>Everyone planning: the most recent week first, then most entries, then by name.</summary>
    public static IReadOnlyList<string> People(FoodBoard board)
    {
        return board.Entries
            .GroupBy(e => e.PersonTitle, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Max(e => e.Week), StringComparer.Ordinal)
            .ThenByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.Key).ToList();
    }

    /// <summary>
    /// Everyone to choose from: planning people first, then <paramref name="others"/> not
    /// already among them, by name.
    /// </summary>
    public static IReadOnlyList<string> People(FoodBoard board, IEnumerable<string> others)
    {
        var planning = People(board);
        // Names that are empty or already planning are left out, ignoring case. Planning people
        // keep their recency order ahead of the others.
        return [.. planning, .. others.Where(o => o.Length > 0 && !planning.Contains(o, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)];
    }
}
