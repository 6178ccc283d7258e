/*
 * Holds one food-section meal as an immutable record of optional details, nutrition figures,
 * eating history and notes. It also fixes the lowercase names of meal slots and weekdays as
 * constants and ordered lists. Instances are built with object initializers and changed by copying
 * with `with` expressions.
 */
using System.Collections.Generic;

namespace Trail.Engine.Food;

/// <summary>Food-section model.</summary>
public sealed record Meal
{
    public string Path { get; init; } = "";
    /// <summary>
    /// The only required member, so every object initializer must set Title; all other members may
    /// stay unset.
    /// </summary>
    public required string Title { get; init; }
    public string? Image { get; init; }
    public string? Description { get; init; }
    public decimal? Servings { get; init; }
    public string? ServingSize { get; init; }
    public decimal? ReheatTime { get; init; }
    public string? ReheatTemp { get; init; }
    public string? ReheatAppliance { get; init; }
    public string? SupplierTitle { get; init; }
    public string? Line { get; init; }
    public decimal? Price { get; init; }
    public string? PriceCurrency { get; init; }
    /// <summary>
    /// Unset lists default to empty rather than null. Record equality compares these lists by
    /// reference, so two meals holding equal but separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> Diet { get; init; } = [];
    public IReadOnlyList<string> Allergens { get; init; } = [];
    public IReadOnlyList<string> Ingredients { get; init; } = [];
    public IReadOnlyList<string> Tags { get; init; } = [];
    public decimal? CaloriesPer100g { get; init; }
    public decimal? KjPer100g { get; init; }
    public IReadOnlyList<Nutrient> Macronutrients { get; init; } = [];
    public IReadOnlyList<Nutrient> Micronutrients { get; init; } = [];
    public decimal? Calories { get; init; }
    public decimal? Kj { get; init; }
    public decimal? Protein { get; init; }
    public decimal? Fat { get; init; }
    public decimal? Carbs { get; init; }
    public bool Favorite { get; init; }
    public string? LastEaten { get; init; }
    public int? EatenCount { get; init; }
    public IReadOnlyList<Reheat> Reheating { get; init; } = [];
    public string? Notes { get; init; }
    public IReadOnlyList<NoteSection> Sections { get; init; } = [];
    public string? Created { get; init; }
    public string? Modified { get; init; }
}

public static class MealSlots
{
    public const string Breakfast = "breakfast";
    public const string Lunch = "lunch";
    public const string Dinner = "dinner";
    public const string Snack = "snack";
    /// <summary>
    /// Ordered breakfast, lunch, dinner, snack, and built from the constants above so the names
    /// stay in step.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Breakfast, Lunch, Dinner, Snack];
}

public static class Weekdays
{
    /// <summary>
    /// Lowercase names, Monday first through Sunday.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        ["monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday"];
}
