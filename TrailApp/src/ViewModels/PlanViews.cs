using System;
using System.Collections.Generic;
using System.Globalization;
using Trail.Data;
using Trail.Engine.Food;

namespace TrailApp.ViewModels;

using TrailApp.Localization;

/// <summary>
/// One day card in the meal-plan week view. Pure data — the view owns
/// its presentation (slot icons, star display, ordering).
/// </summary>
public sealed record PlanDayView(
    PlanDay Day, string Label, bool IsToday, IReadOnlyList<PlanEntryView> Entries)
{
    public bool IsEmpty => Entries.Count == 0;
}

/// <summary>One row of the "Make today's meals" pick list.</summary>
public sealed record PickRow(Meal Meal, bool Delivered)
{
    public string Title => Meal.Title;
}

/// <summary>
/// The people at the table, the contact lists, and for each person the
/// ids of the lists they belong to.
/// </summary>
public sealed record PlanPeople(
    IReadOnlyList<string> People,
    IReadOnlyList<ContactList> Lists,
    IReadOnlyDictionary<string, IReadOnlyList<Guid>> PersonLists)
{
    public static readonly PlanPeople Empty = new(
        Array.Empty<string>(), Array.Empty<ContactList>(),
        new Dictionary<string, IReadOnlyList<Guid>>());
}

/// <summary>
/// Presentation formatting shared by the screens that show a meal plan:
/// slot labels, star ratings, entry views and week labels.
/// </summary>
public static class PlanWords
{
    /// <summary>
    /// Unknown slot names map to an empty label.
    /// </summary>
    public static string Slot(string slot) => slot switch
    {
        "breakfast" => Loc.T("food.slot.breakfast"),
        "lunch" => Loc.T("food.slot.lunch"),
        "dinner" => Loc.T("food.slot.dinner"),
        "snack" => Loc.T("food.slot.snack"),
        _ => "",
    };

    /// <summary>
    /// Ratings outside 1–5, or null, show no stars rather than throwing; 3 gives "★★★☆☆".
    /// </summary>
    public static string Stars(int? rating) =>
        (rating is >= 1 and <= 5) ? new string('★', rating.Value) + new string('☆', 5 - rating.Value) : "";

    /// <summary>
    /// Title falls back from meal title to label to empty; only an explicit true counts as eaten.
    /// </summary>
    public static PlanEntryView View(MealEntry e) => new(
        e, e.MealTitle ?? e.Label ?? "", Slot(e.Slot), e.Eaten == true,
        Stars(e.Rating), e.Leftovers);

    /// <summary>
    /// Builds the week label from an ISO-style week key; the last two characters are the week
    /// number with any leading zero dropped, so "…-W07" reads "7". A key FoodPlan.Monday cannot
    /// parse is shown unchanged.
    /// </summary>
    public static string Week(string week)
    {
        var m = FoodPlan.Monday(week);
        if (m is null) return week;
        // The week runs Monday to Sunday, so Sunday's year is the label's year; a week spanning
        // New Year is labelled with the new year.
        var sun = m.Value.AddDays(6);
        return Loc.T("food.weekLabel",
            week[^2..].TrimStart('0'),
            Formats.DayMonth(m.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            Formats.DayMonth(sun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            sun.Year.ToString(CultureInfo.InvariantCulture));   // "{3}" — never grouped
    }
}
