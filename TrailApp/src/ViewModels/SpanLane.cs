namespace TrailApp.ViewModels;

/// <summary>
/// One horizontal track of event bars. The bars in a lane never
/// overlap, so they sit on a single full-width grid row.
/// </summary>
public record SpanLane(IReadOnlyList<SpanBarView> Bars);
