using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Engine.Plan;
using ProcessData = Trail.Engine.Processes.ProcessData;
using LinkSide = Trail.Engine.Processes.LinkSide;
using StoragePlace = Trail.Engine.Processes.StoragePlace;
using ProcessLink = Trail.Engine.Processes.ProcessLink;
using ProcessRules = Trail.Engine.Processes.ProcessRules;

namespace TrailApp.ViewModels;

/// <summary>
/// The source/destination sheet. A saved one (and a branch of a Choice card) edits a
/// <see cref="LinkItem"/>; a row field is the same sheet carrying its step; a quick one just
/// makes another link.
/// </summary>
public sealed partial class LinkSheetViewModel : ObservableObject
{
	// The most targets the list shows at once; the rest are only counted until a search
	// narrows them.
	public const int MostListed = 50;

	private readonly FolderBrowser _browser;
	private readonly IReadOnlyDictionary<Guid, string> _own;
	private readonly IAppTargets? _app;
	private CancellationTokenSource? _listing;
	// The app's whole-target library the pane lets one be chosen from; cleared whenever the
	// section it is for changes.
	private IReadOnlyList<AppTarget> _appAll = Array.Empty<AppTarget>();

	public LinkSheetViewModel(FolderBrowser browser, ProcessData data,
		IReadOnlyDictionary<Guid, string> own, StepColumn? step, LinkSide side,
		LinkItem? editing, int held, int limit, IAppTargets? app = null)
	{
		_browser = browser;
		_own = own;
		_app = app;
		foreach (var module in app?.Modules ?? Array.Empty<Module>())
			AppModules.Add(new AppModuleOption(module));
		Step = step;
		Side = side;
		Editing = editing;

		Counter = Loc.T("processes.link.counter", held, limit);
		Heading = step is null
			? Loc.T("processes.quick.title")
			: Loc.T(side == LinkSide.Input ? "processes.link.inputOf" : "processes.link.outputOf",
				step.Title);

		// Sorted by current-culture name, ignoring case, so index 0 is the first name
		// alphabetically.
		foreach (var place in data.Places.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
			Places.Add(new PlaceOption(place, ProcessRules.FolderOf(place, own)));

		// A saved application link opens the pane on its module and, where it names
		// one, its target.
		var inApp = editing?.Link;
		if (inApp is { IsApp: true })
		{
			IsApp = true;
			FormTitle = inApp.Title;
			Hidden = inApp.Hidden;
			var parsed = AppLink.Parse(inApp.Url.Trim());
			if (parsed is not null && AppTargets.ModuleOf(parsed) is { } module)
			{
				// A module away from the whole-app set keeps its own choice rather than
				// snapping to another.
				if (AppModules.All(m => m.Module != module))
					AppModules.Add(new AppModuleOption(module));
				// Setting the index runs OnModuleIndexChanged, which loads this module's library,
				// clears ChosenTarget and suggests a title. So the saved target must be chosen
				// after this line, and the lookup below can find it in the freshly loaded _appAll.
				ModuleIndex = AppModules.ToList().FindIndex(m => m.Module == module);
				if (parsed.Kind != AppLinkKind.Module)
					ChosenTarget = _appAll.FirstOrDefault(t => t.Url == inApp.Url.Trim())
						?? new AppTarget(inApp.Url.Trim(), inApp.Title);
			}
			// The saved title counts as the person's own.
			_autoTitle = "";
			// Triggers OnPlaceIndexChanged, which resets the browse path and starts a listing.
			// This keeps the place list ready if the person switches to a document.
			if (Places.Count > 0) PlaceIndex = 0;
			return;
		}

		// A saved link fills the form with what it holds.
		var link = editing?.Link;
		if (link is not null)
		{
			IsWeb = link.IsWeb;
			FormUrl = link.Url;
			FormPath = link.Path;
			FormTitle = link.Title;
			_autoTitle = "";
			Hidden = link.Hidden;
			// A folder link opens at that folder; a file's browser opens at its parent.
			var folder = link.Path.Contains('/')
				? link.Path[..link.Path.LastIndexOf('/')] : "";
			BrowsePath = LinkItem.IconOf(link) == LinkIcon.Folder ? link.Path : folder;
			// BrowsePath is set first so the change handler keeps it for the link's own place. If
			// the place no longer exists, the index stays -1, no change fires and nothing is
			// listed.
			PlaceIndex = Places.ToList().FindIndex(p => p.Place.Uid == link.Place);
			return;
		}
		// A new or quick link starts on the first place, alphabetically, and the change handler
		// lists its folder.
		if (Places.Count > 0) PlaceIndex = 0;
	}

	public StepColumn? Step { get; }

	public LinkSide Side { get; }

	public LinkItem? Editing { get; }

	public bool IsNew => Editing is null;

	public bool IsQuick => Step is null;

	// Hiding is offered only for a saved link of a step, not for a new or a quick one.
	public bool CanHide => !IsQuick && !IsNew;

	public string Heading { get; }

	public string Counter { get; }

	public bool HasPlaces => Places.Count > 0;

	public ObservableCollection<PlaceOption> Places { get; } = new();

	[NotAnEdit]
	public ObservableCollection<BrowserRow> Entries { get; } = new();

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDocument), nameof(SavedAs))]
	private bool _isWeb;

	// An identity, one app rather than a place or a web address.
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDocument), nameof(SavedAs))]
	private bool _isApp;

	public bool IsDocument => !IsWeb && !IsApp;

	public ObservableCollection<AppModuleOption> AppModules { get; } = new();

	public bool HasAppModules => AppModules.Count > 0;

	// The module an application card takes - a set address or choose at open - and the app's
	// whole-target library for the one of them that has one: a trip, or a person.
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AppModule), nameof(ListsTargets), nameof(SavedAs), nameof(TargetsCaption))]
	private int _moduleIndex = -1;

	/// <summary>
	/// -1 (the initial value) or any index outside the list means no module.
	/// </summary>
	public Module? AppModule => ModuleIndex >= 0 && ModuleIndex < AppModules.Count
		? AppModules[ModuleIndex].Module : null;

	public bool ListsTargets => AppModule is Module.Trips or Module.People;

	/// <summary>A trip library and a person library are the pane's two whole-target sections;
	/// each calls a target by the caption its module uses.</summary>
	public string TargetsCaption => AppModule == Module.People
		? Loc.T("processes.link.person") : Loc.T("processes.link.trip");

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(SavedAs), nameof(HasChosenTarget))]
	private AppTarget? _chosenTarget;

	public bool HasChosenTarget => ChosenTarget is not null;

	[ObservableProperty] [property: NotAnEdit]
	private string _appSearch = "";

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMoreChoices))] [property: NotAnEdit]
	private string _moreChoices = "";

	public bool HasMoreChoices => MoreChoices.Length > 0;

	/// <summary>The title is the chosen target's only until the person writes one of their own.</summary>
	private string _autoTitle = "";
	[NotAnEdit]
	public ObservableCollection<AppTarget> AppChoices { get; } = new();

	/// <summary>The target of the address the link would carry: the chosen one's, or a module's
	/// address alone for the whole of it, or none until a module is set.</summary>
	public string AppUrl
	{
		get
		{
			// A chosen target's address wins; otherwise the bare module address stands for the
			// whole module.
			if (ChosenTarget is { Url: var url })
				return url;
			if (AppModule is not { } module)
				return "";
			return AppLink.ModuleUrl(module.ToString());
		}
	}

	private void ListTargets()
	{
		AppChoices.Clear();
		// Both sides are folded, so matching ignores case. An empty search matches every target.
		var search = Trail.Engine.Text.CaseFold.Fold(AppSearch.Trim());
		var matching = _appAll
			.Where(t => search.Length == 0 || Trail.Engine.Text.CaseFold.Fold(t.Label).Contains(search, StringComparison.Ordinal))
			.ToList();
		foreach (var target in matching.Take(MostListed))
			AppChoices.Add(target);
		// For example, 73 matches list 50 and report 23 more.
		MoreChoices = matching.Count > MostListed ? Loc.T("processes.link.more", matching.Count - MostListed) : "";
	}

	/// <summary>Chooses a trip or a person for the application link; its title and path follow it.</summary>
	[RelayCommand] private void PickTarget(AppTarget target)
	{
		ChosenTarget = target;
		TitleFromApp();
	}

	/// <summary>Takes the module rather than one target in it, so the card opens with nobody
	/// chosen.</summary>
	[RelayCommand] private void WholeModule()
	{
		ChosenTarget = null;
		TitleFromApp();
	}

	/// <summary>An application link's title is the target's until the person writes one.</summary>
	private void TitleFromApp()
	{
		var suggested = ChosenTarget?.Label ?? (AppModule is { } module ? ModuleNames.Of(module) : "");
		// The title follows suggestions only while it is blank or still equals the last
		// suggestion, so text the person typed is kept.
		if (FormTitle.Trim().Length == 0 || FormTitle == _autoTitle)
			FormTitle = suggested;
		// Remembered even when not applied, so a later suggestion can tell whether the title is
		// still the automatic one.
		_autoTitle = suggested;
		Message = "";
	}

	/// <summary>Changing the destination starts the folder panel again at that destination's own
	/// folder - the listing at the old one would name folders the new one does not have and then
	/// refuse them - and lists what is there.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Place), nameof(SavedAs), nameof(Crumbs))]
	private int _placeIndex = -1;

	public PlaceOption? Place => PlaceIndex >= 0 && PlaceIndex < Places.Count ? Places[PlaceIndex] : null;

	/// <summary>The folder being browsed, forward-slash from the place's folder.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(Crumbs), nameof(CanGoUp))] [property: NotAnEdit]
	private string _browsePath = "";

	public bool CanGoUp => BrowsePath.Length > 0;

	public string Crumbs
	{
		get
		{
			if (Place is not { } place)
				return "";
			return string.Join(" › ", new[] { place.Place.Name }
				.Concat(BrowsePath.Split('/', StringSplitOptions.RemoveEmptyEntries)));
		}
	}

	/// <summary>Why the listing is empty: no folder set, the folder missing, no answer, or nothing
	/// in it.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBrowseNote))] [property: NotAnEdit]
	private string _browseNote = "";

	public bool HasBrowseNote => BrowseNote.Length > 0;

	[ObservableProperty] [property: NotAnEdit]
	private bool _isListing;

	/// <summary>The chosen folder or document, forward-slash from the place's folder.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(SavedAs))]
	private string _formPath = "";

	[ObservableProperty] private string _formTitle = "";

	/// <summary>The address of a web link.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(SavedAs))]
	private string _formUrl = "";

	[ObservableProperty] private bool _hidden;

	/// <summary>Why the folder panel chose nothing; empty while it has.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMessage))]
	private string _message = "";

	public bool HasMessage => Message.Length > 0;

	/// <summary>Removing a link that still holds things is confirmed once more; the wording says
	/// what goes.</summary>
	[ObservableProperty] [property: NotAnEdit]
	private bool _isConfirmingRemove;

	/// <summary>Where the link would go, said where the person can read it; empty until a place is
	/// chosen.</summary>
	public string SavedAs
	{
		get
		{
			if (IsApp)
			{
				// The destination's word leads, for an application link too.
				var parts = new[]
				{
					ModuleIndex is >= 0 && ModuleIndex < AppModules.Count
						? ModuleNames.Of(AppModules[ModuleIndex].Module) : "",
					ChosenTarget?.Label ?? "",
				};
				return string.Join(" › ", parts.Where(t => t.Length > 0));
			}
			if (!IsWeb)
				return Place is not { } place ? ""
					: string.Join(" › ", new[] { place.Place.Name }.Concat(
						(ProcessRules.CleanPath(FormPath) ?? FormPath)
							.Split('/', StringSplitOptions.RemoveEmptyEntries)));
			return FormUrl.Trim();
		}
	}

	/// <summary>
	/// An application link carries no place or path, and a web link carries no place, so the draft
	/// names only one destination.
	/// </summary>
	public LinkDraft Draft => IsApp
		? new LinkDraft(FormTitle, null, "", AppUrl, Hidden)
		: new LinkDraft(FormTitle, IsWeb ? null : Place?.Place.Uid,
			IsWeb ? "" : FormPath, IsWeb ? FormUrl : "", Hidden);

	/// <summary>The listing in flight, awaitable by a caller that needs it done before it
	/// reports. None is, so one not yet asked is already finished.</summary>
	public Task Listing { get; private set; } = Task.CompletedTask;

	/// <summary>Lists the place's folder at the path being browsed; empty folders and a box with
	/// no reply are named apart.</summary>
	public Task ListAsync()
	{
		// Only the newest listing may fill Entries. An earlier one is cancelled and its token is
		// replaced.
		_listing?.Cancel();
		var cancel = new CancellationTokenSource();
		_listing = cancel;
		// Listing always holds the latest request, so a caller awaiting it waits for the current
		// folder rather than a stale one.
		return Listing = ListAsync(cancel.Token);
	}

	private async Task ListAsync(CancellationToken cancel)
	{
		Entries.Clear();
		BrowseNote = "";
		IsListing = false;
		if (Place is not { } place)
			return;
		// A place with nothing marked has nothing to list.
		if (place.Folder.Length == 0)
		{
			BrowseNote = Loc.T("processes.link.browseNotSet", place.Place.Name);
			return;
		}
		// If the joined path is unusable, the listing falls back to the place's own folder.
		var folder = ProcessRules.Join(place.Folder, BrowsePath, Path.DirectorySeparatorChar) ?? place.Folder;
		IsListing = true;
		try
		{
			var listing = await _browser.ListAsync(folder, cancel);
			// A cancelled listing may still complete. Its rows would belong to a folder no longer
			// shown, so they are dropped.
			if (cancel.IsCancellationRequested)
				return;
			foreach (var entry in listing.Entries)
				Entries.Add(new BrowserRow(entry));
			BrowseNote = listing.Reach switch
			{
				LinkReach.Missing => Loc.T("processes.link.browseMissing"),
				LinkReach.NoAnswer => Loc.T("processes.link.browseNoAnswer", place.Place.Name),
				_ => listing.Entries.Count == 0 ? Loc.T("processes.link.browseEmpty") : "",
			};
		}
		catch (OperationCanceledException) { }
		finally
		{
			// A cancelled listing leaves IsListing alone, because the newer listing that replaced
			// it has already set it and will clear it itself.
			if (!cancel.IsCancellationRequested)
				IsListing = false;
		}
	}

	/// <summary>Picking a folder opens the list of what is in it; picking a document chooses it.</summary>
	[RelayCommand]
	private Task PickAsync(BrowserRow? row)
	{
		// For example, BrowsePath "a" and row "b" give "a/b". At the top level the row name stands
		// alone.
		var path = BrowsePath.Length > 0 ? $"{BrowsePath}/{row!.Name}" : row!.Name;
		if (row.IsFolder)
		{
			BrowsePath = path;
			return ListAsync();
		}
		Choose(path);
		return Task.CompletedTask;
	}

	[RelayCommand]
	private Task UpAsync()
	{
		if (!CanGoUp)
			return Task.CompletedTask;
		// For example, "a/b" goes up to "a", and "a" goes up to "", the place's own folder.
		BrowsePath = BrowsePath.Contains('/') ? BrowsePath[..BrowsePath.LastIndexOf('/')] : "";
		return ListAsync();
	}

	/// <summary>A link at a folder: the folder itself, not an entry of it (the folder's own
	/// identity).</summary>
	[RelayCommand]
	private void ChooseFolder() => Choose(BrowsePath.Length > 0 ? BrowsePath : "");

	/// <summary>Takes a folder or a document as the link's path, which is what names it. The title
	/// follows until the person writes one of their own.</summary>
	private void Choose(string path)
	{
		FormPath = path;
		// For the place's own folder (empty path) the suggestion is the place's name, or "" when
		// no place is chosen.
		var suggested = path.Length > 0 ? ProcessRules.TitleOf(path) : Place?.Place.Name ?? "";
		if (FormTitle.Trim().Length == 0 || FormTitle == _autoTitle)
			FormTitle = suggested;
		_autoTitle = suggested;
		Message = "";
	}

	[RelayCommand] private void ShowDocument() { IsWeb = false; IsApp = false; }

	[RelayCommand] private void ShowWeb() { IsWeb = true; IsApp = false; }

	[RelayCommand]
	private void ShowApp()
	{
		IsWeb = false;
		IsApp = true;
		// With no module chosen yet the first one stands, and choosing it sets the title.
		if (AppModule is null && AppModules.Count > 0)
			ModuleIndex = 0;
		else
			TitleFromApp();
	}

	// A new module brings its own target library, starts with nobody chosen and an empty search.
	partial void OnModuleIndexChanged(int value)
	{
		_appAll = AppModule switch
		{
			Module.Trips => _app?.Trips() ?? Array.Empty<AppTarget>(),
			Module.People => _app?.People() ?? Array.Empty<AppTarget>(),
			_ => Array.Empty<AppTarget>(),
		};
		// A target from the old module's library would give a wrong address, so none is kept.
		ChosenTarget = null;
		// Clearing the search also runs ListTargets through OnAppSearchChanged. The explicit call
		// below still lists when the search was already empty and no change fired.
		AppSearch = "";
		ListTargets();
		TitleFromApp();
	}

	partial void OnAppSearchChanged(string value) => ListTargets();

	partial void OnPlaceIndexChanged(int value)
	{
		// The browse path survives only when editing and staying on the link's own place. Any
		// other place starts at its own folder.
		if (Editing is null || Editing.Link.Place != Place?.Place.Uid)
			BrowsePath = "";
		// Not awaited here. The Listing property holds the task for callers that need it finished.
		_ = ListAsync();
	}
}
