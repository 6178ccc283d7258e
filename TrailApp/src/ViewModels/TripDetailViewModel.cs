using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Text;
using Trail.Engine.Travel;
using Trail.Engine.Travel.Costs;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// Shows one planned trip: the dated script, the cost picture, the
/// bookings and an overview, with a header and selectable tabs.
/// </summary>
public partial class TripDetailViewModel : ViewModelBase
{
    /// <summary>The currency a trip is reported in when it defines none.</summary>
    public const string HomeCurrency = "CHF";

    // --- Header -------------------------------------------------------

    /// <summary>The trip as read; <c>null</c> before one is shown.</summary>
    public Trail.Engine.Travel.Trip? Trip { get; private set; }

    /// <summary>The trip's stored identity.</summary>
    public Guid Uid { get; private set; }

    /// <summary>The roll-up the header and the cost tab are both built from.</summary>
    public TripCosts? Costs { get; private set; }

    // --- Tabs ---------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsItinerary), nameof(IsCosts), nameof(IsBookings), nameof(IsOverview))]
    private TripTab tab = TripTab.Itinerary;

    /// <summary>True while the dated script is on screen.</summary>
    public bool IsItinerary => Tab == TripTab.Itinerary;

    /// <summary>True while the cost picture is on screen.</summary>
    public bool IsCosts => Tab == TripTab.Costs;

    /// <summary>True while the booking table is on screen.</summary>
    public bool IsBookings => Tab == TripTab.Bookings;

    /// <summary>True while the place's own detail is on screen.</summary>
    public bool IsOverview => Tab == TripTab.Overview;

    /// <summary>Switches to one of the tabs.</summary>
    /// <param name="tab">Which one.</param>
    [RelayCommand]
    private void ShowTab(TripTab tab) => Tab = tab;

    // --- Header text ---------------------------------------------------

    [ObservableProperty] private string title = "";
    [ObservableProperty] private string subtitle = "";
    [ObservableProperty] private string meta = "";
    [ObservableProperty] private string dateText = "";

    /// <summary>Who is going, for the header.</summary>
    public ObservableCollection<string> Persons { get; } = new();

    /// <summary>The trip's own prose.</summary>
    [ObservableProperty] private string summary = "";

    /// <summary>The trip's text.</summary>
    public NoteTextViewModel Note { get; } = new();

    // --- Header totals -------------------------------------------------

    [ObservableProperty] private string plannedText = "";
    [ObservableProperty] private string committedText = "";
    [ObservableProperty] private string paidText = "";
    /// <summary>"Left" or, once overdrawn, "Over by".</summary>
    [ObservableProperty] private string leftText = "";
    [ObservableProperty] private bool isOverBudget;

    // --- Days ----------------------------------------------------------

    /// <summary>The trip's legs, stops and nights, day by day.</summary>
    public ObservableCollection<TripDayView> Days { get; } = new();

    /// <summary>Script that belongs to no day, shown after the days.</summary>
    public ObservableCollection<TripLineView> Unplaced { get; } = new();

    [ObservableProperty] private bool isEmpty;

    // --- Costs ---------------------------------------------------------

    /// <summary>Committed money by category.</summary>
    public ObservableCollection<CostRow> CategoryRows { get; } = new();

    /// <summary>Committed money in each foreign currency, with its rate.</summary>
    public ObservableCollection<CostRow> CurrencyRows { get; } = new();

    /// <summary>Priced but not yet committed, so expected spend reads apart.</summary>
    public ObservableCollection<EstimateView> OpenEstimates { get; } = new();

    /// <summary>The trip's optional items.</summary>
    public ObservableCollection<EstimateView> Extras { get; } = new();

    /// <summary>Total of the optional items, when there are any.</summary>
    [ObservableProperty] private string extrasTotal = "";

    /// <summary>Why the settlement suggests nothing, when it cannot.</summary>
    [ObservableProperty] private string settlementNote = "";

    /// <summary>Each person's net position.</summary>
    public ObservableCollection<string> Balances { get; } = new();

    // --- Bookings ------------------------------------------------------

    /// <summary>The trip's bookings, chronological.</summary>
    public ObservableCollection<BookingView> Bookings { get; } = new();

    /// <summary>The stored identity of each booking, by its path.</summary>
    public IReadOnlyDictionary<string, Guid> BookingIds { get; set; } = new Dictionary<string, Guid>();

    [ObservableProperty] private bool hasNoBookings;

    /// <summary>Suggested payments that square it, in words.</summary>
    public ObservableCollection<string> Transfers { get; } = new();

    /// <summary>How many days were built and how long it took.</summary>
    [ObservableProperty] private string timing = "";

    /// <summary>Fills every tab from one trip.</summary>
    /// <param name="trip">The trip to show.</param>
    /// <param name="uid">Its stored identity.</param>
    /// <param name="board">Everything the trip can refer to.</param>
    /// <param name="summary">The trip's own prose.</param>
    public void Show(Trail.Engine.Travel.Trip trip, Guid uid, TravelBoard board, string summary)
    {
        // The timing covers every build below, not just the days.
        var watch = Stopwatch.StartNew();
        Trip = trip;
        Uid = uid;
        Title = trip.Title;
        Subtitle = trip.Subtitle ?? "";
        // Empty parts are dropped so that the separator never appears twice or at either end.
        Meta = string.Join(" · ", new[] { trip.TravelType, TravelWords.Status(trip.EffectiveStatus), TravelWords.Stars(trip.Rating) }
                                      .Where(s => !string.IsNullOrWhiteSpace(s)));
        DateText = TravelWords.Dates(trip);
        Summary = summary;
        Replace(Persons, trip.PersonTitles);

        // The cost roll-up is built first because the days, the cost tab and the bookings all read
        // from this one instance.
        Costs = TripCosts.For(trip, board.Bookings, HomeCurrency);
        BuildDays(trip, Costs, board);
        BuildCosts(Costs);
        BuildBookings(Costs, board);
        BuildOverview(trip, board);

        // The day count is read after BuildDays has replaced Days.
        Timing = Loc.T("trips.timing", Days.Count, watch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Clears and refills in place, so bindings keep the same collection instance. Each item added
    /// raises its own change notice.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>Gives each line the path of the note its title names, when there is one.</summary>
    private static Func<TripLineView, TripLineView> Linker(Trail.Engine.Travel.Trip trip, TravelBoard board)
    {
        // Titles match regardless of case. A later list overwrites an earlier one on the same
        // title, so a place wins over a city, and a city over a state or country, with the same
        // name.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(IEnumerable<(string Title, string Path)> notes)
        {
            foreach (var (title, path) in notes)
                if (title.Length > 0 && path.Length > 0)
                    paths[title.Trim()] = path;
        }

        Add(board.Countries.Select(n => (n.Title, n.Path)));
        Add(board.States.Select(n => (n.Title, n.Path)));
        Add(board.Cities.Select(n => (n.Title, n.Path)));
        Add(board.Places.Select(n => (n.Title, n.Path)));
        Add(board.Vehicles.Select(n => (n.Title, n.Path)));
        Add(board.Excursions.Select(n => (n.Title, n.Path)));

        // Line titles may hold wikilink markup, so they are reduced to their display text and
        // trimmed before lookup, the same way the keys were trimmed.
        string? Find(string? title)
            => !string.IsNullOrEmpty(title)
               && paths.TryGetValue(Wikilinks.DisplayWikilinks(title).Trim(), out var path)
                ? path : null;

        return line =>
        {
            // Marker lines, such as arrivals, refer to no note and pass through untouched.
            if (line.Marker) return line;
            var index = line.Source.Index;
            // The index is checked against the list it names, so a source that points past the end
            // gets no link instead of throwing.
            var link = line.Source.List switch
            {
                TripList.Stops when index < trip.Stops.Count
                    => Find(trip.Stops[index].ExcursionTitle) ?? Find(trip.Stops[index].PlaceTitle),
                TripList.Nights when index < trip.Nights.Count
                    => Find(trip.Nights[index].AccommodationTitle),
                TripList.Transport when index < trip.Transport.Count
                    => Find(trip.Transport[index].VehicleTitle),
                _ => null
            };
            return line with { Link = link };
        };
    }

    /// <summary>The script day by day, and what fits no day.</summary>
    private void BuildDays(Trail.Engine.Travel.Trip trip, TripCosts costs, TravelBoard board)
    {
        var link = Linker(trip, board);
        var itinerary = TripItinerary.Build(trip);
        // Only the first estimate for each source prices a line. A second estimate for the same
        // stop, leg or night is left out here, though it may still count in the totals.
        var prices = costs.Estimates
            .GroupBy(e => e.Source)
            .ToDictionary(g => g.Key, g => g.First());
        // An estimate with no currency of its own is shown in the trip's reporting currency. An
        // item with no estimate gets an empty cost, not a zero.
        string Price(TripItemRef source)
            => prices.TryGetValue(source, out var estimate)
                ? Formats.Money(estimate.Amount, estimate.Currency ?? costs.Currency)
                : "";

        var placedLegs = new HashSet<int>();
        var placedNights = new HashSet<int>();
        var days = new List<TripDayView>();

        foreach (var day in itinerary.Days)
        {
            var lines = new List<TripLineView>();
            foreach (var entry in day.Entries)
            {
                switch (entry.Kind)
                {
                    case ItineraryEntryKind.Stop:
                        lines.Add(StopLine(entry, Price(entry.Source)));
                        break;
                    case ItineraryEntryKind.Leg or ItineraryEntryKind.LegDeparture:
                        // Record the leg as placed so it is not listed again under Unplaced.
                        placedLegs.Add(entry.Source.Index);
                        // First throws when a leg entry has no matching transport item, so the
                        // itinerary must list every leg that it places in a day.
                        lines.Add(LegLine(itinerary.Transport.First(t => t.Source == entry.Source),
                                          entry.Clock, Price(entry.Source)));
                        break;
                    case ItineraryEntryKind.Arrival:
                        // An arrival has no cost or details, and its final flag marks it as a
                        // marker line, so the linker passes it by.
                        lines.Add(new TripLineView(entry.Source, TravelWords.Clock(entry.Clock), Loc.T("line.Arrival"),
                                                   TravelWords.Route(entry.Route), "", "", false, true));
                        break;
                }
            }

            // A night goes under the day its stay begins, and only once.
            foreach (var night in itinerary.Nights)
            {
                // A stay with dates is matched on its first date. Only a stay without dates falls
                // back to its first day number. A night with no stay at all is never placed in a
                // day.
                var startsHere = night.Stay is { } stay
                    && (stay.Dates.Count > 0
                        ? stay.Dates[0] == day.Date
                        : stay.Days.Count > 0 && stay.Days[0] == day.Number);
                // Add returns false for a night already placed, so a date shared by two days still
                // shows the night once, under the first of them.
                if (startsHere && placedNights.Add(night.Source.Index))
                    lines.Add(NightLine(night, Price(night.Source)));
            }

            days.Add(DayView(day, lines.Select(link).ToList()));
        }

        Replace(Days, days);
        // Anything the days did not place is listed here, legs first and then nights, each in
        // itinerary order. It still gets the same prices and note links as placed lines.
        Replace(Unplaced, itinerary.Transport
            .Where(t => !placedLegs.Contains(t.Source.Index))
            .Select(t => LegLine(t, t.Clock, Price(t.Source)))
            .Concat(itinerary.Nights
                .Where(n => !placedNights.Contains(n.Source.Index))
                .Select(n => NightLine(n, Price(n.Source))))
            .Select(link));
        // The empty state shows only when there are neither days nor unplaced lines.
        IsEmpty = Days.Count == 0 && Unplaced.Count == 0;
    }

    /// <summary>One day's heading and its lines.</summary>
    private static TripDayView DayView(TripItineraryDay day, List<TripLineView> lines)
    {
        // A date that is not in "yyyy-MM-dd" form leaves the weekday and day-of-month blank, while
        // the heading still shows the raw date through DayShort.
        DateOnly? date = day.Date is { } text
            && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed : null;

        // A day without a number is labelled as undated.
        var label = day.Number is { } number ? Loc.T("trips.day", number) : Loc.T("trips.undated");
        var heading = string.Join(" · ", new[] { day.Date is null ? null : Formats.DayShort(day.Date), label }
                                             .Where(s => s is not null));

        return new TripDayView(day.Number, day.Date,
                               date is { } d ? Formats.Weekday(d) : "",
                               date?.Day.ToString(CultureInfo.CurrentCulture) ?? "",
                               label, heading, day.Title ?? "", day.Note, lines);
    }

    /// <summary>Whether an item is optional and, if so, taken.</summary>
    private static string Optional(ITripCostLine line)
        => !line.Optional ? ""
           : line.Chosen ? Loc.T("trips.optionalTaken")
           : Loc.T("trips.optional");

    /// <summary>One line per stop within a day.</summary>
    /// <param name="entry">The stop as placed in the itinerary.</param>
    /// <param name="cost">Its cost, already in words.</param>
    private static TripLineView StopLine(ItineraryEntry entry, string cost)
    {
        var stop = entry.Stop;
        // An excursion shows its place in brackets, for example "Hike (Lake)". A stop with neither
        // excursion nor place falls back to its note, and then to a generic name.
        var title = stop.ExcursionTitle is { } ex
            ? string.IsNullOrWhiteSpace(stop.PlaceTitle) ? ex : $"{ex} ({stop.PlaceTitle})"
            : stop.PlaceTitle ?? stop.Note ?? Loc.T("trips.unnamedStop");

        var details = new List<string>();
        // A stop with neither place nor excursion takes its note as the
        // title, and restating it would say the same thing twice.
        if ((stop.PlaceTitle is not null || stop.ExcursionTitle is not null)
            && !string.IsNullOrWhiteSpace(stop.Note))
            details.Add(stop.Note!);
        if (entry.EndsOn is { } ends)
            details.Add(Loc.T("trips.until", Formats.DayMonth(ends)));

        var stars = TravelWords.Stars(stop.Rating);
        if (stars is { Length: > 0 }) details.Add(stars);

        var optional = Optional(stop);
        if (optional is { Length: > 0 }) details.Add(optional);

        var type = stop.ExcursionTitle is null ? Loc.T("line.Stop") : Loc.T("line.Excursion");

        return new(entry.Source, TravelWords.Clock(entry.Clock), type, title,
                   string.Join(" · ", details), cost, entry.Untaken, false);
    }

    /// <summary>One line per leg, showing where it begins and ends.</summary>
    /// <param name="entry">The leg as placed in the itinerary.</param>
    /// <param name="clock">The time the line shows.</param>
    /// <param name="cost">Its cost, already in words.</param>
    private static TripLineView LegLine(ItineraryEntry entry, ClockSpan clock, string cost)
    {
        var leg = entry.Leg;
        var route = TravelWords.Route(entry.Route);
        // The route is preferred as the title, then the booking reference, then a generic name.
        // The service text is appended after a comma when there is any.
        var title = string.Join(", ", new[] { route.Length > 0 ? route : leg.Reference ?? Loc.T("trips.unnamedLeg"), entry.Service?.Text }
                                            .Where(s => !string.IsNullOrEmpty(s)));

        var details = new List<string> { TravelWords.Direction(leg) };
        if (!string.IsNullOrWhiteSpace(leg.Mode))
            details.Add(TravelWords.Mode(leg.Mode));

        // Places the leg passes.
        if (entry.Via.Count > 0)
            details.Add(Loc.T("trips.via", string.Join(", ", entry.Via)));
        if (!string.IsNullOrWhiteSpace(leg.VehicleTitle))
            details.Add(leg.VehicleTitle!);
        if (!string.IsNullOrWhiteSpace(leg.Reference))
            details.Add(leg.Reference!);
        // A leg that spans days states where it begins and ends and how
        // many nights it takes.
        if (entry.When is { StatesSpan: true } when)
            details.Add(Loc.T("trips.legSpan", TravelWords.Endpoint(when.Start),
                               TravelWords.Endpoint(when.End), when.Nights ?? 0));
        var optional = Optional(leg);
        if (optional is { Length: > 0 }) details.Add(optional);

        return new(entry.Source, TravelWords.Clock(clock), Loc.T("line.Leg"), title,
                   string.Join(" · ", details), cost, entry.Untaken, false);
    }

    /// <summary>One line per night, saying for which stretch it stands.</summary>
    private static TripLineView NightLine(ItineraryEntry entry, string cost)
    {
        var night = entry.Night;
        var details = new List<string>();
        // A span shows the whole stretch; one day against itself is
        // only the night's own line, so there is nothing more to say.
        if (entry.Stay is { } stay)
        {
            // Dates win over day numbers. Only the last element is shown, as the stretch's end.
            if (stay.Dates.Count > 1)
                details.Add(Loc.T("trips.until", Formats.DayMonth(stay.Dates[^1])));
            else if (stay.Days.Count > 1)
                details.Add(Loc.T("trips.untilDay", stay.Days[^1]));
        }

        var optional = Optional(night);
        if (optional is { Length: > 0 }) details.Add(optional);

        return new(entry.Source, "", Loc.T("line.Night"),
                   night.AccommodationTitle ?? Loc.T("trips.unnamedNight"),
                   string.Join(" · ", details), cost, entry.Untaken, false);
    }

    /// <summary>Cost totals by category and by currency.</summary>
    private void BuildCosts(TripCosts costs)
    {
        var currency = costs.Currency;
        string Money(decimal? amount) => amount is null ? "" : Formats.Money(amount, currency);

        var totals = costs.Totals;
        // The trip's own total wins. The sum of the category budgets is used only when the trip
        // gives none.
        var plannedTotal = costs.PlannedTotal ?? totals.PlannedTotal;
        PlannedText = plannedTotal is null ? Loc.T("costs.nothingYet") : Money(plannedTotal);
        CommittedText = totals.CommittedConverted is null ? Loc.T("costs.nothingYet") : Money(totals.CommittedConverted);
        PaidText = totals.PaidConverted is null ? Loc.T("costs.nothingYet") : Money(totals.PaidConverted);

        // The amount left is worked out only from a budget the trip states itself. A planned total
        // that comes only from the category totals fills the header but leaves this empty. Nothing
        // committed counts as zero, so a budget of 1000 with nothing committed leaves 1000.
        var left = costs.PlannedTotal is { } planned
            ? planned - (costs.Totals.CommittedConverted ?? 0m)
            : (decimal?)null;
        // A null amount left does not match "< 0", so a trip with no budget is never flagged as
        // over.
        IsOverBudget = left is < 0;
        // A negative amount left is shown as a positive "over by" figure. For example, -150 reads
        // as over by 150.
        LeftText = left is null
            ? ""
            : left < 0 ? Loc.T("costs.overBy", Money(-left)) : Money(left);

        Replace(CategoryRows, totals.ByCategory.Select(t => new CostRow(
            TravelWords.Category(t.Category),
            t.Planned is null ? Loc.T("costs.unbudgeted") : Money(t.Planned),
            Money(t.Committed),
            Money(t.Paid),
            t.Variance is { } v ? (v < 0 ? Loc.T("costs.overBy", Money(-v)) : Money(v)) : "",
            t.Variance is < 0)));

        // The reporting currency is left out because its amounts already stand in the category
        // rows. Only foreign currencies get a row and a rate.
        Replace(CurrencyRows, totals.ByCurrency
            .Where(t => t.Currency != currency)
            .Select(t => new CostRow(
            t.Currency, "",
            Formats.Money(t.Committed, t.Currency),
            Formats.Money(t.Paid, t.Currency),
            t.Rate is { } r
                ? Loc.T("costs.atRate", r.ToString("0.####", Loc.Culture), Money(t.ConvertedCommitted))
                : Loc.T("costs.noRate", t.Currency),
            t.Rate is null)));

        var words = TravelWords.EstimateWords;
        Replace(OpenEstimates, costs.EstimateLines.Select(l => new EstimateView(
            l.Estimate,
            l.Estimate.Label.Text(words),
            TravelWords.Category(l.Estimate.Category),
            Formats.Money(l.Estimate.Amount, l.Estimate.Currency ?? currency)!)));

        // The optional items, listed apart from the open estimates.
        Replace(Extras, costs.OptionalItems.Select(e => new EstimateView(
            e, e.Label.Text(words), TravelWords.Category(e.Category),
            Formats.Money(e.Amount, e.Currency ?? currency)!)));
        // The extras total shows only when there is a total and at least one listed item.
        ExtrasTotal = costs.OptionalTotal is { } optionalTotal && Extras.Count > 0
            ? Loc.T("costs.extrasTotal", Money(optionalTotal)) : "";

        var settlement = costs.Settlement;
        Replace(Balances, settlement.Balances.Select(b => Loc.T("costs.balanceLine",
            b.Person, Money(b.Paid), Money(b.Owed), Money(b.Balance))));

        Replace(Transfers, settlement.Transfers.Select(t =>
            Loc.T("costs.transferLine", t.From, t.To, Money(t.Amount))));
        // These checks run in order. With no balances there is nothing to say. With no transfers
        // the trip reads as square. Only when transfers exist and some currencies have no rate is
        // the note marked incomplete.
        SettlementNote = settlement.Balances.Count == 0 ? ""
            : settlement.Transfers.Count == 0 ? Loc.T("costs.alreadySquare")
            : settlement.UnconvertedCurrencies.Count > 0
            ? Loc.T("costs.settlementIncomplete", string.Join(", ", settlement.UnconvertedCurrencies))
            : "";
    }

    /// <summary>All bookings, chronological.</summary>
    private void BuildBookings(TripCosts costs, TravelBoard board)
    {
        // Dates are compared as ordinal strings, which keeps "yyyy-MM-dd" values in calendar
        // order. Undated bookings sort as "9999", after every dated one, and ties are broken by
        // title.
        Replace(Bookings, costs.Bookings
            .OrderBy(b => b.Date ?? "9999", StringComparer.Ordinal)
            .ThenBy(b => b.Title, StringComparer.CurrentCulture)
            .Select(b => new BookingView(
                b,
                BookingIds.GetValueOrDefault(b.Path),
                b.Title,
                string.Join(" · ", new[]
                {
                    TravelWords.Category(b.Category),
                    b.Date is null ? null : Formats.Date(b.Date),
                    b.SupplierTitle,
                    b.PayerTitle is null ? null : Loc.T("costs.paidBy", b.PayerTitle)
                }.Where(s => !string.IsNullOrEmpty(s))),
                TravelWords.Money(b.Amount, b.Currency ?? costs.Currency),
                TravelWords.BookingState(b.Status),
                b.Status is not (BookingStatus.Cancelled or BookingStatus.Refunded))));

        // Set after Replace so that the flag reflects the filled list.
        HasNoBookings = Bookings.Count == 0;
    }

    // --- Overview -----------------------------------------------------

    /// <summary>The hero picture, when the trip has one.</summary>
    [ObservableProperty] private PictureView? hero;

    /// <summary>The rest of the gallery, in order.</summary>
    public ObservableCollection<PictureView> Gallery { get; } = new();

    /// <summary>Highlights, one short line each.</summary>
    public ObservableCollection<string> Highlights { get; } = new();

    /// <summary>The trip's facts, each with its label.</summary>
    public ObservableCollection<PlaceFact> Facts { get; } = new();

    private void BuildOverview(Trail.Engine.Travel.Trip trip, TravelBoard board)
    {
        // The path is trimmed, and a blank image means no hero rather than a broken picture.
        var hero = string.IsNullOrWhiteSpace(trip.Image) ? null : new PictureView(trip.Image!.Trim(), null);
        Hero = hero;

        Replace(Gallery, trip.Gallery.Select(p => new PictureView(p.Image, p.Caption)));
        Replace(Highlights, trip.Highlights);

        var facts = new List<PlaceFact>();
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) facts.Add(new PlaceFact(label, value));
        }

        Add(Loc.T("trips.country"), trip.CountryTitle);
        // An empty city list joins to an empty string, which Add then skips.
        Add(Loc.T("trips.cities"), string.Join(", ", trip.CityTitles));
        Add(Loc.T("trips.travelType"), trip.TravelType);
        Add(Loc.T("trips.travelStatus"), TravelWords.Status(trip.EffectiveStatus));
        Add(Loc.T("trips.reviewStatus"), trip.ReviewStatus);
        Add(Loc.T("trips.rating"), TravelWords.Stars(trip.Rating));
        Add(Loc.T("trips.currency"), trip.Currency);
        Add(Loc.T("trips.extends"), trip.ExtendsTitle);
        // Extensions that the board cannot resolve are dropped instead of showing blanks.
        Add(Loc.T("trips.extensions"), string.Join(", ", trip.Extensions
            .Select(e => board.TripAt(e)?.Title)
            .Where(t => t is not null)));
        // An archived trip without a date still gets a fact, worded without one.
        if (trip.Archived)
            Add(Loc.T("trips.archivedOn"),
                trip.ArchivedOn is null ? Loc.T("trips.archived") : Formats.Date(trip.ArchivedOn));

        Replace(Facts, facts);
    }
}
