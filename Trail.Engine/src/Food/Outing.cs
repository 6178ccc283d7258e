namespace Trail.Engine.Food;

/// <summary>
/// One outing: a (person, time) pair with the date, an optional rating, a note
/// and the meal entry it refers to.
/// </summary>
public sealed record Outing(string Date, string PersonTitle, int? Rating, string Time, string Note, MealEntry Entry);
