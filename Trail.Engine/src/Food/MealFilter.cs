namespace Trail.Engine.Food;

/// <summary>
/// The finding surface for meals: a search plus narrowing filters and a sort.
/// </summary>
public sealed record MealFilter(
    string Search = "",
    string Diet = "",
    string Tag = "",
    bool FavoritesOnly = false,
    bool NeverEaten = false,
    MealSort Sort = MealSort.Title);
