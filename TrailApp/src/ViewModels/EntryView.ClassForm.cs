/*
 * Adds EntryView display members: a colour flag, a progress marker (empty without Mark) and three
 * settable strings.
 */
using System;

namespace TrailApp.ViewModels;
public partial class EntryView
{
    public bool HasColor => ColorBrush is not null;
    public string Marker => Mark is null ? "" : progress_label(Mark.Progress);
    public string Text { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Attendance { get; set; } = "";
};
