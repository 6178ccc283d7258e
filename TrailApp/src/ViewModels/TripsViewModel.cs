using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.People;
using Trail.Engine.Text;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The Trips area: the travel board, where the trips are, the names (places and more) the journal
/// can record, and the current trip with its days and the ordered lines of each day.</summary>
public partial class TripsViewModel : ViewModelBase
{
	private StoredTravel _travel = TravelContext.Empty.Travel;
	private List<PlacedEntry> _atPlaces = [];
	private TravelContext _context = TravelContext.Empty;

	public TripsViewModel()
	{
		Detail = new TripDetailViewModel();
		Place = new PlaceDetailViewModel();
		Trips = [];
		Places = [];
		// The first entry has a null status and stands for all statuses. It is the default chosen
		// below.
		StatusFilters = [new TripStatusFilter(null, Loc.T("trips.allStatuses")), .. TravelStatuses.All.Select(s => new TripStatusFilter(s, TravelWords.Status(s)))];
		TypeFilters = [new PlaceTypeFilter(null, Loc.T("places.allTypes")), .. Enum.GetValues<PlaceType>().Where(IsPlace).Select(t => new PlaceTypeFilter(t, TravelWords.Type(t)))];
		NewPlaceTypes = [.. Enum.GetValues<PlaceType>().Select(t => new PlaceTypeFilter(t, TravelWords.Type(t)))];
		Print = new PrintSheetViewModel { Picker = AppServices.Picker };
		TripSheet = new TripSheetViewModel(async () =>
		{
			await SaveDone();
			// A trip the save made opens on its page.
			if (TripSheet.LastSaved is { } made && _travel.Ids.FirstOrDefault(p => p.Value == made).Key is { } path && path != SelectedTrip)
			{
				Open(path);
			}
			else if (TripSheet.LastSaved is null && SelectedTrip is not null && !_travel.Ids.ContainsKey(SelectedTrip))
			{
				SelectedTrip = null;
			}
		});
		LineSheet = new TripLineSheetViewModel(SaveDone);
		DaySheet = new TripDaySheetViewModel(SaveDone);
		BookingSheet = new BookingSheetViewModel(SaveDone);
		BudgetSheet = new TripBudgetSheetViewModel(SaveDone);
		PlaceSheet = new PlaceSheetViewModel(async () =>
		{
			await SaveDone();
			// A saved place opens on its page, as a saved trip does.
			if (PlaceSheet.LastSaved is { } path && _travel.Ids.ContainsKey(path))
			{
				OpenPlace(path);
			}
			else if (SelectedPlace is not null && !_travel.Ids.ContainsKey(SelectedPlace))
			{
				SelectedPlace = null;
			}
		});
		// Assigning the filters triggers BuildTrips and BuildPlaces on the still-empty board; the
		// real cards come from LoadAsync.
		StatusFilter = StatusFilters[0];
		TypeFilter = TypeFilters[0];
	}

	/// <summary>Raised after a sheet's save has reloaded the area.</summary>
	public event Action? Changed;

	public TripDetailViewModel Detail { get; }

	public PlaceDetailViewModel Place { get; }

	public TripSheetViewModel TripSheet { get; }

	public TripLineSheetViewModel LineSheet { get; }

	public TripDaySheetViewModel DaySheet { get; }

	public BookingSheetViewModel BookingSheet { get; }

	public TripBudgetSheetViewModel BudgetSheet { get; }

	public PlaceSheetViewModel PlaceSheet { get; }

	public ObservableCollection<TripCard> Trips { get; }

	public ObservableCollection<PlaceCard> Places { get; }

	public IReadOnlyList<TripStatusFilter> StatusFilters { get; }

	public IReadOnlyList<PlaceTypeFilter> TypeFilters { get; }

	/// <remarks>The kinds listed in the Places area (vehicles and excursions have areas of their own).</remarks>
	public static bool IsPlace(PlaceType type) =>
		type is not PlaceType.Vehicle and not PlaceType.Excursion;

	/// <summary>The area a card type is listed in: vehicles in their own area, excursions in theirs, the rest in Places.</summary>
	public static TravelArea AreaOf(PlaceType type) => type switch
	{
		PlaceType.Vehicle => TravelArea.Vehicles,
		PlaceType.Excursion => TravelArea.Excursions,
		_ => TravelArea.Places,
	};

	public IReadOnlyList<PlaceTypeFilter> NewPlaceTypes { get; }

	/// <summary>The area the buttons switch.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsTrips), nameof(IsPlaces), nameof(IsExcursions), nameof(IsVehicles), nameof(ShowsTripGallery), nameof(ShowsTrip), nameof(ShowsPlaceGallery), nameof(ShowsPlace))]
	public partial TravelArea Area { get; set; }

	public bool IsTrips => Area == TravelArea.Trips;

	public bool IsPlaces => Area == TravelArea.Places;

	public bool IsExcursions => Area == TravelArea.Excursions;

	public bool IsVehicles => Area == TravelArea.Vehicles;

	/// <summary>The search box's prompt: per area, so typing in Excursions is understood as typing there.</summary>
	public string NoteSearchHint => Area switch
	{
		TravelArea.Excursions => Loc.T("excursions.search"),
		TravelArea.Vehicles => Loc.T("vehicles.search"),
		_ => Loc.T("places.search"),
	};

	/// <summary>The card opened into its full page; null shows the gallery.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowsTripGallery), nameof(ShowsTrip))]
	public partial string? SelectedTrip { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowsPlaceGallery), nameof(ShowsPlace))]
	public partial string? SelectedPlace { get; set; }

	public bool ShowsTripGallery => IsTrips && SelectedTrip is null;

	public bool ShowsTrip => IsTrips && SelectedTrip is not null;

	/// <summary>
	/// Any area other than Trips (Places, Excursions, Vehicles) uses the place gallery and page.
	/// </summary>
	public bool ShowsPlaceGallery => !IsTrips && SelectedPlace is null;

	public bool ShowsPlace => !IsTrips && SelectedPlace is not null;

	/// <summary>The Edit buttons' availability; decides the galleries' empty note too.</summary>
	[ObservableProperty]
	public partial bool CanEdit { get; set; } = true;

	[ObservableProperty]
	public partial TripStatusFilter StatusFilter { get; set; }

	/// <summary>Whether archived trips are drawn too (off by default).</summary>
	[ObservableProperty]
	public partial bool ShowArchived { get; set; }

	[ObservableProperty]
	public partial string TripSearch { get; set; } = "";

	/// <summary>A null type is every kind in the Places area.</summary>
	[ObservableProperty]
	public partial PlaceTypeFilter TypeFilter { get; set; }

	[ObservableProperty]
	public partial string PlaceSearch { get; set; } = "";

	[ObservableProperty]
	public partial string? TripsEmpty { get; set; } = "";

	/// <summary>True for the very first run: the Trips gallery carries a big New.</summary>
	[ObservableProperty]
	public partial bool InvitesFirst { get; set; }

	[ObservableProperty]
	public partial string? PlacesEmpty { get; set; } = "";

	/// <summary>The shown trip's timing line, taken from its page.</summary>
	[ObservableProperty]
	public partial string Timing { get; set; } = "";

	/// <summary>Switches the area; a different area closes the open place.</summary>
	[RelayCommand]
	private void ShowArea(TravelArea area)
	{
		// Staying in the same area keeps the open place. Only a real switch drops it, because it
		// belongs to the old area's gallery.
		if (area != Area)
		{
			SelectedPlace = null;
		}
		Area = area;
	}

	[RelayCommand]
	private void OpenTrip(TripCard? card)
	{
		if (card is not null)
		{
			Open(card.Path);
		}
	}

	[RelayCommand]
	private void CloseTrip() => SelectedTrip = null;

	[RelayCommand]
	private void ClosePlace()
	{
		SelectedPlace = null;
		// Came from a trip's place or stop: take the reader back there.
		if (_cameFromTrip is { } trip)
		{
			// This is cleared before Open so a later close from a gallery-opened place does not
			// jump back to this trip.
			_cameFromTrip = null;
			Open(trip);
		}
	}

	/// <summary>The trip page a place was opened from (a stop's place, the trip's list), for the way back.</summary>
	private string? _cameFromTrip
	{
		get;
		// The back label depends on this value, so every set raises its change.
		set { field = value; OnPropertyChanged(nameof(PlaceBackLabel)); }
	}

	/// <summary>Back to where the place came from ("All places" otherwise).</summary>
	public string PlaceBackLabel =>
		_cameFromTrip is { } trip && _travel.Board.Trips.FirstOrDefault(t => t.Path == trip) is { } src
			? Loc.T("places.backToTrip", src.Title)
			: Loc.T("places.all");

	[RelayCommand]
	private void OpenLine(TripLineView? line)
	{
		if (line is null)
		{
			return;
		}
		if (line.Link is { } link && _travel.Ids.ContainsKey(link))
		{
			// This is recorded before OpenPlace, which never sets it, so ClosePlace can return to
			// this trip.
			_cameFromTrip = SelectedTrip;
			OpenPlace(link);
		}
		else
		{
			EditLine(line);
		}
	}

	[RelayCommand]
	private void OpenPlaceCard(PlaceCard? card)
	{
		// A place opened from its gallery has no trip to go back to, so the back label reads "All
		// places".
		_cameFromTrip = null;
		if (card is not null)
		{
			OpenPlace(card.Path);
		}
	}

	/// <summary>The journal's trip picker list.</summary>
	public IReadOnlyList<(Guid Id, string Title)> TripIds() =>
		[.. TravelSort.Trips(_travel.Board.Trips).Where(t => _travel.Ids.ContainsKey(t.Path)).Select(t => (_travel.Ids[t.Path], t.Title))];

	/// <summary>Whether a path is a trip record.</summary>
	public bool HasTrip(string path) => _travel.Board.Trips.Any(t => t.Path == path);

	/// <summary>The path of the trip with that identity; null if none.</summary>
	public string? PathOf(Guid uid) => _travel.Board.Trips.FirstOrDefault(t => _travel.Ids.TryGetValue(t.Path, out var id) && id == uid)?.Path;

	/// <summary>Opens a record by path: a trip's page, or a place's.</summary>
	public void Select(string path)
	{
		// Trips are checked first because Ids also holds trip paths; testing Ids alone would open
		// a trip as a place.
		if (_travel.Board.Trips.Any(t => t.Path == path))
		{
			Open(path);
		}
		else if (_travel.Ids.ContainsKey(path))
		{
			OpenPlace(path);
		}
	}

	private void Open(string path)
	{
		Area = TravelArea.Trips;
		Detail.Tab = TripTab.Itinerary;
		SelectedTrip = path;
		// This is not awaited. The selection changes at once and the page fills once the read
		// finishes.
		_ = ShowAsync(path, false);
	}

	private void OpenPlace(string path)
	{
		var b = _travel.Board;
		// The area follows the record's kind on the board, so the place page shows under the
		// matching area button.
		Area = b.Vehicles.Any(v => v.Path == path) ? TravelArea.Vehicles : b.Excursions.Any(e => e.Path == path) ? TravelArea.Excursions : TravelArea.Places;
		SelectedPlace = path;
		_ = ShowAsync(path, true);
	}

	[RelayCommand]
	private void OpenRelated(RelatedTripView? trip)
	{
		if (trip is not null)
		{
			Open(trip.Path);
		}
	}

	/// <summary>A journal visit chip was clicked at its place: also switches to the journal's day reel.</summary>
	public event Action<string>? OpenDay;

	[RelayCommand]
	private void OpenVisit(PlaceVisitView? visit)
	{
		if (visit is not null)
		{
			OpenDay?.Invoke(visit.Day);
		}
	}

	private async Task ShowAsync(string path, bool place)
	{
		// Each page load opens its own context and disposes it when the load ends.
		await using var db = AppServices.OpenDb();
		if (place)
		{
			await ShowPlaceAsync(db, path);
		}
		else
		{
			await ShowTripAsync(db, path);
		}
	}

	/// <summary>A trip card's page: its days, lines, bookings, budget and note.</summary>
	private async Task ShowTripAsync(TrailDb db, string path)
	{
		// An unknown path leaves the page as it was. LoadAsync checks Ids first and clears the
		// selection for removed trips.
		if (_travel.Board.Trips.FirstOrDefault(t => t.Path == path) is not { } trip)
		{
			return;
		}
		// The booking identities are handed over before Show, which builds the page.
		Detail.BookingIds = _travel.Ids;
		Detail.Show(trip, _travel.Ids.GetValueOrDefault(path), _travel.Board, await Stores.ParaSummaryAsync(db, path));
		await Detail.Note.LoadAsync(db, NoteText.AboutRecord(_travel.Ids.GetValueOrDefault(path)), path, trip.Title);
		// The timing is copied only after Show has computed it from the trip.
		Timing = Detail.Timing;
	}

	/// <summary>A place's page: where it is, its note, the journal visits.</summary>
	private async Task ShowPlaceAsync(TrailDb db, string path)
	{
		Place.Show(_travel.Board, path, await Stores.ParaSummaryAsync(db, path), _atPlaces);
		await Place.Note.LoadAsync(db, NoteText.AboutRecord(_travel.Ids.GetValueOrDefault(path)), path, Place.Title);
	}

	/// <summary>The trip whose page shows, for the header edit/print buttons.</summary>
	private Trip? Current => _travel.Board.Trips.FirstOrDefault(t => t.Path == SelectedTrip);

	[RelayCommand]
	private Task NewTrip() => CanEdit ? TripSheet.OpenAsync(_context, null) : Task.CompletedTask;

	public PrintSheetViewModel Print { get; }

	[RelayCommand]
	private void PrintTrip()
	{
		if (Current is { } trip)
		{
			Print.Open(_travel.Board, trip);
		}
	}

	[RelayCommand]
	private Task EditTrip() => CanEdit && Current is { } trip ? TripSheet.OpenAsync(_context, trip) : Task.CompletedTask;

	[RelayCommand]
	private void EditLine(TripLineView? line)
	{
		if (CanEdit && line is not null && Current is { } trip)
		{
			LineSheet.Open(_context, trip, line.Source.List, line.Source.Index);
		}
	}

	[RelayCommand]
	private void AddStopOn(TripDayView? day)
	{
		if (CanEdit && Current is { } trip)
		{
			// An index of -1 means a new line. The day's number and date, when a day is given,
			// prefill the stop; a null day leaves them open.
			LineSheet.Open(_context, trip, TripList.Stops, -1, day?.Number, day?.Date);
		}
	}

	[RelayCommand]
	private void AddStop()
	{
		if (CanEdit && Current is { } trip)
		{
			LineSheet.Open(_context, trip, TripList.Stops, -1);
		}
	}

	[RelayCommand]
	private void AddNight()
	{
		if (CanEdit && Current is { } trip)
		{
			LineSheet.Open(_context, trip, TripList.Nights, -1);
		}
	}

	[RelayCommand]
	private void AddLeg()
	{
		if (CanEdit && Current is { } trip)
		{
			LineSheet.Open(_context, trip, TripList.Legs, -1);
		}
	}

	[RelayCommand]
	private void EditDay(TripDayView? day)
	{
		// Days without a number are not editable.
		if (CanEdit && day?.Number is { } number && Current is { } trip)
		{
			DaySheet.Open(_context, trip, number);
		}
	}

	[RelayCommand]
	private void NewBooking()
	{
		if (CanEdit && Current is { } trip)
		{
			BookingSheet.Open(_context, trip);
		}
	}

	[RelayCommand]
	private void EditBooking(BookingView? booking)
	{
		if (CanEdit && booking is not null && Current is { } trip)
		{
			BookingSheet.Open(_context, trip, booking.Booking);
		}
	}

	[RelayCommand]
	private void BookEstimate(EstimateView? estimate)
	{
		if (CanEdit && estimate is not null && Current is { } trip)
		{
			BookingSheet.Open(_context, trip, catalog: estimate.Estimate);
		}
	}

	[RelayCommand]
	private void EditBudget()
	{
		if (CanEdit && Current is { } trip)
		{
			BudgetSheet.Open(_context, trip);
		}
	}

	[RelayCommand]
	private Task NewPlace(PlaceType type) => CanEdit ? PlaceSheet.OpenAsync(_context, type, null) : Task.CompletedTask;

	[RelayCommand]
	private Task EditPlace() => CanEdit && SelectedPlace is { } path ? PlaceSheet.OpenAsync(_context, Place.Type, path) : Task.CompletedTask;

	partial void OnAreaChanged(TravelArea value)
	{
		OnPropertyChanged(nameof(NoteSearchHint));
		// Places holds one non-trip area at a time, and _notesArea records which one. Going to
		// Trips keeps that list. Returning to the same area skips a rebuild because the cards are
		// already right.
		if (value == TravelArea.Trips || value == _notesArea)
		{
			return;
		}
		_notesArea = value;
		BuildPlaces();
	}

	/// <summary>
	/// This starts as Places so the first LoadAsync fills the Places area's cards. Switching to
	/// Places before any other area then needs no rebuild.
	/// </summary>
	private TravelArea _notesArea = TravelArea.Places;

	partial void OnStatusFilterChanged(TripStatusFilter value) => BuildTrips();

	partial void OnShowArchivedChanged(bool value) => BuildTrips();

	partial void OnTripSearchChanged(string value) => BuildTrips();

	partial void OnTypeFilterChanged(PlaceTypeFilter value) => BuildPlaces();

	partial void OnPlaceSearchChanged(string value) => BuildPlaces();

	/// <summary>Case-folded contains over the title; a blank search matches everything.</summary>
	private static bool Matches(string title, string search) =>
		search.Trim().Length == 0 || CaseFold.Fold(title).Contains(CaseFold.Fold(search), StringComparison.Ordinal);

	/// <summary>The card's picture, or null when there is none (the cards fall back to the letter).</summary>
	private static PictureView? CardPicture(string? image) =>
		string.IsNullOrWhiteSpace(image) ? null : new PictureView(image.Trim(), null);

	private void BuildTrips()
	{
		Trips.Clear();
		foreach (var t in TravelSort.Trips(_travel.Board.Trips)
			.Where(t => ShowArchived || !t.Archived)
			.Where(t => StatusFilter?.Status is not { } status || t.EffectiveStatus == status)
			.Where(t => Matches(t.Title, TripSearch)))
		{
			// Empty parts are dropped, so a trip with a country and two people and no rating reads
			// "Country · A, B" with no trailing separator.
			var details = string.Join(" · ", new[] { t.CountryTitle, string.Join(", ", t.PersonTitles), TravelWords.Stars(t.Rating) }.Where(s => !string.IsNullOrEmpty(s)));
			Trips.Add(new TripCard(t.Path, t.Title, t.Subtitle ?? "", TravelWords.Dates(t), TravelWords.Status(t.EffectiveStatus), details, t.Archived, CardPicture(t.Image)));
		}
		// The large New invitation appears only on the store platform when editing is allowed and
		// the board has no trips at all, not when filters hide them.
		InvitesFirst = Platform.Store && CanEdit && _travel.Board.Trips.Count == 0;
		// The first-run note wins, then "none yet" for an empty board, and otherwise "none match"
		// for trips hidden by filters or the archive switch.
		TripsEmpty = Trips.Count > 0 ? "" : InvitesFirst ? Loc.T("trips.first") : _travel.Board.Trips.Count == 0 ? Loc.T("trips.noneYet") : Loc.T("trips.noneMatch");
	}

	private void BuildPlaces()
	{
		Places.Clear();
		var b = _travel.Board;
		// One card per country, state, city, place, vehicle and excursion; the open area's filters pick from them.
		var all = new List<PlaceCard>();
		foreach (var e in TravelSort.Countries(b.Countries, b))
		{
			var v = Visits.ForCountry(e, b);
			all.Add(new PlaceCard(e.Path, PlaceType.Country, e.Title, TravelWords.Type(PlaceType.Country), VisitLine(v.Visited, v.LastVisit), "", v.Visited, CardPicture(e.Image)));
		}
		foreach (var s in TravelSort.States(b.States))
		{
			all.Add(new PlaceCard(s.Path, PlaceType.State, s.Title, TravelWords.Type(PlaceType.State), s.CountryTitle ?? "", "", false, CardPicture(s.Image)));
		}
		foreach (var c in TravelSort.Cities(b.Cities))
		{
			all.Add(new PlaceCard(c.Path, PlaceType.City, c.Title, TravelWords.Type(PlaceType.City), string.Join(" · ", new[] { c.CountryTitle, VisitLine(c.Visited, c.LastVisit) }.Where(x => !string.IsNullOrEmpty(x))), "", c.Visited, CardPicture(c.Image)));
		}
		foreach (var p in TravelSort.Places(b.Places))
		{
			var type = TravelWords.TypeOfKind(p.Kind);
			all.Add(new PlaceCard(p.Path, type, p.Title, TravelWords.Type(type), string.Join(" · ", new[] { (p.CityTitle ?? p.CountryTitle), (p.AccommodationType ?? p.FnbType), VisitLine(p.Visited, p.LastVisit) }.Where(x => !string.IsNullOrEmpty(x))), TravelWords.Stars(p.Rating), p.Visited, CardPicture(p.Image)));
		}
		foreach (var v in b.Vehicles)
		{
			all.Add(new PlaceCard(v.Path, PlaceType.Vehicle, v.Title, TravelWords.Type(PlaceType.Vehicle), string.Join(" · ", new[] { TravelWords.Mode(v.Mode), v.OperatorTitle }.Where(x => !string.IsNullOrEmpty(x))), "", false, CardPicture(v.Image)));
		}
		foreach (var e in b.Excursions)
		{
			all.Add(new PlaceCard(e.Path, PlaceType.Excursion, e.Title, TravelWords.Type(PlaceType.Excursion), string.Join(" · ", new[] { e.CityTitle, e.Duration }.Where(x => !string.IsNullOrEmpty(x))), "", false, CardPicture(e.Image)));
		}
		foreach (var c in all.Where(c =>
			AreaOf(c.Type) == _notesArea
			&& (_notesArea != TravelArea.Places || TypeFilter?.Type is not { } t || c.Type == t)
			&& Matches(c.Title, PlaceSearch)))
		{
			Places.Add(c);
		}
		PlacesEmpty = Places.Count > 0 ? "" : Loc.T("places.noneMatch");
	}

	/// <summary>
	/// Not visited gives an empty string. Visited with a last date shows that date; visited with no
	/// date shows the plain "visited" word.
	/// </summary>
	internal static string VisitLine(bool visited, string? last) => !visited ? "" : last is not null ? Formats.Date(last) : Loc.T("places.visited");

	/// <summary>Reads the board, the journal's visits and the contacts, rebuilds the galleries and refreshes the open page.</summary>
	public async Task LoadAsync()
	{
		await using var db = AppServices.OpenDb();
		// The journal's place entries are read first because the board's visits are derived from
		// them. They are also kept for place pages.
		_atPlaces = await CalendarReads.AtPlacesAsync(db);
		_travel = await Stores.TravelAsync(db, AppServices.Today, visits: CalendarReads.Visits(_atPlaces));
		var people = await Stores.ContactsAsync(db);
		var persons = people.Where(c => c.Kind == ContactKind.Person).ToList();
		// A person's lists are the contact lists its entries belong to, grouped by name.
		_context = new TravelContext(_travel,
			[.. persons.Select(c => c.Title)],
			[.. people.Where(c => c.Kind == ContactKind.Business).Select(c => c.Title)])
		{ Lists = await ContactLists.ContactListsAsync(db), PersonLists = persons.GroupBy(c => c.Title).ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.SelectMany(c => c.Lists).Distinct().ToList()) };
		// Edit rights are decided before the galleries are built, because BuildTrips uses CanEdit
		// for the first-run invitation.
		CanEdit = AppServices.CanEdit && Licences.MayWrite(Module.Trips);
		BuildTrips();
		BuildPlaces();
		// The open pages are refreshed against the new board. A record removed by the save closes
		// instead of showing stale data.
		if (SelectedTrip is not null)
		{
			if (_travel.Ids.ContainsKey(SelectedTrip))
			{
				await ShowTripAsync(db, SelectedTrip);
			}
			else
			{
				SelectedTrip = null;
			}
		}
		if (SelectedPlace is not null)
		{
			if (_travel.Ids.ContainsKey(SelectedPlace))
			{
				await ShowPlaceAsync(db, SelectedPlace);
			}
			else
			{
				SelectedPlace = null;
			}
		}
	}

	/// <summary>
	/// Listeners hear of the change only after the reload, so anything they read is already
	/// current.
	/// </summary>
	private async Task SaveDone() { await LoadAsync(); Changed?.Invoke(); }
}
