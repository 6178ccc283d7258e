using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Processes;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One place on the Places page: its name, what it is, where its folder is on this computer, and how
/// many computers use it.</summary>
public sealed partial class PlaceRow : ObservableObject
{
    public PlaceRow(StoragePlace place, string own, int uses)
    {
        Place = place;
        OwnFolder = own;
        Uses = uses;
        // Until Show runs, the row reads as not yet checked.
        state = Loc.T("storage.unchecked");
        Devices = [];
    }

    public StoragePlace Place { get; }
    public string Name => Place.Name;
    public string Kind => Loc.T($"storage.kind.{Place.Kind}");
    public string CompanyFolder => Place.Folder.Length > 0 ? Place.Folder : Loc.T("storage.noFolder");
    public string OwnFolder { get; }
    public bool HasOwnFolder => OwnFolder.Length > 0;
    /// <summary>
    /// This computer's own folder wins when set; otherwise the shared folder with surrounding
    /// spaces removed, which may still be empty.
    /// </summary>
    public string Used => HasOwnFolder ? OwnFolder : Place.Folder.Trim();
    public string UsedText => Used.Length > 0 ? Used : Loc.T("storage.noFolder");
    public string UsesText => Loc.T("storage.uses", Uses);
    public int Uses { get; }
    [ObservableProperty] private string state;
    [ObservableProperty] private bool isOk;
    [ObservableProperty] private bool isBad;
    public ObservableCollection<PlaceDeviceRow> Devices { get; }

    /// <summary>What this computer found out: whether there is a folder, and whether it is set up.</summary>
    public void Show(PlaceCheck check)
    {
        // A place counts as good only when it is set and its state is Found; every other case,
        // including a set place in any other state, marks the row bad.
        IsOk = !check.NotSet && check.State == PlaceState.Found;
        // IsOk and IsBad are always opposites once a check has been shown, and both stay false
        // until then.
        IsBad = !IsOk;
        State = PlacesViewModel.StateText(check);
    }
}

/// <summary>One computer's folder for a place, as the row shows it.</summary>
public sealed record PlaceDeviceRow(string Device, string Path, string State, string When, bool IsBad);
