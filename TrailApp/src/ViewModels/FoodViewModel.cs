/*
 * Runs the food screens. LoadAsync reads the food board from the Food store, and supplier
 * reheating notes and people from the People store. It then hands that data to the plan, orders
 * and dashboard view models and rebuilds the filter lists and meal cards. Area and SelectedMeal
 * together decide whether the gallery, plan, orders, dashboard or a meal page is shown. The
 * orders, sheet and plan view models call back after they save: LoadAsync runs again and Changed
 * is raised. Open, Build and the commands only see data that the last LoadAsync stored in _food,
 * _eating and _supplierWords.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.People;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class FoodViewModel : ViewModelBase
{
	/// <summary>
	/// Starts as an empty board with no ids, so Board, Build and Open work before the first
	/// LoadAsync.
	/// </summary>
	private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
	/// <summary>
	/// Eating records keyed by meal title, so CardOf and ShowMeal look them up by Title rather than
	/// by path.
	/// </summary>
	private IReadOnlyDictionary<string, EatingRecord> _eating = new Dictionary<string, EatingRecord>();
	/// <summary>
	/// Reheating notes keyed by supplier title, built case-insensitively in SupplierWordsAsync.
	/// </summary>
	private IReadOnlyDictionary<string, IReadOnlyList<Reheat>> _supplierWords = new Dictionary<string, IReadOnlyList<Reheat>>();
	/// <summary>
	/// Set while several filter properties are reset at once, so their change hooks skip Build. A
	/// single Build runs afterwards.
	/// </summary>
	private bool _building;

	public const string HomeCurrency = "CHF";

	public event Action? Changed;

	public FoodViewModel()
	{
		// One choice per MealSort value. Its Value is the enum name so that Build can parse it
		// back, and its label comes from the key food.sort.{name}.
		Sorts = Enum.GetValues<MealSort>()
			.Select(s => new FoodChoice(s.ToString(), Loc.T($"food.sort.{s}"))).ToList();
		Sort = Sorts[0];
		Orders = new MealOrdersViewModel(async () => { await LoadAsync(); Changed?.Invoke(); });
		// After reloading, the saved meal is opened by uid. Open(Guid) resolves through _food.Ids,
		// which only holds a new meal once the reload has run.
		Sheet = new MealSheetViewModel(async () =>
		{
			await LoadAsync();
			if (Sheet.LastSaved is { } uid) Open(uid);
			Changed?.Invoke();
		});
		Plan = new MealPlanViewModel(async () => { await LoadAsync(); Changed?.Invoke(); });
		// The dashboard re-reads the plan whenever the week or person shown in the plan changes.
		Plan.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName is nameof(MealPlanViewModel.Week) or nameof(MealPlanViewModel.Person))
				Dashboard.Plan(Plan);
		};
	}

	public FoodBoard Board => _food.Board;

	public ObservableCollection<MealCard> Cards { get; } = [];
	public ObservableCollection<FoodChoice> Diets { get; } = [];
	public ObservableCollection<FoodChoice> Tags { get; } = [];
	public IReadOnlyList<FoodChoice> Sorts { get; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsGallery), nameof(ShowsPlan), nameof(ShowsOrders), nameof(ShowsDashboard), nameof(IsDashboardArea), nameof(IsMealsArea), nameof(IsPlanArea), nameof(IsOrdersArea), nameof(BackLabel))]
	private FoodArea _area = FoodArea.Meals;

	public bool IsDashboardArea => Area == FoodArea.Dashboard;
	public bool IsMealsArea => Area == FoodArea.Meals;
	public bool IsPlanArea => Area == FoodArea.Plan;
	public bool IsOrdersArea => Area == FoodArea.Orders;

	public string BackLabel => Area switch
	{
		FoodArea.Plan => Loc.T("food.backToPlan"),
		FoodArea.Orders => Loc.T("food.backToOrders"),
		FoodArea.Dashboard => Loc.T("food.backToDashboard"),
		_ => Loc.T("food.allMeals")
	};

	/// <summary>
	/// Switching area also closes any open meal and order, since each area's Shows flag requires
	/// SelectedMeal to be null.
	/// </summary>
	[RelayCommand]
	private void ShowArea(FoodArea area) { Area = area; SelectedMeal = null; Orders.Selected = null; }

	[RelayCommand]
	private void OpenDish(string title)
	{
		// A title that matches no meal does nothing.
		if (Board.MealTitled(title) is { } meal) Open(meal.Path);
	}

	/// <summary>Opens an order's page, from whichever screen links to it.</summary>
	public void OpenOrder(string path)
	{
		// Cleared first because ShowsOrders is only true while no meal is open.
		SelectedMeal = null;
		Area = FoodArea.Orders;
		Orders.Show(path);
	}

	[ObservableProperty] private bool _canEdit = true;
	/// <summary>
	/// Holds the open meal's Path, or null when no meal page is shown.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsGallery), nameof(ShowsPlan), nameof(ShowsOrders), nameof(ShowsDashboard), nameof(ShowsMeal), nameof(ShowsTabs))] private string? _selectedMeal;
	[ObservableProperty] private string _search = "";
	[ObservableProperty] private FoodChoice? _diet;
	[ObservableProperty] private FoodChoice? _tag;
	[ObservableProperty] private FoodChoice? _sort;
	[ObservableProperty] private bool _favoritesOnly, _neverEaten, _showsDiet, _showsTag, _showsFavorites;
	[ObservableProperty] private string _count = "";
	[ObservableProperty] private string _empty = "";
	/// <summary>The library is editable and yet has no meals. A person opens
	/// it expecting to add a meal, and that is what the gallery says rather
	/// than nothing.</summary>
	[ObservableProperty] private bool _invitesFirst;
	/// <summary>
	/// At most one of these four is true, and none is true while a meal is open.
	/// </summary>
	public bool ShowsGallery => SelectedMeal is null && Area == FoodArea.Meals;
	public bool ShowsPlan => SelectedMeal is null && Area == FoodArea.Plan;
	public bool ShowsOrders => SelectedMeal is null && Area == FoodArea.Orders;
	public bool ShowsDashboard => SelectedMeal is null && Area == FoodArea.Dashboard;
	public MealDashboardViewModel Dashboard { get; } = new();

	[RelayCommand]
	private void SearchMeals()
	{
		// Moves the dashboard's query into the gallery search, which triggers Build through
		// OnSearchChanged, then empties the dashboard box.
		Search = Dashboard.Query.Trim();
		Dashboard.Query = "";
		ShowArea(FoodArea.Meals);
	}

	public bool ShowsTabs => SelectedMeal is null;
	public bool ShowsMeal => SelectedMeal is not null;
	public MealDetailViewModel Meal { get; } = new();

	public MealOrdersViewModel Orders { get; }
	public MealSheetViewModel Sheet { get; }
	public MealPlanViewModel Plan { get; }

	public async Task LoadAsync()
	{
		// Editing needs both an editable Food space and a licence that allows writing.
		CanEdit = AppServices.SpaceOf(Module.Food).CanEdit && Licences.MayWrite(Module.Food);
		{
			// The Food database is disposed at the end of this block, before the People database
			// is opened below.
			await using var db = AppServices.SpaceOf(Module.Food).OpenDb();
			_food = await Stores.FoodAsync(db);
		}
		_supplierWords = await SupplierWordsAsync(_food.Board);
		_eating = FoodViews.Eating(_food.Board);
		Plan.Load(_food, CanEdit, await PeopleAsync());
		Orders.Load(_food, CanEdit);
		Dashboard.Load(_food.Board, _eating, Plan, CardOf);
		// Filters must run before Build, because Build reads the Diet and Tag choices that Filters
		// restores.
		Filters();
		Build();
		// Re-shows the open meal with the fresh data. If the meal is no longer on the board, the
		// page closes.
		if (SelectedMeal is { } path && _food.Board.Meals.FirstOrDefault(m => m.Path == path) is { } meal)
			ShowMeal(meal);
		else SelectedMeal = null;
	}

	private void Filters()
	{
		_building = true;
		var all = _food.Board.Meals;
		// The current choices are kept by value, because Fill replaces every FoodChoice instance.
		var diet = Diet?.Value ?? "";
		var tag = Tag?.Value ?? "";
		// The first entry's empty value means no filter. Diets are deduplicated ignoring case and
		// sorted in the current culture: "Vegan", "vegan", "Keto" become all diets, Keto, Vegan.
		Fill(Diets, [new FoodChoice("", Loc.T("food.allDiets")),
			..all.SelectMany(m => m.Diet).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)
				.Select(d => new FoodChoice(d, d))]);
		Fill(Tags, [new FoodChoice("", Loc.T("food.allTags")),
			..all.SelectMany(m => m.Tags).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)
				.Select(t => new FoodChoice(t, t))]);
		// Matching is ordinal and case-sensitive. If the previous choice is gone, the "all" entry
		// is chosen.
		Diet = Diets.FirstOrDefault(d => d.Value == diet) ?? Diets[0];
		Tag = Tags.FirstOrDefault(t => t.Value == tag) ?? Tags[0];
		// The filters for the diets and tags the library actually uses —
		// shown when there is one to choose between.
		ShowsDiet = FoodViews.Narrows(all, m => m.Diet) || diet.Length > 0;
		ShowsTag = FoodViews.Narrows(all, m => m.Tags) || tag.Length > 0;
		// Also stays visible while FavoritesOnly is on, so the filter can still be turned off.
		ShowsFavorites = all.Any(m => m.Favorite) || FavoritesOnly;
		_building = false;
	}

	private void Build()
	{
		if (_building) return;
		// A missing or unparseable sort value falls back to LastEaten.
		var filter = new MealFilter(Search, Diet?.Value ?? "", Tag?.Value ?? "", FavoritesOnly, NeverEaten,
			Enum.TryParse<MealSort>(Sort?.Value, out var sort) ? sort : MealSort.LastEaten);
		var meals = FoodViews.Gallery(_food.Board, _eating, filter);
		Cards.Clear();
		foreach (var meal in meals) Cards.Add(CardOf(meal));

		// Shows matched against total, for example 3 of 12 meals.
		Count = Loc.T("food.count", meals.Count, _food.Board.Meals.Count);
		InvitesFirst = Platform.Store && CanEdit && _food.Board.Meals.Count == 0;
		// Messages in order of precedence: the invitation, an empty library, no matches, otherwise
		// an empty string.
		Empty = InvitesFirst ? Loc.T("food.first")
			: _food.Board.Meals.Count == 0 ? Loc.T("food.noMeals")
			: meals.Count == 0 ? Loc.T("food.noneMatch")
			: "";
	}

	/// <summary>A meal's picture and read-outs, rendered once rather than
	/// every time its card is drawn.</summary>
	private MealCard CardOf(Meal meal)
	{
		var eaten = _eating.GetValueOrDefault(meal.Title);
		var company = _food.Board.CompanyTitled(_food.Board.SupplierOf(meal));
		return new MealCard(meal,
			ParaCard.PictureOf(meal.Image),
			string.Join(" · ", meal.Diet),
			Loc.T("food.cardFigures", Figure(meal.Calories), Figure(meal.Protein), Figure(meal.Fat), Figure(meal.Carbs)),
			meal.Price is { } price ? Formats.Money(price, FoodViews.PriceCurrency(meal, company, HomeCurrency)) : null,
			eaten is null ? Loc.T("food.neverEaten") : Loc.T("food.eatenCard", eaten.Count, Formats.DateCompact(eaten.LastEaten)));
	}

	/// <summary>
	/// Null gives a dash, whole numbers have no decimals, and others keep one: 12.0 gives "12",
	/// 12.34 gives "12.3".
	/// </summary>
	public static string Figure(decimal? value) => value is not { } v ? "–"
		: v == Math.Round(v) ? v.ToString("0", Loc.Culture) : v.ToString("0.#", Loc.Culture);

	[RelayCommand]
	private void ClearFilters()
	{
		// Sort is left unchanged. Filters then recomputes visibility, so ShowsFavorites can hide
		// once FavoritesOnly is off.
		_building = true;
		Search = "";
		Diet = Diets.FirstOrDefault();
		Tag = Tags.FirstOrDefault();
		FavoritesOnly = false;
		NeverEaten = false;
		_building = false;
		Filters();
		Build();
	}

	[RelayCommand]
	private void OpenCard(MealCard? card)
	{
		if (card is not null) Open(card.Meal.Path);
	}

	/// <summary>Opens a meal's page.</summary>
	public void Open(string path)
	{
		// An unknown path leaves the current page as it is.
		var meal = _food.Board.Meals.FirstOrDefault(m => m.Path == path);
		if (meal is null) return;
		SelectedMeal = path;
		ShowMeal(meal);
	}

	/// <summary>Opens the meal an identifier names.</summary>
	public void Open(Guid uid)
	{
		// Reverse lookup over the ids. When no entry matches, the default pair's Key is null.
		var path = _food.Ids.FirstOrDefault(p => p.Value == uid).Key;
		if (path is not null) Open(path);
	}

	private void ShowMeal(Meal meal)
	{
		// The supplier's own reheating notes, held here, go with its terms
		// onto the meal page.
		var supplier = _food.Board.SupplierOf(meal);
		var company = _food.Board.CompanyTitled(supplier);
		if (supplier is not null && _supplierWords.TryGetValue(supplier, out var words))
			company = (company ?? new CompanyTerms { Title = supplier }) with { Reheating = words };
		Meal.Show(meal, supplier, company, _eating.GetValueOrDefault(meal.Title));
	}

	/// <summary>The reheating notes for every supplier a meal is bought
	/// from — opened and read once here, for all of them.</summary>
	private static async Task<IReadOnlyDictionary<string, IReadOnlyList<Reheat>>> SupplierWordsAsync(FoodBoard board)
	{
		// Supplier titles from meals, orders and companies, with nulls dropped and case ignored.
		var wanted = board.Meals.Select(m => m.SupplierTitle)
			.Concat(board.Orders.Select(o => o.CompanyTitle))
			.Concat(board.Companies.Select(c => c.Title))
			.OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
		var words = new Dictionary<string, IReadOnlyList<Reheat>>(StringComparer.OrdinalIgnoreCase);
		// With no titles, the People database is never opened.
		if (wanted.Count == 0) return words;

		await using var db = AppServices.SpaceOf(Module.People).OpenDb();
		// Only company contacts with a wanted title are read, and those without reheating notes
		// are left out. If two match the same title, the later one wins.
		foreach (var company in (await Stores.ContactsAsync(db)).Where(c => c.Kind is ContactKind.Company && wanted.Contains(c.Title)))
		{
			var reheat = FoodNotes.ReheatingOf(await NoteText.ReadAsync(db, NoteText.AboutContact(company.Uid), company.Path));
			if (reheat.Count > 0) words[company.Title] = reheat;
		}
		return words;
	}

	/// <summary>Who may be planned for, and the lists that group them here.</summary>
	private static async Task<PlanPeople> PeopleAsync()
	{
		await using var db = AppServices.SpaceOf(Module.People).OpenDb();
		var contacts = await Stores.ContactsAsync(db);
		var people = contacts.Where(c => c.Kind is ContactKind.Person).ToList();
		// Same-titled people share one entry whose list ids are merged without duplicates.
		return new PlanPeople(people.Select(c => c.Title).ToList(), await ContactLists.ContactListsAsync(db),
			people.GroupBy(c => c.Title).ToDictionary(g => g.Key,
				g => (IReadOnlyList<Guid>)g.SelectMany(c => c.Lists).Distinct().ToList()));
	}

	private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
	{
		// Clearing and re-adding lets bound views follow the change.
		target.Clear();
		foreach (var item in items) target.Add(item);
	}

	/// <summary>
	/// Each filter change rebuilds the cards unless _building is set.
	/// </summary>
	partial void OnSearchChanged(string value) => Build();
	partial void OnDietChanged(FoodChoice? value) => Build();
	partial void OnTagChanged(FoodChoice? value) => Build();
	partial void OnSortChanged(FoodChoice? value) => Build();
	partial void OnFavoritesOnlyChanged(bool value) => Build();
	partial void OnNeverEatenChanged(bool value) => Build();

	[RelayCommand]
	private void CloseMeal() => SelectedMeal = null;

	/// <summary>Opens the dish a week was planned as, for reading or changing.</summary>
	[RelayCommand]
	private void OpenPlanned()
	{
		// Does nothing unless the plan sheet names a meal that still exists. Otherwise it closes
		// the sheet and opens that meal's page.
		if (Plan.Sheet.MealTitle is not { } title || Board.MealTitled(title) is not { } meal) return;
		Plan.Sheet.IsOpen = false;
		Open(meal.Path);
	}

	[RelayCommand]
	private void AddToPlan()
	{
		// Acts only on the meal whose page is open.
		if (SelectedMeal is { } path && Board.Meals.FirstOrDefault(m => m.Path == path) is { } meal)
			Plan.AddMeal(meal);
	}

	[RelayCommand]
	private void MarkEaten()
	{
		if (SelectedMeal is { } path && Board.Meals.FirstOrDefault(m => m.Path == path) is { } meal)
			Plan.MarkEaten(meal);
	}

	public void ShowToday()
	{
		SelectedMeal = null;
		Area = FoodArea.Plan;
		// Jumps the plan to the current week after switching to the plan area.
		Plan.ThisWeekCommand.Execute(null);
	}

	[RelayCommand]
	private async Task EditMeal()
	{
		if (!CanEdit) return;
		if (SelectedMeal is not { } path || Board.Meals.FirstOrDefault(m => m.Path == path) is not { } meal) return;

		// The sheet's save callback reloads the board, so nothing is refreshed here.
		await Sheet.OpenAsync(_food, meal);
	}

	[RelayCommand]
	private async Task NewMeal()
	{
		if (!CanEdit) return;
		await Sheet.OpenAsync(_food, null);
	}

	[RelayCommand]
	private async Task ToggleFavorite()
	{
		// Needs edit rights, an open meal and a stored id for it.
		if (!CanEdit || SelectedMeal is not { } path || !_food.Ids.TryGetValue(path, out var uid)) return;
		var meal = _food.Board.Meals.First(m => m.Path == path);
		await using (var db = AppServices.SpaceOf(Module.Food).OpenDb())
		{
			// Without a writer the method returns before any reload.
			if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) return;
			await writer.EditAsync("meal", uid, new Dictionary<string, System.Text.Json.JsonElement>
			{
				["favorite"] = Writes.Json(!meal.Favorite)
			});
		}
		// Reloads after the database is closed so the new flag shows, then tells listeners.
		await LoadAsync(); Changed?.Invoke();
	}
}
