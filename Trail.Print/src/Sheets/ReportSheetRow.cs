/*
 * Declares one immutable positional record holding a report row's label, texts, depth and flags.
 */
namespace Trail.Print.Sheets;

public sealed record ReportSheetRow(
    bool IsGroup, string Label, int Depth,
    string Detail, string Amount, bool Negative, bool Outside);
