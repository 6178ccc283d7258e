using SkiaSharp;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// One line's worth of points plotted over the shared period, with the index of the care-partner ink it is drawn in.
/// </summary>
/// <param name="Name">The legend name the line carries — a care partner's name — so the renderer labels it directly.</param>
/// <param name="Ink">The index of the line ink, clamped to the available inks by the renderer.</param>
/// <param name="Points">The points in time order, each an x fraction in [0,1] of the period and a value.</param>
public sealed record HealthReportLine(string Name, int Ink, IReadOnlyList<(double Fraction, double Value)> Points);

/// <summary>
/// One line-chart slice — a numeric field across the period. The y axis spans every line's values and the marks
/// together, so the lines stay comparable. When there are no values nothing is drawn.
/// </summary>
/// <param name="Lines">One line per care partner who reported values.</param>
/// <param name="Marks">Y values of reference marks drawn lightly across the plot — for example a target level; empty marks none.</param>
/// <param name="FirstLabel">The x-axis label at the chart's left.</param>
/// <param name="LastLabel">The x-axis label at the chart's right.</param>
public sealed record HealthReportChart(IReadOnlyList<HealthReportLine> Lines, IReadOnlyList<double> Marks,
    string FirstLabel, string LastLabel);

/// <summary>
/// A summary table. An item's first cell reads in full — the rows are named things — and the remaining
/// columns are right aligned.
/// </summary>
/// <param name="Head">The column heads, the first one the items are named under.</param>
/// <param name="Rows">The rows.</param>
public sealed record HealthReportTable(IReadOnlyList<string> Head, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// A rounded-card section: a title, zero or more plain lines, then any chart or table.
/// </summary>
/// <param name="Title">The section title.</param>
/// <param name="Lines">The plain lines.</param>
/// <param name="Chart">The chart, or null when there is none.</param>
/// <param name="Table">The table, or null when there is none.</param>
public sealed record HealthReportSection(string Title, IReadOnlyList<string> Lines, HealthReportChart? Chart = null,
    HealthReportTable? Table = null);

/// <summary>
/// The shareable health report: who it is for, the small facts under the title, its sections and a closing line.
/// </summary>
/// <param name="Title">The sheet title — whom it is about.</param>
/// <param name="Meta">The small facts under the title.</param>
/// <param name="Sections">The sections, in order.</param>
/// <param name="Footer">The closing line.</param>
public sealed record HealthReportSheet(string Title, IReadOnlyList<string> Meta,
    IReadOnlyList<HealthReportSection> Sections, string Footer);
