namespace Trail.Engine.Food;

/// A food record: its family, its path, and its JSON.
public sealed record FoodRecord(string Family, string Path, string Json);
