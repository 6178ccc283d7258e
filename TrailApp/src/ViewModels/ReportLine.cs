/*
 * One display line of a report; Indent gives 16 units per level, so Level 2 gets a left margin of
 * 32.
 */
using Avalonia;

namespace TrailApp.ViewModels;

public record ReportLine(ReportLineKind Kind, int Level, string Label,
    string Amount, bool IsNegative, string Note = "")
{
    public Thickness Indent => new(Level * 16, 0, 0, 0);

    public bool IsGroup => Kind == ReportLineKind.Group;

    public bool IsTotal => Kind == ReportLineKind.Total;

    public bool IsAccount => Kind == ReportLineKind.Account;
}
