using Trail.Data;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>A business as a listbox shows it: its name, a label and a short summary.</summary>
public sealed record BusinessListChoice(string Name, string Label, string Summary);
