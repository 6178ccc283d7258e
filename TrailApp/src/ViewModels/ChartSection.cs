/*
 * Groups chart rows under a section name with a total that is already formatted as text.
 */
using System.Collections.Generic;

namespace TrailApp.ViewModels;

public record ChartSection(string Name, string Total, IReadOnlyList<ChartRow> Rows);
