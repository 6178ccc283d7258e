using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace TrailApp.ViewModels;

/// <summary>
/// One tranche within a bar column. <b>Summing</b> segments stack into their
/// year's one bar; <b>grouping</b> segments mark where a run of one colour
/// starts and ends — a startup's handful of months, one salary, one family.
/// </summary>
public sealed record SegmentView(
  string Series, string ColorKey, double Height, int Count,
  IReadOnlyList<Guid> Uids)
{
  /// <summary>A number over a sliver stops being informative — and unreadable.</summary>
  public bool ShowsCount => Height >= 16;
}
