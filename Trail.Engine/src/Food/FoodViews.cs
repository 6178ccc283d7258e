using System.Globalization;
using System.Text.RegularExpressions;
using Trail.Engine;

namespace Trail.Engine.Food;

/// <summary>The pure reads a feature's pages are drawn from, so the rule a
/// number or a name is chosen by is one sentence here and not one per
/// view.</summary>
public static partial class FoodViews
{
    /// <summary>Every appliance the dropdown offers, in the order the
    /// Reheating panel lists them.</summary>
    public static readonly IReadOnlyList<Appliance> Appliances =
    [
        new Appliance("microwave", "Microwave", "Mikrowelle"),
        new Appliance("oven", "Oven", "Backofen"),
        new Appliance("steamer", "Steamer", "Dampfgarer"),
        new Appliance("skillet", "Skillet", "Bratpfanne"),
    ];

    /// <summary>The dropdown entry a free-typed appliance heading is one
    /// spelling of, matched without case against the id and both names;
    /// <c>null</c> when the heading is empty or one the dropdown has never
    /// heard of.</summary>
    public static Appliance? ApplianceOf(string? heading)
    {
        var name = (heading ?? "").Trim();
        return name.Length == 0 ? null : Appliances.FirstOrDefault(a =>
            string.Equals(a.Id, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.English, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.German, name, StringComparison.OrdinalIgnoreCase));
    }

    [GeneratedRegex(@"\{(temp|time)\}", RegexOptions.IgnoreCase)]
    private static partial Regex Token();

    /// <summary>One meal's reheating steps: first every appliance the meal's
    /// own steps name, then its front appliance's own figures as one more
    /// step when none of its own steps names that appliance, then every
    /// other appliance the supplier's library names. Each step is shown
    /// under the label of its dropdown entry, or under its heading as typed
    /// when the dropdown has never heard of it. Only the meal's own
    /// temperature and time fill a wording's <c>{temp}</c>/<c>{time}</c>
    /// tokens; a library wording whose tokens cannot all be filled drops
    /// its step.</summary>
    public static IReadOnlyList<ReheatStep> Reheating(Meal meal, CompanyTerms? supplier,
        Func<Appliance, string> label)
    {
        var own = meal.Reheating
            .Select(r => (
                Appliance: ApplianceOf(r.Appliance)?.Id ?? r.Appliance.Trim().ToLowerInvariant(),
                Named: ApplianceOf(r.Appliance) is { } found ? label(found) : r.Appliance,
                Step: r))
            .ToList();
        // The meal's front appliance with its own temperature and time is
        // one more own step, unless an own step already names that
        // appliance or neither figure is given.
        var front = ApplianceOf(meal.ReheatAppliance);
        if (front is not null && own.All(o => o.Appliance != front.Id)
            && (meal.ReheatTemp is not null || meal.ReheatTime is not null))
            own.Add((front.Id, label(front), new Reheat(
                Appliance: front.English,
                Temp: meal.ReheatTemp,
                Time: meal.ReheatTime is { } d ? d.ToString("0.##", CultureInfo.InvariantCulture) + " min" : null,
                Text: null)));
        var library = (supplier?.Reheating ?? Array.Empty<Reheat>())
            .Select(r => (
                Appliance: ApplianceOf(r.Appliance)?.Id ?? r.Appliance.Trim().ToLowerInvariant(),
                Named: ApplianceOf(r.Appliance) is { } found ? label(found) : r.Appliance,
                Step: r))
            .ToList();
        var steps = new List<ReheatStep>();
        foreach (var key in own.Select(o => o.Appliance).Concat(library.Select(l => l.Appliance)).Distinct())
        {
            var o = own.FirstOrDefault(p => p.Appliance == key);
            var l = library.FirstOrDefault(p => p.Appliance == key);
            var named = o.Named ?? l.Named;
            var appliance = ApplianceOf(key)?.Id;

            // Temperature and time come from the meal's own step alone.
            var temp = o.Step?.Temp;
            var time = o.Step?.Time;

            string? text;
            var wording = o.Step?.Text;
            if (wording is not null)
            {
                text = Fill(wording, temp, time) ?? wording;
            }
            else if (temp is not null || time is not null)
            {
                var joined = string.Join(" · ", new[] { temp, time }.OfType<string>());

                // The library's wording for this appliance carries the
                // meal's figures: filled in where it has tokens, followed
                // by them where it has none.
                var libraryWording = l.Step?.Text;
                text = libraryWording is null ? joined
                    : Token().IsMatch(libraryWording) ? Fill(libraryWording, temp, time)
                    : libraryWording + "\n" + joined;
            }
            else
            {
                // Without figures, a library wording with tokens drops the
                // step; only a wording that names no figure survives.
                var libraryWording = l.Step?.Text;
                text = libraryWording is not null && !Token().IsMatch(libraryWording) ? libraryWording : null;
            }
            if (text is not null)
                steps.Add(new ReheatStep(
                    appliance,
                    named,
                    text));
        }
        return steps;
    }

    /// <summary>Replaces each <c>{temp}</c>/<c>{time}</c> token with the
    /// given figure, or returns <c>null</c> when one of its tokens has
    /// none — a line is never printed half-filled.</summary>
    private static string? Fill(string wording, string? temp, string? time)
    {
        var missing = false;
        var filled = Token().Replace(wording, m =>
        {
            var value = m.Groups[1].Value.ToLowerInvariant() == "temp" ? temp : time;
            if (value is null) missing = true;
            return value ?? m.Value;
        });
        return missing ? null : filled;
    }

    /// <summary>The actual date a meal entry books against — the weekday its
    /// <c>day</c> names within the ISO week its <c>week</c> names
    /// (<c>yyyy-Www</c>), as <c>yyyy-MM-dd</c>; <c>null</c> when the week
    /// cannot be read, its number is out of range, or the day is not one of
    /// the known weekdays.</summary>
    public static string? DateOf(MealEntry entry)
    {
        var parts = entry.Week.Split("-W", StringSplitOptions.None);
        if (parts.Length != 2 || !int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var week))
            return null;
        var index = Weekdays.All.ToList().IndexOf(entry.Day);
        if (index < 0 || week < 1 || week > 53)
            return null;
        var day = DateOnly.FromDateTime(ISOWeek.ToDateTime(year, week, DayOfWeek.Monday)).AddDays(index);
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Every meal actually eaten, reduced to the record of each
    /// time, keyed by meal title without case. Only an entry that is eaten,
    /// names a meal and has a readable date enters at all — one with
    /// <see cref="MealEntry.Eaten"/> unset was only ever <i>planned</i>.</summary>
    public static IReadOnlyDictionary<string, EatingRecord> Eating(FoodBoard board) =>
        board.Entries
            .Where(e => e.Eaten == true && e.MealTitle is not null && DateOf(e) is not null)
            .GroupBy(e => e.MealTitle!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                // Date is a plain yyyy-MM-dd string — ordinal comparison already
                // sorts it chronologically, newest first.
                IReadOnlyList<Outing> outings =
                [
                    .. g
                        .Select(e => new Outing(DateOf(e)!, e.PersonTitle, e.Rating, e.Time, e.Note, e))
                        .OrderByDescending(o => o.Date, StringComparer.Ordinal)
                        .ThenByDescending(o => o.Time, StringComparer.Ordinal)
                ];
                return new EatingRecord(outings);
            }, StringComparer.OrdinalIgnoreCase);

    /// <summary>How many of the most recent consecutive ISO weeks had at
    /// least one outing, ending at whichever of this week and last week
    /// last had one (a family who ate last week but not yet this one should
    /// not have the run forgotten the minute the week turned over). Counted
    /// from the outings' own dates.</summary>
    public static int Streak(EatingRecord record, DateOnly today)
    {
        if (record is null || record.Count == 0) return 0;
        var weeks = record.Outings
            .Select(o => DateOnly.ParseExact(o.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Select(d => DateOnly.FromDateTime(
                ISOWeek.ToDateTime(ISOWeek.GetYear(d.ToDateTime(TimeOnly.MinValue)),
                    ISOWeek.GetWeekOfYear(d.ToDateTime(TimeOnly.MinValue)), DayOfWeek.Monday)))
            .ToHashSet();

        DateOnly ThisWeek(DateOnly d)
            => DateOnly.FromDateTime(ISOWeek.ToDateTime(ISOWeek.GetYear(d.ToDateTime(TimeOnly.MinValue)),
                ISOWeek.GetWeekOfYear(d.ToDateTime(TimeOnly.MinValue)), DayOfWeek.Monday));
        var from = ThisWeek(today);
        if (!weeks.Contains(from) && weeks.Contains(from.AddDays(-7))) from = from.AddDays(-7);
        if (!weeks.Contains(from)) return 0;

        var n = 0;
        for (; weeks.Contains(from); from = from.AddDays(-7)) n++;

        // A single week is no run yet, so it counts for nothing until
        // there are two.
        return n < 2 ? 0 : n;
    }

    /// <summary>The currency a meal's <see cref="Meal.Price"/> is read in —
    /// its own <see cref="Meal.PriceCurrency"/> when that names one,
    /// otherwise its supplier's own <see cref="CompanyTerms.Currency"/>,
    /// and only where neither names one the home currency — so one board
    /// can hold meals in more than one currency.</summary>
    public static string PriceCurrency(Meal meal, CompanyTerms? supplier, string home) =>
        meal.PriceCurrency ?? supplier?.Currency ?? home;

    /// <summary>The meals the gallery lists: those the filter lets through,
    /// in the filter's sort order, with the title breaking ties.</summary>
    public static IReadOnlyList<Meal> Gallery(FoodBoard board,
        IReadOnlyDictionary<string, EatingRecord> eating, MealFilter filter)
    {
        bool Matches(Meal m)
        {
            if (filter.Search.Trim() is { Length: > 0 } q
                && !m.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                && !(m.Description?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)) return false;
            if (filter.Diet.Length > 0 && !m.Diet.Contains(filter.Diet, StringComparer.OrdinalIgnoreCase)) return false;
            if (filter.Tag.Length > 0 && !m.Tags.Contains(filter.Tag, StringComparer.OrdinalIgnoreCase)) return false;
            if (filter.FavoritesOnly && !m.Favorite) return false;
            if (filter.NeverEaten && eating.ContainsKey(m.Title)) return false;
            return true;
        }

        EatingRecord? Record(Meal m) => eating.GetValueOrDefault(m.Title);
        var matching = board.Meals.Where(Matches);
        return filter.Sort switch
        {
            MealSort.Added => [.. matching.OrderByDescending(m => m.Created ?? "", StringComparer.Ordinal)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)],
            MealSort.Modified => [.. matching.OrderByDescending(m => m.Modified ?? "", StringComparer.Ordinal)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)],
            MealSort.LastEaten => [.. matching.OrderByDescending(m => Record(m)?.LastEaten ?? "", StringComparer.Ordinal)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)],
            MealSort.TimesEaten => [.. matching.OrderByDescending(m => Record(m)?.Count ?? 0)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)],
            _ => [.. matching.OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)],
        };
    }

    /// <summary>Whether a value worth filtering by has more than one thing
    /// to choose between — a chip list for a single-valued field offers
    /// nothing but clutter. One value is no choice, unless some meal leaves
    /// the field unsaid: filtering to that value then leaves those meals
    /// out.</summary>
    public static bool Narrows(IReadOnlyList<Meal> meals, Func<Meal, IReadOnlyList<string>> values) =>
        meals.SelectMany(values).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1
        || (meals.SelectMany(values).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            && meals.Any(m => values(m).Count == 0));

    /// <summary>The gram weight a serving (<see cref="Meal.ServingSize"/>)
    /// names — the number before a <c>g</c>, read case-insensitively and
    /// accepting a decimal comma as well as a point ("27 g", "150g",
    /// "0,5 g"), or the whole size when it is a bare number — or
    /// <c>null</c> where the size names no positive weight at all.</summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s*g\b", RegexOptions.IgnoreCase)]
    private static partial Regex Grams();

    public static decimal? ServingGrams(string? servingSize)
    {
        var size = (servingSize ?? "").Trim();
        if (size.Length == 0) return null;
        var m = Grams().Match(size);
        var number = (m.Success ? m.Groups[1].Value : size).Replace(',', '.');
        return decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && g > 0
            ? g : null;
    }

    /// <summary>One meal's per-portion figures (<see cref="PortionFigures"/>),
    /// each scaled from the meal's own per-100 g figure to the given grams —
    /// calories and kJ to whole numbers, protein, fat and carbohydrate to one
    /// decimal; every figure is <c>null</c> when no grams are given.</summary>
    public static PortionFigures Portion(decimal? caloriesPer100g, decimal? kjPer100g,
        IReadOnlyList<Nutrient> macronutrients, decimal? grams)
    {
        decimal? Scale(decimal? per100, int digits) =>
            per100 is not { } v || grams is not { } g ? null
                : Math.Round(v * g / 100m, digits, MidpointRounding.AwayFromZero);
        decimal? Macro(string id) => macronutrients
            .FirstOrDefault(n => string.Equals(NutrientId(n.Name), id, StringComparison.OrdinalIgnoreCase))?.Value;
        return grams is not { } gr ? new PortionFigures(null, null, null, null, null)
            : new PortionFigures(Scale(caloriesPer100g, 0), Scale(kjPer100g, 0),
                Scale(Macro("protein"), 1), Scale(Macro("fat"), 1), Scale(Macro("carbs"), 1));
    }

    /// <summary>One serving's figures: each is the meal's own per-100 g
    /// figure scaled to the serving's grams, <c>null</c> where the meal
    /// states none. Carried as decimals rather than pre-formatted strings
    /// so every read of a figure reuses exactly the same rounding.</summary>
    public sealed record PortionFigures(decimal? Calories, decimal? Kj,
        decimal? Protein, decimal? Fat, decimal? Carbs);

    /// <summary>The nutrients this book keeps its own words and unit for, in
    /// reading order, each <c>(id, english, deutsch, unit)</c>: the id is
    /// what the signed field names and what a lookup matches first; the
    /// English and German are the book's own spelling for each
    /// language.</summary>
    public static readonly IReadOnlyList<(string Id, string English, string German, string Unit)> KnownNutrients =
    [
        ("fat", "Fat", "Fett", "g"),
        ("saturatedFat", "of which saturates", "davon gesättigte Fettsäuren", "g"),
        ("carbs", "Carbohydrate", "Kohlenhydrate", "g"),
        ("sugar", "of which sugars", "davon Zucker", "g"),
        ("fibre", "Fibre", "Ballaststoffe", "g"),
        ("protein", "Protein", "Eiweiss", "g"),
        ("salt", "Salt", "Salz", "g"),
        ("sodium", "Sodium", "Natrium", "mg"),
        ("calcium", "Calcium", "Calcium", "mg"),
        ("iron", "Iron", "Eisen", "mg"),
        ("magnesium", "Magnesium", "Magnesium", "mg"),
        ("potassium", "Potassium", "Kalium", "mg"),
        ("zinc", "Zinc", "Zink", "mg"),
        ("vitaminA", "Vitamin A", "Vitamin A", "µg"),
        ("vitaminC", "Vitamin C", "Vitamin C", "mg"),
        ("vitaminD", "Vitamin D", "Vitamin D", "µg"),
        ("vitaminE", "Vitamin E", "Vitamin E", "mg"),
        ("vitaminB12", "Vitamin B12", "Vitamin B12", "µg"),
        ("cholesterol", "Cholesterol", "Cholesterin", "mg")
    ];

    /// <summary>The id of the nutrient a typed name stands for, matched
    /// without case against the id and both names — the trimmed name itself
    /// where the known list has nothing on it.</summary>
    public static string NutrientId(string typed)
    {
        var name = typed.Trim();
        return KnownNutrients
            .FirstOrDefault(n => string.Equals(n.Id, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.English, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.German, name, StringComparison.OrdinalIgnoreCase)).Id
            ?? name;
    }

    /// <summary>The name one known nutrient is shown under — its German
    /// spelling on a German page, its English one otherwise — falling back
    /// to the given name itself where the known list has nothing on it, so
    /// a page can always say <i>something</i> about any typed name.</summary>
    public static string NutrientLabel(string id, bool german) => KnownNutrients
        .FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(n.English, id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(n.German, id, StringComparison.OrdinalIgnoreCase)) is { Id: not null } known
        ? german ? known.German : known.English
        : id;

    /// <summary>Whether a nutrient shows indented under the one it is part
    /// of ("saturates" and "sugars" — parts of fat and carbohydrate) —
    /// keyed off the <see cref="NutrientId"/> of whatever was asked after,
    /// since the name a row shows under is whatever that meal's own
    /// statement used.</summary>
    public static bool IsPartOf(string name)
    {
        return NutrientId(name) is "saturatedFat" or "sugar";
    }
}
