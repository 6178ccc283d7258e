using Trail.Engine.Processes;

namespace TrailApp.ViewModels;

/// <summary>One entry of the group sheet's template list: the readable title and the template behind
/// it. The Avalonia dropdown draws ComboBoxItem content through ToString, so the entry shows the
/// title alone.</summary>
public sealed record TemplateSource(string Title, GroupTemplate Template)
{
    /// <summary>The readable title alone.</summary>
    public override string ToString() => Title;
}
