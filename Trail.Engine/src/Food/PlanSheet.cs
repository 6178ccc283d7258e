namespace Trail.Engine.Food;



/// <summary>One day of a plan: the meals seated on it.</summary>
public sealed record PlanDay(string Day, string Date, IReadOnlyList<MealEntry> Entries);



/// <summary>A weekly plan: the week's days, and the queue of meals due past the end.</summary>
public sealed record PlanWeek(string Week, string PersonTitle, IReadOnlyList<PlanDay> Days, IReadOnlyList<MealEntry> Queue)
{
    /// <summary>How many seats the whole week holds, queue included.</summary>
    public int Count => Days.Sum(d => d.Entries.Count) + Queue.Count;
}
