using Trail.Engine.Calendar;

namespace TrailApp.ViewModels;

/// One preview line: the parsed event with its status word, its date, its
/// text, and whether it is added.
public record ImportPreviewLine(ImportLine Line, string Status, string When,
    string Text, bool Adds);
