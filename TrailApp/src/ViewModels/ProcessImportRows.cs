using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Processes;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// A storage place to match against, named for display.
/// </summary>
public sealed record PlaceChoice(string Label, StoragePlace Place)
{
    /// <summary>
    /// Lists and combo boxes show the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One revision place with its chosen storage-place match.</summary>
public sealed partial class BookPlaceRow : ObservableObject
{
    public BookPlaceRow(BookPlace place, int uses, IReadOnlyList<PlaceChoice> choices, int chosen)
    {
        Place = place;
        Uses = uses;
        Choices = choices;
        this.chosen = chosen;
    }

    public BookPlace Place { get; }

    public string Name => Place.Name;

    public string Folder => Place.Folder;

    public int Uses { get; }

    /// <summary>
    /// An empty folder shows the noFolder text instead.
    /// </summary>
    public string Detail => Loc.T("processes.import.placeDetail",
        Folder.Length > 0 ? Folder : Loc.T("processes.import.noFolder"), Loc.T("processes.import.uses", Uses));

    public IReadOnlyList<PlaceChoice> Choices { get; }

    /// <summary>
    /// The generated Chosen property raises change notifications; Choice is computed and is not
    /// re-announced by this class.
    /// </summary>
    [ObservableProperty] private int chosen;

    /// <summary>
    /// Clamps the index so a stale or out-of-range Chosen still picks a choice, e.g. -1 gives the
    /// first and 7 of 3 gives the last. An empty Choices list still throws.
    /// </summary>
    public PlaceChoice Choice => Choices[Math.Clamp(Chosen, 0, Choices.Count - 1)];
}

/// <summary>An unplaced file, with how often it recurs.</summary>
public sealed record UnplacedRow(string Path, int Uses);
