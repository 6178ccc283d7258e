/*
 * Drives a week-by-week meal plan screen for one chosen person at a time. Load stores the food
 * board, the people and whether editing is allowed, refreshes the list filter and restores the
 * saved list, then calls ShowPeople. ShowPeople narrows the person picker and ends up in Build,
 * which fills the day cards and the unpinned queue. Changing Week or Person also reruns Build and
 * drops any pending clear confirmation. Edits either open the shared entry sheet or write straight
 * to the food database, then await the changed callback.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Food;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// What you eat this week, person by person: seven day cards and a queue that holds
/// meals you have planned but not pinned to a date.
/// </summary>
public partial class MealPlanViewModel : ObservableObject
{
    /// <summary>
    /// Awaited after each direct database write here, and also handed to the sheet for its own
    /// writes.
    /// </summary>
    private readonly Func<Task> _changed;
    /// <summary>
    /// Starts with an empty board and no ids, so Build and the commands work before Load is called.
    /// </summary>
    private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
    private PlanPeople _people = PlanPeople.Empty;
    /// <summary>
    /// True only while Load sets List, so OnListChanged neither saves the setting nor runs
    /// ShowPeople early; Load runs ShowPeople once itself.
    /// </summary>
    private bool _loading;

    /// <summary>People who can be planned for.</summary>
    public ObservableCollection<string> People { get; } = new();

    /// <summary>Contact lists to narrow the people by, with all people first.</summary>
    public ObservableCollection<FilterChoice<Guid?>> ListChoices { get; } = new();
    [ObservableProperty] private FilterChoice<Guid?>? _list;
    partial void OnListChanged(FilterChoice<Guid?>? value)
    {
        if (_loading) return;
        // A null choice or the all-people entry saves an empty string, which Load's Guid.TryParse
        // rejects, so it falls back to the entry whose value is null.
        AppSettings.Update(settings => settings.MealPlanList = value?.Value?.ToString() ?? "");
        ShowPeople();
    }
    [ObservableProperty] private bool _hasLists;

    /// <summary>Whether anything on this week can still be changed. A closed record cannot.</summary>
    [ObservableProperty] private bool _canEdit = true;

    [ObservableProperty] private string _week = "";
    [ObservableProperty] private string _weekLabel = "";
    [ObservableProperty] private string? _person;
    /// <summary>
    /// Dropping the confirmation keeps a clear prompt asked for one week or person from applying to
    /// another.
    /// </summary>
    partial void OnWeekChanged(string value) { IsConfirmingClear = false; Build(); }
    partial void OnPersonChanged(string? value) { IsConfirmingClear = false; Build(); }

    public ObservableCollection<PlanDayView> Days { get; } = new();
    public ObservableCollection<PlanEntryView> Queue { get; } = new();
    [ObservableProperty] private bool _hasQueue;
    [ObservableProperty] private bool _isThisWeek;
    [ObservableProperty] private bool _hasEntries;
    [ObservableProperty] private string _empty = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClearText))] private bool _isConfirmingClear;

    /// <summary>
    /// Re-read when IsConfirmingClear changes, which AskClear sets only after Build has filled
    /// Count and WeekLabel.
    /// </summary>
    public string ClearText => Loc.T("food.clearAsk", Count, WeekLabel);
    private int Count { get; set; }

    public MealEntrySheetViewModel Sheet { get; }
    /// <summary>
    /// AppServices.Today must be in yyyy-MM-dd form; any other shape makes ParseExact throw.
    /// </summary>
    public static DateOnly Today => DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public MealPlanViewModel(Func<Task> changed)
    {
        _changed = changed;
        Sheet = new MealEntrySheetViewModel(changed);
        // Setting Week runs Build at once; with no Person yet, Build only shows the empty message.
        Week = FoodPlan.WeekOf(Today);
    }

    /// <summary>Opens the boards and the people they mention, and remembers whether the
    /// record is still open.</summary>
    public void Load(StoredFood food, bool canEdit, PlanPeople people)
    {
        _food = food;
        _people = people;
        CanEdit = canEdit;

        _loading = true;
        List<FilterChoice<Guid?>> displayed = [new(null, Loc.T("trips.allPersons")), .. people.Lists.Select(l => new FilterChoice<Guid?>(l.Uid, l.Title))];
        // The bound collection is rebuilt only when the choices differ by element equality, so
        // reloading the same lists leaves it untouched.
        if (!displayed.SequenceEqual(ListChoices))
        {
            ListChoices.Clear();
            foreach (var choice in displayed) ListChoices.Add(choice);
        }
        HasLists = ListChoices.Count > 1;

        Guid? remembered = Guid.TryParse(AppSettings.Load().MealPlanList, out var saved) ? saved : null;
        // If the saved list no longer exists, nothing matches and the all-people entry at index 0
        // is chosen.
        List = ListChoices.FirstOrDefault(c => c.Value == remembered) ?? ListChoices[0];
        _loading = false;

        ShowPeople();
    }

    /// <summary>People appear in the picker when no list is chosen, when they belong to
    /// the chosen list, or when they are the one already picked.</summary>
    private void ShowPeople()
    {
        string? current = Person;
        Guid? list = List?.Value;
        // The current person always passes the filter, so switching to a list they are not on
        // keeps them picked, and the name comparison ignores case.
        var fit = FoodPlan.People(_food.Board, _people.People)
            .Where(p => list is null || string.Equals(p, current, StringComparison.OrdinalIgnoreCase)
                || (_people.PersonLists.TryGetValue(p, out var lists) && lists.Contains(list.Value))).ToList();
        if (!fit.SequenceEqual(People))
        {
            People.Clear();
            foreach (var person in fit) People.Add(person);
        }

        // Keeps the current person if still listed, else takes the first, or null when the picker
        // is empty.
        string? chosen = current is not null && People.Contains(current) ? current : People.FirstOrDefault();
        // Assigning a new Person runs Build through OnPersonChanged; an unchanged value raises
        // nothing, so Build is called directly.
        if (Person != chosen) Person = chosen;
        else Build();
    }

    private void Build()
    {
        WeekLabel = PlanWords.Week(Week);
        IsThisWeek = Week == FoodPlan.WeekOf(Today);
        Days.Clear();
        Queue.Clear();

        if (Person is not { } person)
        {
            Count = 0;
            HasQueue = HasEntries = false;
            // With no person, the message tells apart an empty picker from a person with no plans.
            Empty = People.Count == 0 ? Loc.T("food.noPeople") : Loc.T("food.noPlans");
            return;
        }

        var plan = FoodPlan.Week(_food.Board, Week, person);
        // Formatted like day.Date so the card for today can be flagged by string comparison.
        string today = Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var day in plan.Days)
        {
            Days.Add(new PlanDayView(day, Formats.DayShort(day.Date), day.Date == today, [.. day.Entries.Select(PlanWords.View)]));
        }

        foreach (var entry in plan.Queue) Queue.Add(PlanWords.View(entry));

        // Count feeds both AskClear, which refuses when it is zero, and the ClearText prompt.
        Count = plan.Count;
        HasQueue = Queue.Count > 0;
        HasEntries = Count > 0;
        Empty = "";
    }

    [RelayCommand] private void PreviousWeek() => Week = FoodPlan.Shift(Week, -1);
    [RelayCommand] private void NextWeek() => Week = FoodPlan.Shift(Week, 1);
    [RelayCommand] private void ThisWeek() => Week = FoodPlan.WeekOf(Today);

    /// <summary>Moves on to the new current week when the day rolls over, but only if the
    /// old current week was showing; someone reading another week stays there.</summary>
    public void FollowToday(string previous, string today)
    {
        string was = FoodPlan.WeekOf(DateOnly.ParseExact(previous, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        string now = FoodPlan.WeekOf(DateOnly.ParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // Only a view showing the old current week is moved; any other week stays as it is.
        if (Week == was) Week = now;
    }

    [RelayCommand] private void AddToQueue()
    {
        if (!CanEdit || Person is not { } person) return;
        // An empty day string opens the sheet for the queue rather than a date.
        Sheet.OpenNew(_food, Week, person, "");
    }

    [RelayCommand] private void AddToDay(PlanDayView? day)
    {
        if (!CanEdit || Person is not { } person || day is null) return;
        Sheet.OpenNew(_food, Week, person, day.Day.Day);
    }

    [RelayCommand] private void OpenEntry(PlanEntryView? entry)
    {
        // Entries whose path has no stored id cannot be edited and are ignored.
        if (entry is null || !_food.Ids.TryGetValue(entry.Entry.Path, out var uid)) return;
        Sheet.OpenEdit(_food, entry.Entry, uid, CanEdit);
    }

    /// <summary>Ticks or unticks one wherever the record is still open.</summary>
    [RelayCommand] private async Task ToggleEaten(PlanEntryView? entry)
    {
        if (!CanEdit || entry is null || !_food.Ids.TryGetValue(entry.Entry.Path, out var uid)) return;

        await using var db = AppServices.SpaceOf(Module.Food).OpenDb();
        if (AppServices.SpaceOf(Module.Food).WriterFor(db) is { } writer)
        {
            await writer.EditAsync("mealEntry", uid,
                new Dictionary<string, System.Text.Json.JsonElement> { ["eaten"] = Writes.Json(!(entry.Entry.Eaten ?? false)) }, default);
        }
        else return;
        await _changed();
    }

    [RelayCommand] private void AskClear() { if (CanEdit && Count > 0) IsConfirmingClear = true; }
    [RelayCommand] private void CancelClear() => IsConfirmingClear = false;

    [RelayCommand] private async Task Clear()
    {
        // The confirmation is dismissed first, even when the method then returns early.
        IsConfirmingClear = false;
        if (!CanEdit || Person is not { } person) return;
        // Every entry of this week for this person is deleted one by one; those without a stored
        // id are skipped.
        var entries = _food.Board.Week(Week, person);

        await using var db = AppServices.SpaceOf(Module.Food).OpenDb();
        if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) return;
        foreach (var entry in entries)
        {
            if (_food.Ids.TryGetValue(entry.Path, out var uid)) await writer.DeleteAsync("mealEntry", uid, default);
        }
        // Called once after all deletions rather than per entry.
        await _changed();
    }

    /// <summary>Opens the sheet to plan one of your meals for the open week.</summary>
    public void AddMeal(Meal meal)
    {
        if (!CanEdit || Person is not { } person) return;
        Sheet.OpenForMeal(_food, Week, person, meal);
    }

    /// <summary>Opens the sheet to mark a meal as eaten.</summary>
    public void MarkEaten(Meal meal)
    {
        if (!CanEdit) return;
        // Falls back to the first listed person, then to an empty string when no one is listed.
        Sheet.OpenEaten(_food, meal, Person ?? People.FirstOrDefault() ?? "", People);
    }
}
