namespace Trail.Engine.Travel;

/// <summary>
/// A named alternative with an optional cost.
/// </summary>
public record TripVariant
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Null means no cost was given, which is distinct from a cost of zero.
    /// </summary>
    public decimal? Cost { get; init; }
    public string? Currency { get; init; }
    public CostUnit CostUnit { get; init; }
    public bool Chosen { get; init; }
}
