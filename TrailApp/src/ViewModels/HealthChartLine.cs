using System.Collections.Generic;

namespace TrailApp.ViewModels;

// One drawn line: a name, a brush and its points.
public sealed record HealthChartLine(string Name, string Brush, IReadOnlyList<HealthChartPoint> Points);
