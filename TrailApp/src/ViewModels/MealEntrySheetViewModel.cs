/*
 * Drives a sheet that adds, edits or removes meal-plan entries, or records a meal as eaten, for
 * the food module. Each Open method first calls Reset, which clears every field and rebuilds Days
 * for the given week, and then fills in the fields for its mode. In New mode the sheet starts in a
 * picker whose Picks list is rebuilt from Query. Save turns the form into JSON field maps and
 * either adds a mealEntry or writes edited fields against the prior entry, then closes the sheet
 * and awaits the callback given to the constructor.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class MealEntrySheetViewModel : EditSheet
{
	/// <summary>
	/// Mode chooses which branch of Save runs, and which parts of the sheet the dependent flags
	/// show.
	/// </summary>
	public enum SheetMode { New, Edit, Eaten }

	/// <summary>
	/// Holds the board together with a map from entry path to stored id; the Eaten branch of Save
	/// uses the map to find the id of an already planned entry.
	/// </summary>
	private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
	private readonly Func<Task> _saved;

	/// <summary>
	/// Set only by OpenEdit and cleared by Reset; the Edit branch of Save and Remove both need
	/// _uid.
	/// </summary>
	private MealEntry? _before;
	private Guid? _uid;

	[NotAnEdit] public ObservableCollection<PickRow> Picks { get; } = new();
	public ObservableCollection<FoodChoice> Days { get; } = new();
	public ObservableCollection<string> People { get; } = new();

	[ObservableProperty] private bool _canEdit = true;
	[ObservableProperty] private string _heading = "";
	[ObservableProperty] private string _context = "";
	[ObservableProperty] private string _message = "";
	[ObservableProperty][NotifyPropertyChangedFor(nameof(IsNew), nameof(IsEdit), nameof(IsEaten), nameof(ShowsDay), nameof(ShowsHowItWent), nameof(CanOpenMeal))] private SheetMode _mode;
	[ObservableProperty][NotifyPropertyChangedFor(nameof(ShowsDetails))][property: NotAnEdit] private bool _isPicking;
	[ObservableProperty][property: NotAnEdit] private string _query = "";
	[ObservableProperty][property: NotAnEdit] private bool _canUseText;
	[ObservableProperty][property: NotAnEdit] private string _useTextLabel = "";
	[ObservableProperty] private bool _hasDelivered;
	[ObservableProperty][NotifyPropertyChangedFor(nameof(CanOpenMeal))] private string? _mealTitle;
	[ObservableProperty] private string? _label;
	[ObservableProperty] private FoodChoice _day = null!;
	[ObservableProperty] private FoodChoice _slot = null!;
	[ObservableProperty] private bool _leftovers;
	[ObservableProperty] private bool _eaten;
	[ObservableProperty] private FoodChoice _rating = null!;
	[ObservableProperty] private string _time = "";
	[ObservableProperty] private string _note = "";
	[ObservableProperty] private DateTime? _date;
	[ObservableProperty] private string? person;

	public IReadOnlyList<FoodChoice> Slots { get; }
	/// <summary>
	/// The last slot is the empty-valued choice the constructor appends after all named slots.
	/// </summary>
	private FoodChoice Anytime => Slots[^1];
	public IReadOnlyList<FoodChoice> Ratings { get; }

	/// <summary>
	/// Slots gets one choice per MealSlots entry, plus a trailing "" choice. Ratings gets ""
	/// (unrated) followed by "1" to "5", so Ratings[0] is unrated and Ratings[3] is three stars.
	/// </summary>
	public MealEntrySheetViewModel(Func<Task> saved)
	{
		_saved = saved;
		var slots = new List<FoodChoice>(MealSlots.All.Select(s => new FoodChoice(s, PlanWords.Slot(s))));
		slots.Add(new FoodChoice("", Loc.T("food.slot.any")));
		Slots = slots.AsReadOnly();
		var ratings = new List<FoodChoice> { new("", Loc.T("food.unrated")) };
		ratings.AddRange(Enumerable.Range(1, 5).Select(r => new FoodChoice(r.ToString(CultureInfo.InvariantCulture), PlanWords.Stars(r))));
		Ratings = ratings.AsReadOnly();
	}

	public bool IsNew => Mode == SheetMode.New;
	public bool IsEdit => Mode == SheetMode.Edit;
	public bool IsEaten => Mode == SheetMode.Eaten;
	public bool ShowsDetails => !IsPicking;

	public bool ShowsDay => Mode != SheetMode.Eaten;
	/// <summary>
	/// Also depends on Eaten, which the Mode attribute does not cover, so OnEatenChanged raises
	/// this property itself.
	/// </summary>
	public bool ShowsHowItWent => Mode == SheetMode.Eaten || Eaten;
	public bool CanOpenMeal => MealTitle != null && Mode != SheetMode.Eaten;

	public void OpenNew(StoredFood food, string week, string person, string day)
	{
		Reset(food, SheetMode.New, week, person);
		// Days[0] is the queue choice added by Reset, so an unknown day falls back to the queue. A
		// real day defaults to lunch, while the queue gets Anytime.
		Day = Days.FirstOrDefault(d => d.Value == day) ?? Days[0];
		Slot = day.Length > 0 ? Slots.First(s => s.Value == "lunch") : Anytime;
		IsPicking = true;
		Heading = Loc.T("food.addToPlan");
		Query = "";
		// Fills the picker for the empty query before the sheet is shown.
		Pick();
		IsOpen = true;
	}

	public void OpenForMeal(StoredFood food, string week, string person, Meal meal)
	{
		Reset(food, SheetMode.New, week, person);
		var today = MealPlanViewModel.Today;
		// When week is the current week, today's day is preselected; otherwise Days[1], the first
		// weekday after the queue choice.
		Day = Days.FirstOrDefault(d => week == FoodPlan.WeekOf(today) && d.Value == FoodPlan.DayOf(today)) ?? Days[1];
		Slot = Slots.First(s => s.Value == "lunch");
		Choose(meal.Title, null);
		IsOpen = true;
	}

	public void OpenEdit(StoredFood food, MealEntry entry, Guid uid, bool canEdit)
	{
		Reset(food, SheetMode.Edit, entry.Week, entry.PersonTitle);
		CanEdit = canEdit;
		_before = entry;
		_uid = uid;
		MealTitle = entry.MealTitle;
		Label = entry.Label;
		Heading = entry.MealTitle ?? entry.Label ?? "";
		Day = Days.FirstOrDefault(d => d.Value == entry.Day) ?? Days[0];
		Slot = Slots.FirstOrDefault(s => s.Value == entry.Slot) ?? Anytime;
		Leftovers = entry.Leftovers;
		Eaten = entry.Eaten == true;
		// Matches on the invariant string of the rating, so a null rating maps to "" and selects
		// unrated.
		Rating = Ratings.FirstOrDefault(r => r.Value == (entry.Rating?.ToString(CultureInfo.InvariantCulture) ?? "")) ?? Ratings[0];
		Time = entry.Time ?? "";
		Note = entry.Note ?? "";
		IsOpen = true;
	}

	public void OpenEaten(StoredFood food, Meal meal, string person, IEnumerable<string> people)
	{
		Reset(food, SheetMode.Eaten, FoodPlan.WeekOf(MealPlanViewModel.Today), person);
		People.Clear();
		foreach (var p in people) People.Add(p);
		// Adds the given person if the supplied list lacks them, so the picker can show the
		// preselected Person.
		if (person.Length > 0 && !People.Contains(person)) People.Add(person);
		Person = person.Length > 0 ? person : People.FirstOrDefault();
		MealTitle = meal.Title;
		Heading = meal.Title;
		Context = Loc.T("food.markEatenHint");
		// Defaults to today at midnight, with the current clock time as HH:mm.
		Date = MealPlanViewModel.Today.ToDateTime(TimeOnly.MinValue);
		Time = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
		Eaten = true;
		// Used as the slot when Save has to add a new entry rather than update a planned one.
		Slot = Anytime;
		IsOpen = true;
	}

	private string _week = "";
	private string _person = "";

	/// <summary>
	/// Must run before any mode-specific field is set, because it overwrites all of them. Days
	/// holds the queue choice and then one choice per weekday, dated Monday plus i days. If
	/// Monday(week) yields null, only the queue choice remains. OpenEaten later replaces Context.
	/// </summary>
	private void Reset(StoredFood food, SheetMode mode, string week, string person)
	{
		_food = food;
		_week = week;
		_person = person;
		_before = null;
		_uid = null;
		Mode = mode;
		CanEdit = true;
		IsPicking = false;
		MealTitle = Label = null;
		Leftovers = Eaten = false;
		Rating = Ratings[0];
		Time = Note = Message = "";
		Date = null;

		Days.Clear();
		Days.Add(new FoodChoice("", Loc.T("food.queue")));
		if (FoodPlan.Monday(week) is { } monday)
			foreach (var (day, i) in Weekdays.All.Select((d, i) => (d, i))) Days.Add(new FoodChoice(day, Formats.DayShort(monday.AddDays(i).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
		Context = Loc.T("food.planContext", PlanWords.Week(week), person);
	}

	private void Pick()
	{
		Picks.Clear();
		foreach (var pick in FoodPlan.Picker(_food.Board, Query)) Picks.Add(new PickRow(pick.Meal, pick.Delivered));
		// The delivered marker is only offered for an empty query.
		HasDelivered = Query.Trim().Length == 0 && Picks.Any(p => p.Delivered);
		var text = Query.Trim();
		// Free text is offered only when it does not exactly name an existing meal, so a known
		// meal is chosen through its row instead.
		CanUseText = text.Length > 0 && _food.Board.MealTitled(text) == null;
		UseTextLabel = Loc.T("food.useText", text);
	}

	/// <summary>
	/// Every edit of Query rebuilds the pick list.
	/// </summary>
	partial void OnQueryChanged(string value) => Pick();

	partial void OnEatenChanged(bool value) => OnPropertyChanged(nameof(ShowsHowItWent));

	[RelayCommand]
	private void PickMeal(PickRow? row)
	{
		if (row is not null) Choose(row.Meal.Title, null);
	}

	[RelayCommand]
	private void UseText()
	{
		var text = Query.Trim();
		if (text.Length > 0) Choose(null, text);
	}

	[RelayCommand]
	private void BackToPicker()
	{
		// Only New mode has a picker to return to.
		if (IsNew) IsPicking = true;
	}

	/// <summary>
	/// Exactly one of meal or label is expected to be set; the other is cleared, and the heading
	/// shows whichever is present.
	/// </summary>
	private void Choose(string? meal, string? label)
	{
		MealTitle = meal;
		Label = label;
		Heading = meal ?? label ?? "";
		IsPicking = false;
	}

	[RelayCommand]
	private void Close() => Unsaved.Leave();

	[RelayCommand]
	private async Task Save()
	{
		// Clock yields null for an unusable time, and Save stops with a message. An empty result
		// means no time and is stored as null.
		if (!CanEdit) return;
		var time = EntryEditorViewModel.Clock(Time);
		if (time is null) { Message = Loc.T("food.badTime"); return; }
		// The unrated choice has value "", which fails TryParse, so the rating is stored as null.
		int? rating = int.TryParse(Rating?.Value, out var r) ? r : null;
		var note = Writes.Blank(Note);

		await using var db = AppServices.SpaceOf(Module.Food).OpenDb();
		// Without a writer, Save returns and the sheet stays open.
		if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) return;

		switch (Mode)
		{
			// A new entry needs either a meal or a label; otherwise the default branch returns and
			// the sheet stays open.
			case SheetMode.New when MealTitle is not null || Label is not null:
				await writer.AddAsync("mealEntry", NewFields(_week, _person, Day?.Value ?? "", Slot?.Value ?? "",
					MealTitle, Label, Eaten ? true : null, rating, time.Length > 0 ? time : null, note, Leftovers));
				break;
			// Eaten keeps three states: a checked box gives true, and an unchecked box gives false
			// only if the prior entry had a value. For example, a prior null stays null instead of
			// becoming false.
			case SheetMode.Edit when _uid is { } uid && _before is { } before:
				var editedFields = new Dictionary<string, JsonElement>
				{
					["day"] = Writes.Json(Day?.Value ?? ""),
					["slot"] = Writes.Json(Slot?.Value ?? ""),
					["leftovers"] = Writes.Json(Leftovers),
					["eaten"] = Writes.Json(Eaten ? true : before.Eaten.HasValue ? (bool?)false : null),
					["rating"] = Writes.Json(rating),
					["time"] = Writes.Json(time.Length > 0 ? time : null),
					["note"] = Writes.Json(note),
				};
				await Writes.SaveAsync(writer, "mealEntry", uid, before, editedFields);
				break;
			// If a planned entry for this title, date and person exists and has a known id, only
			// its eaten fields are updated. Otherwise a new entry is added in the week and day of
			// the chosen date, with leftovers false.
			case SheetMode.Eaten when MealTitle is { } title && Date is { } when_ && Person is { } person:
				var atDate = DateOnly.FromDateTime(when_);
				var fields = new Dictionary<string, JsonElement>
				{
					["eaten"] = Writes.Json(true),
					["rating"] = Writes.Json(rating),
					["time"] = Writes.Json(time.Length > 0 ? time : null),
					["note"] = Writes.Json(note),
				};
				if (FoodPlan.Planned(_food.Board, title, atDate, person) is { } planned && _food.Ids.TryGetValue(planned.Path, out var planId))
					await Writes.SaveAsync(writer, "mealEntry", planId, planned, fields);
				else
					await writer.AddAsync("mealEntry", NewFields(FoodPlan.WeekOf(atDate), person,
						FoodPlan.DayOf(atDate), Slot?.Value ?? "", title, null,
						true, rating, time.Length > 0 ? time : null, note, false));
				break;
			default:
				return;
		}

		// Reached only after one of the three write branches has run.
		IsOpen = false;
		await _saved();
	}

	/// <summary>
	/// entryId, position and planPath are all derived from the current board for this week and
	/// person, so they reflect the board as loaded when the sheet opened.
	/// </summary>
	private Dictionary<string, JsonElement> NewFields(string week, string person, string day, string slot,
		string? meal, string? label, bool? eaten, int? rating, string? time, string? note, bool leftovers) => new()
	{
		["week"] = Writes.Json(week),
		["personTitle"] = Writes.Json(person),
		["mealTitle"] = Writes.Json(meal),
		["label"] = Writes.Json(label),
		["day"] = Writes.Json(day),
		["slot"] = Writes.Json(slot),
		["eaten"] = Writes.Json(eaten),
		["rating"] = Writes.Json(rating),
		["time"] = Writes.Json(time),
		["note"] = Writes.Json(note),
		["leftovers"] = Writes.Json(leftovers),
		["entryId"] = Writes.Json(FoodPlan.NextId(_food.Board, week, person)),
		["position"] = Writes.Json(FoodPlan.NextPosition(_food.Board, week, person)),
		["planPath"] = Writes.Json(FoodPlan.PlanPath(_food.Board, week, person, "Essen/Essenspläne")),
	};

	[RelayCommand]
	private async Task Remove()
	{
		// Only entries opened through OpenEdit have a uid, so Remove does nothing in New and Eaten
		// modes.
		if (!CanEdit || _uid is not { } uid) return;
		await using var db = AppServices.SpaceOf(Module.Food).OpenDb();
		if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) return;
		await writer.DeleteAsync("mealEntry", uid);
		IsOpen = false;
		await _saved();
	}
}
