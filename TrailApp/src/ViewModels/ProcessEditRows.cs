namespace TrailApp.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Processes;
using Trail.Ui;
using TrailApp.Localization;

/// <summary>
/// One group row in the edit list; IsFirst and IsLast come from its position, so rows are rebuilt
/// when the order changes.
/// </summary>
public sealed record EditGroupRow(Guid Uid, string Title, IReadOnlyList<EditProcessRow> Processes, bool IsFirst, bool IsLast)
{
    public bool CanMoveUp => !IsFirst;

    public bool CanMoveDown => !IsLast;

    /// <summary>True when the group has a real id (not the empty one).</summary>
    public bool IsReal => Uid != Guid.Empty;
}

public sealed record EditProcessRow(Guid Uid, string Title, int Steps, bool Hidden, bool IsFirst, bool IsLast)
{
    /// <summary>
    /// Hidden processes use a separate text, which still gets the step count as its argument.
    /// </summary>
    public string Meta => Hidden ? Loc.T("processes.edit.hiddenMeta", Steps) : Loc.T("processes.edit.stepsMeta", Steps);

    public bool CanMoveUp => !IsFirst;

    public bool CanMoveDown => !IsLast;
}

/// <summary>One step tile on the step-title page.</summary>
public sealed partial class StepRow(Guid? uid, string title, int links) : ObservableObject
{
    public Guid? Uid { get; } = uid;

    public int Links { get; } = links;

    [ObservableProperty]
    public partial string Title { get; set; } = title;

    [ObservableProperty]
    public partial int Number { get; set; }
}

/// <summary>One Where column: a place and the folder under it (empty = not set).</summary>
public sealed record PlaceOption(StoragePlace Place, string Folder)
{
    /// <summary>
    /// An empty folder shows the place name inside the "not set" hint instead of the plain name.
    /// </summary>
    public string Label => Folder.Length > 0 ? Place.Name : Loc.T("processes.link.placeNotSet", Place.Name);

    /// <summary>
    /// Lists that render items by ToString show the label.
    /// </summary>
    public override string ToString() => this.Label;
}

/// <summary>One What entry in the add/edit-link popup.</summary>
public sealed record AppModuleOption(Module Module)
{
    public string Label => ModuleNames.Of(this.Module);

    public override string ToString() => this.Label;
}
