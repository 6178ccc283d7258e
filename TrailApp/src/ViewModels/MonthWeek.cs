namespace TrailApp.ViewModels;

/// <summary>
/// One calendar week, the seven date cells and the event
/// lanes that run through it left to right.
/// </summary>
public record MonthWeek(
    IReadOnlyList<MonthCell> Cells,
    IReadOnlyList<SpanLane> Lanes);
