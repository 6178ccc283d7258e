using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Engine.Food;

namespace TrailApp.ViewModels;

/// <summary>The food overview: the picking chart, and what it says.</summary>
public partial class MealDashboardViewModel : ObservableObject
{
    /// <summary>The plot height of a full bar, in pixels.</summary>
    public const double PlotHeight = 140;

    /// <summary>The N of the last N weeks / days — by weeks when it is one.</summary>
    public IReadOnlyList<FoodChoice> Ranges { get; } = [..FoodDashboard.Ranges.Select(w =>
        new FoodChoice(
            w.ToString(System.Globalization.CultureInfo.InvariantCulture),
            w == 1 ? Loc.T("food.dash.oneWeek") : Loc.T("food.dash.weeks", w)))];

    [ObservableProperty] private string _greeting = "";
    [ObservableProperty] private string _query = "";

    [ObservableProperty] private FoodChoice? _range;
    [ObservableProperty] private string _mealCount = "";
    [ObservableProperty] private string? _mostEaten;
    [ObservableProperty] private string? _mostEatenCount;
    [ObservableProperty] private string _recently = "";
    [ObservableProperty] private string _chartTotal = "";
    [ObservableProperty] private string _axisMax = "";
    [ObservableProperty] private string? _pickedHeading;
    [ObservableProperty] private bool _hasWeek;

    /// <summary>Whether there is a most-eaten mark to show.</summary>
    public bool HasMostEaten => MostEaten is not null;

    /// <summary>Whether there is a bar's tip to show.</summary>
    public bool HasPicked => PickedHeading is not null;

    /// <summary>The bars of the chart, oldest first.</summary>
    public ObservableCollection<ActivityBar> Bars { get; } = [];

    /// <summary>The outings under the bar that was pressed.</summary>
    public ObservableCollection<ActivityRow> Picked { get; } = [];

    /// <summary>The people's and friends' choices this week, one column a day.</summary>
    public ObservableCollection<DashboardDay> Week { get; } = [];

    /// <summary>The newest additions, with their pictures.</summary>
    public ObservableCollection<MealCard> Newest { get; } = [];

    private FoodBoard _board = FoodBoard.Empty;
    private IReadOnlyDictionary<string, EatingRecord> _eating = new Dictionary<string, EatingRecord>();
    private bool _loading;

    public MealDashboardViewModel()
    {
        var saved = AppSettings.Load().FoodActivityWeeks;
        // A saved count that is not among the offered ranges falls back to the third range.
        Range = Ranges.FirstOrDefault(r =>
            r.Value == saved.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? Ranges[2];
    }

    /// <summary>Show the board, and what it says, once the boards are read.</summary>
    public void Load(
        FoodBoard board,
        IReadOnlyDictionary<string, EatingRecord> eating,
        MealPlanViewModel plan,
        Func<Meal, MealCard> card)
    {
        // The flag holds from here until the new board, eating record and newest meals are all
        // set. Only then does the chart run.
        _loading = true;
        _board = board;
        _eating = eating;

        Greeting = FoodDashboard.PartOf(TimeOnly.FromDateTime(DateTime.Now)) switch
        {
            DayPart.Morning => Loc.T("food.dash.morning"),
            DayPart.Day => Loc.T("food.dash.day"),
            _ => Loc.T("food.dash.evening"),
        };
        MealCount = board.Meals.Count.ToString(Loc.Culture);

        var top = FoodDashboard.MostEaten(eating);
        if (top is not null)
        {
            MostEaten = top.Value.Title;
            MostEatenCount = Loc.T("food.dash.times", top.Value.Count);
        }
        else
        {
            MostEaten = null;
            MostEatenCount = null;
        }

        Newest.Clear();
        foreach (var meal in FoodDashboard.Newest(board, 6))
            Newest.Add(card(meal));

        _loading = false;
        Chart();
        // The week plan is rebuilt after the board is set, because its pictures are looked up by
        // meal title on that board.
        Plan(plan);
    }

    /// <summary>Show the week's choices.</summary>
    public void Plan(MealPlanViewModel plan)
    {
        Week.Clear();
        foreach (var day in plan.Days)
            Week.Add(new(
                day.Label,
                day.IsToday,
                [..day.Entries.Select(e => new DashboardEntry(
                    e,
                    _board.MealTitled(e.Entry.MealTitle)?.Image is { } p ? ParaCard.PictureOf(p) : null))]));
        HasWeek = Week.Count > 0;
    }

    private void Chart()
    {
        // Four is used when no range is chosen or its value is not a number.
        var weeks = int.TryParse(Range?.Value, out var w) ? w : 4;
        var buckets = FoodDashboard.Activity(_eating, Today, weeks);
        // The floor of 1 keeps the height division defined when every bucket is zero. The axis
        // then reads 1.
        var max = Math.Max(1, buckets.Max(b => b.Count));
        var byWeeks = FoodDashboard.ByWeek(weeks);

        // By weeks, up to eight weeks every bar is labelled, beyond that every
        // second. By days, up to a week every bar, up to a fortnight every second,
        // beyond that every seventh.
        var step = byWeeks
            ? (weeks <= 8 ? 1 : 2)
            : (buckets.Count <= 7
                ? 1
                : buckets.Count <= 14
                    ? 2
                    : 7);

        Bars.Clear();
        for (var i = 0; i < buckets.Count; i ++)
        {
            var b = buckets[i];
            // A bucket is named through its own date, so its Monday's tip and column
            // carry the same week however the cut was made.
            var date = DateOnly.ParseExact(
                b.From, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Only the last two characters of the week name are kept, without a leading zero, so a
            // name ending in "07" reads as week 7.
            var label = b.IsWeek ? Loc.T("food.dash.week", FoodPlan.WeekOf(date)[^2..].TrimStart('0')) : Formats.DayShort(b.From);
            // Labels thin out from the newest bar backwards, so the last bar always carries a
            // label. With 30 day bars and a step of 7, bars 29, 22, 15, 8 and 1 are labelled.
            var shown = (buckets.Count - 1 - i) % step == 0
                ? b.IsWeek
                    ? label
                    : buckets.Count <= 7
                        ? Formats.Weekday(date)
                        : date.Day.ToString(Loc.Culture) + "."
                : "";
            Bars.Add(new(
                b,
                b.Count == 0 ? 0 : Math.Max(4, PlotHeight * b.Count / max),
                shown,
                Loc.T("food.dash.tip", label, b.Count),
                i == buckets.Count - 1));
        }

        AxisMax = max.ToString(Loc.Culture);
        var total = buckets.Sum(b => b.Count);
        ChartTotal = Loc.T("food.dash.total", total);
        Recently = Loc.T("food.dash.recently", FoodDashboard.EatenRecently(buckets));

        // A redraw replaces the bars, so any bar tip shown before no longer belongs to a bar and
        // is cleared.
        PickedHeading = null;
        Picked.Clear();
    }

    [RelayCommand]
    private void Pick(ActivityBar? bar)
    {
        Picked.Clear();
        // A missing bar or an empty bar shows no tip.
        if (bar is null || bar.Bucket.Count == 0)
        {
            PickedHeading = null;
            return;
        }

        PickedHeading = bar.Tip;
        foreach (var o in bar.Bucket.Outings)
            Picked.Add(new(
                o.Entry.MealTitle ?? "",
                string.Join(" · ", new string?[]
                    {
                        bar.Bucket.IsWeek ? Formats.DayShort(o.Date) : null,
                        o.Time,
                        o.PersonTitle,
                        o.Rating is { } r ? PlanWords.Stars(r) : null,
                    }.OfType<string>())));
    }

    partial void OnRangeChanged(FoodChoice? value)
    {
        // Setting the range from the constructor, or while a board is loading, must not write
        // settings back or redraw from half-set fields. Load draws the chart itself once it is
        // done.
        if (_loading || value is null) return;
        // A settings file that cannot be written still lets the chart follow the new range. Only
        // the saving is given up.
        try
        {
            var weeks = int.Parse(
                value.Value, System.Globalization.CultureInfo.InvariantCulture);
            AppSettings.Update(s => s.FoodActivityWeeks = weeks);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        Chart();
    }

    /// <summary>
    /// The Has flags are computed, so they are announced again whenever the value they read
    /// changes.
    /// </summary>
    partial void OnMostEatenChanged(string? value) => OnPropertyChanged(nameof(HasMostEaten));
    partial void OnPickedHeadingChanged(string? value) => OnPropertyChanged(nameof(HasPicked));

    private static DateOnly Today =>
        DateOnly.ParseExact(
            AppServices.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
