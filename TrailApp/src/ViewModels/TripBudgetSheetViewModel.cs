using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One line of the trip budget: a category and the money allotted
/// for it. Empty text means no allotment for that category.</summary>
public partial class TripBudgetRow : ObservableObject
{
    public TripBudgetRow(BookingCategory category)
    {
        Category = category;
        Label = TravelWords.Category(category);
        AmountText = "";
    }

    public BookingCategory Category { get; }
    /// <summary>"Flights" — what the row asks about.</summary>
    public string Label { get; }
    /// <summary>The allotment; empty when the category has none.</summary>
    [ObservableProperty] public partial string AmountText { get; set; }
}

/// <summary>One row of the trip's rates: an amount of money worth a set sum
/// of the trip's currency. A row is only kept when the currency is filled and
/// the rate is a number above zero.</summary>
public partial class TripRateRow : ObservableObject
{
    [ObservableProperty] public partial string Currency { get; set; } = "";
    [ObservableProperty] public partial string RateText { get; set; } = "";
}

/// <summary>
/// The trip budget sheet: what is allotted to each category, the trip's
/// currency, and the trip's rates for other currencies.
/// </summary>
public partial class TripBudgetSheetViewModel : TravelSheet
{
    public ObservableCollection<TripBudgetRow> Rows { get; } = new();

    private Guid _uid;
    private IReadOnlyDictionary<string, JsonElement>? _before;

    public TripBudgetSheetViewModel(Func<Task> saved) : base(saved) { }

    /// <summary>The trip's currency; empty when the trip has none set. The
    /// context's currencies are the choices.</summary>
    [ObservableProperty] public partial string Currency { get; set; } = "";

    /// <summary>The trip's rates: money in another currency, what it is worth
    /// in the trip's.</summary>
    public ObservableCollection<TripRateRow> Rates { get; } = new();

    /// <summary>The currency choices for the picker.</summary>
    public ObservableCollection<string> Currencies { get; } = new();

    public void Open(TravelContext context, Trip trip)
    {
        Context = context;
        _uid = context.Travel.Ids.GetValueOrDefault(trip.Path);
        IsNew = false;
        Heading = Loc.T("costs.budgetTitle");
        Message = "";
        Fill(Currencies, context.Currencies);
        Currency = trip.Currency ?? "";
        Fill(Rows, Enum.GetValues<BookingCategory>().Select(c => new TripBudgetRow(c)
        {
            AmountText = AmountText(trip.Budget
                .FirstOrDefault(b => TravelVocabulary.Category(b.Category) == c)?.Amount),
        }));
        Fill(Rates, trip.Rates.Select(r => new TripRateRow
        {
            Currency = r.Currency,
            RateText = r.Rate?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        }));
        // Snapshot taken after every field is filled, so Save can send only what changed since
        // opening; taken earlier it would mark every field as changed.
        _before = Fields();
        IsOpen = true;
    }

    [RelayCommand]
    private void AddRate() => Rates.Add(new TripRateRow());

    [RelayCommand]
    private void RemoveRate(TripRateRow? row)
    {
        // A null row from the command parameter is ignored.
        if (row is not null) Rates.Remove(row);
    }

    /// <summary>The currency is written upper-case. Rows with no amount are
    /// dropped; rates keep only the rows with a currency and a rate above
    /// zero.</summary>
    private Dictionary<string, JsonElement> Fields() => new()
    {
        ["currency"] = Writes.Json(Writes.Upper(Currency)),
        ["budget"] = Writes.Json(Rows
            .Where(r => Amount(r.AmountText) is not null)
            .Select(r => new { category = TravelVocabulary.Word(r.Category), amount = Amount(r.AmountText) })
            .ToList<object>()
            .AsReadOnly()),
        ["rates"] = Writes.Json(Rates
            .Where(r => Writes.Upper(r.Currency) is not null && Amount(r.RateText) is > 0)
            .Select(r => new { currency = Writes.Upper(r.Currency), rate = Amount(r.RateText) })
            .ToList<object>()
            .AsReadOnly()),
    };

    [RelayCommand]
    private async Task Save()
    {
        // A blank amount is allowed and means no allotment; only text that is there but does not
        // parse stops the save.
        if (Rows.Any(r => r.AmountText.Trim().Length > 0 && Amount(r.AmountText) is null))
        {
            Message = Loc.T("trips.amountInvalid");
            return;
        }
        // A rate row left fully blank is skipped here and dropped by Fields; a half-filled row, or
        // a rate of zero or less, stops the save.
        if (Rates.Any(r =>
                (r.Currency.Trim().Length > 0 || r.RateText.Trim().Length > 0)
                && (Writes.Upper(r.Currency) is null
                    || Amount(r.RateText) is not > 0)))
        {
            Message = Loc.T("costs.rateInvalid");
            return;
        }
        // The database is disposed even when the save throws, and the sheet stays open then; it
        // closes and reports only after a finished save.
        var db = AppServices.OpenDb();
        try
        {
            var writer = AppServices.WriterFor(db);
            // With no writer the save ends quietly: the sheet stays open and no message is shown.
            if (writer is null) return;
            await Writes.SaveAsync(writer, "trip", _uid, _before, Fields());
        }
        finally { if (db is not null) await db.DisposeAsync(); }
        IsOpen = false;
        await Saved();
    }
}
