/*
 * Holds one meal slot for a person as an immutable record, so changes are made as copies with
 * `with`. Equality compares every property value.
 */
namespace Trail.Engine.Food;

public sealed record MealEntry
{
    public string Path { get; init; } = "";
    public required string Week { get; init; }
    public required string PersonTitle { get; init; }
    public string? MealTitle { get; init; }
    public string? Label { get; init; }
    public required string Day { get; init; }
    public required string Slot { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? Eaten { get; init; }
    public int? Rating { get; init; }
    public string? Time { get; init; }
    public string? Note { get; init; }
    public bool Leftovers { get; init; }
    public string EntryId { get; init; } = "";
    public int Position { get; init; }
    public string PlanPath { get; init; } = "";
}
