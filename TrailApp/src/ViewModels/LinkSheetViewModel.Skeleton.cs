/*
 * Holds the bindable state for a sheet that edits a link. ProcessesViewModel gets an open flag,
 * the sheet's view model and a save command. LinkSheetViewModel gets three mode flags, each with a
 * command to show that mode, plus a place picker, a folder browser with crumbs and a note, path
 * and URL fields, and an app module and target picker. Fields marked ObservableProperty get
 * generated public properties that raise change notification. Every command property builds a new
 * command around a method of its class each time it is read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Localization;
using Trail.Data.Repositories;
using Trail.Engine.Processes;
using Trail.Ui.Avalonia.Localization;

namespace TrailApp.ViewModels;

public partial class ProcessesViewModel
{
    private bool isLinkSheetOpen;

    public bool IsLinkSheetOpen
    {
        get => isLinkSheetOpen;
        // SetProperty raises PropertyChanged only when the value actually changes, and the private
        // setter means only ProcessesViewModel can open or close the sheet.
        private set => SetProperty(ref isLinkSheetOpen, value);
    }

    /// <summary>
    /// The toolkit generates a public LinkSheet property from this field, and the field starts as
    /// null.
    /// </summary>
    [ObservableProperty]
    private LinkSheetViewModel? linkSheet;

    /// <summary>
    /// The expression body makes a fresh AsyncRelayCommand around SaveLinkAsync on every read.
    /// </summary>
    public IAsyncRelayCommand SaveLinkCommand => new AsyncRelayCommand(SaveLinkAsync);
}

public partial class LinkSheetViewModel : ObservableObject
{
    public string Heading => "";
    public string Counter => "";

    private bool isDocument;

    public bool IsDocument
    {
        get => isDocument;
        private set => SetProperty(ref isDocument, value);
    }

    public IRelayCommand ShowDocumentCommand => new RelayCommand(ShowDocument);

    [ObservableProperty]
    private bool isWeb;

    public IRelayCommand ShowWebCommand => new RelayCommand(ShowWeb);

    [ObservableProperty]
    private bool isApp;

    public IRelayCommand ShowAppCommand => new RelayCommand(ShowApp);

    /// <summary>
    /// False both when Places is null and when it is empty, so one check covers both cases.
    /// </summary>
    public bool HasPlaces
        => Places is { Count: > 0 };

    public ObservableCollection<PlaceOption>? Places { get; private set; }

    [ObservableProperty]
    private int placeIndex;

    public IAsyncRelayCommand UpCommand => new AsyncRelayCommand(GoUpAsync);

    private bool canGoUp;

    public bool CanGoUp
    {
        get => canGoUp;
        private set => SetProperty(ref canGoUp, value);
    }

    private string crumbs = "";

    public string Crumbs
    {
        get => crumbs;
        private set => SetProperty(ref crumbs, value);
    }

    [ObservableProperty]
    private bool isListing;

    [ObservableProperty]
    private string? browseNote;

    /// <summary>
    /// True only when the note has a non-whitespace character, so null, empty and blank notes all
    /// give false.
    /// </summary>
    public bool HasBrowseNote
        => !string.IsNullOrWhiteSpace(BrowseNote);

    public ObservableCollection<BrowserRow> Entries { get; } = new();

    /// <summary>
    /// The generic command passes the bound BrowserRow parameter to PickAsync.
    /// </summary>
    public IAsyncRelayCommand<BrowserRow> PickCommand => new AsyncRelayCommand<BrowserRow>(PickAsync);
    public IRelayCommand ChooseFolderCommand => new RelayCommand(ChooseFolder);

    [ObservableProperty]
    private string? formPath;

    [ObservableProperty]
    private string? formUrl;

    /// <summary>
    /// AppModules is created once and is never reassigned, so this check comes down to whether it
    /// has any items.
    /// </summary>
    public bool HasAppModules
        => AppModules is { Count: > 0 };

    public ObservableCollection<AppModuleOption> AppModules { get; } = new();

    [ObservableProperty]
    private int moduleIndex;

    public bool ListsTargets { get; private set; }
    public string TargetsCaption { get; private set; } = "";

    [ObservableProperty]
    private string? appSearch;

    public IRelayCommand WholeModuleCommand => new RelayCommand(WholeModule);

    public ObservableCollection<AppTarget> AppChoices { get; } = new();

    /// <summary>
    /// Passes the bound AppTarget parameter to PickTarget.
    /// </summary>
    public IRelayCommand<AppTarget> PickTargetCommand => new RelayCommand<AppTarget>(PickTarget);
}
