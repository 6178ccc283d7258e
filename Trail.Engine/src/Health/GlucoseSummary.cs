namespace Trail.Engine.Health;

// Blood sugar over a span, with a figure for each When tag.
public sealed record GlucoseSummary(
    int Count,
    decimal Average,
    decimal Lowest,
    decimal Highest,
    IReadOnlyDictionary<string, decimal> ByWhen);
