namespace Trail.Print.Sheets;

/// <summary>One line of the trend chart: its name, its ink (an index), and its points.</summary>
public sealed record HealthReportLine(string Name, int Ink,
    IReadOnlyList<(double Day, double Value)> Points);

/// <summary>
/// A trend chart: its lines, its marks, and the labels at its first and last points.
/// </summary>
public sealed record HealthReportChart(IReadOnlyList<HealthReportLine> Lines,
    IReadOnlyList<double> Marks, string FirstLabel, string LastLabel);
