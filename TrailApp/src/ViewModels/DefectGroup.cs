using System.Collections.Generic;

namespace TrailApp.ViewModels;

/// <summary>A grouped status section.</summary>
public sealed record DefectGroup(string Status, string Label, IReadOnlyList<DefectRow> Rows);
