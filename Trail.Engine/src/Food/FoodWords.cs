namespace Trail.Engine.Food;

/// <summary>What the order list sorts by.</summary>
public enum OrderSort
{
    OrderDate,
    DeliveryDate,
    Supplier,
    Total,
}

/// <summary>What the meal list sorts by.</summary>
public enum MealSort
{
    Title,
    Added,
    Modified,
    LastEaten,
    TimesEaten,
}

/// <summary>The part of the day a meal was eaten in.</summary>
public enum DayPart
{
    Morning,
    Day,
    Evening,
}
