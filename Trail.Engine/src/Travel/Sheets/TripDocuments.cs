using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Text;
using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// Turns a trip into the data a trip document writes, with the wording already
/// decided.
/// </summary>
public static class TripDocuments
{
    public static TripDocument Build(TravelBoard board, Trip trip, string? noteBody,
        SheetWords words, SheetSettings settings, string today)
    {
        // A missing note body is read as an empty one, so the summary and the prose body still get
        // built and simply come out empty.
        var summary = SummaryBlock.ReadSummary(noteBody ?? "");
        var days = Days(board, trip, words, settings);
        var (costRows, totalRow, optionalGroup) = DocumentCosts(trip, words, settings);
        // The date is worded once here and used in both footer forms, with and without an author.
        var date = words.Date(today);

        return new TripDocument(
            Title: trip.Title,
            Subtitle: trip.Subtitle,
            Meta: [
                board.CountryAt(trip.Country)?.Title ?? trip.CountryTitle,
                SheetText.DateRange(trip, words, true),
                LengthLine(trip, words),
                trip.PersonTitles.Count > 0
                    ? words.T("tripDocument.travellers", ("names", JoinNames(trip.PersonTitles)))
                    : null,
            ],
            Hero: string.IsNullOrEmpty(trip.Image) ? null : Picture(null),
            Highlights: trip.Highlights,
            Overview: Prose.Blocks(summary),
            Days: days,
            Icons: LegIcons(days),
            Transport: Transport(board, trip, words, settings),
            Stays: Stays(trip, words, settings),
            TransportHint: TransportHint(trip, words),
            Costs: costRows,
            CostTotal: totalRow,
            CostOptional: optionalGroup,
            CostPerPerson: PerPerson(trip, words, settings),
            Extensions: Extensions(board, trip, words, settings),
            ExtensionsHint: trip.Extensions.Count > 0
                ? words.T("tripDocument.extensionsHint")
                : null,
            Gallery: trip.Gallery.Select(entry => Picture(entry.Caption)).ToList(),
            Labels: new TripDocumentLabels(
                FareChosen: words.T("tripDocument.variantChosen"),
                Highlights: words.T("tripDocument.highlights"),
                Overview: words.T("tripDocument.overview"),
                Itinerary: words.T("tripDocument.itinerary"),
                Transport: words.T("tripDocument.transport"),
                Stays: words.T("tripDocument.stays"),
                Costs: words.T("tripDocument.costs"),
                Extensions: words.T("tripDocument.extensions"),
                Gallery: words.T("tripDocument.gallery")),
            Caveat: words.T("tripDocument.caveat"),
            Footer: SheetCredit.Of(settings.ExportAuthor,
                author => words.T("tripDocument.footer", ("author", author), ("date", date)),
                () => words.T("tripDocument.footerAnonymous", ("date", date))));
    }

    /// <summary>
    /// Every picture is built with no source, only a caption. The poster has no caption either.
    /// </summary>
    private static TripDocumentPicture Picture(string? caption) => new(null, caption);

    /// <summary>
    /// The names joined by a plain comma.
    /// </summary>
    private static string JoinNames(IEnumerable<string> names) => string.Join(", ", names);

    /// <summary>
    /// The fares of any line with variants to show: a leg, a stay, a visit, a
    /// meal. An unnamed variant is numbered; a variant without a currency takes
    /// the line's, then the trip's, then the home currency.
    /// </summary>
    public static IReadOnlyList<TripDocumentFare> Fares(ITripCostLine line, Trip trip,
        SheetWords words, SheetSettings settings, TravelVehicle? vehicle = null) =>
        line.Variants.Select((variant, index) => new TripDocumentFare(
                variant.Name ?? words.T("itinerary.variantUnnamed", ("number", index + 1)),
                variant.Description ?? Cabins.Description(vehicle, variant.Name),
                variant.Cost is { } cost
                    ? words.Money(cost, variant.Currency ?? line.Currency
                        ?? trip.Currency ?? settings.HomeCurrency)
                    : null,
                variant.Chosen))
            .ToList();

    public static string? OptionalLabel(ITripCostLine line, Trip trip, SheetWords words,
        SheetSettings settings)
    {
        // A line that is not optional gets no label at all, chosen or not. The rest of this method
        // applies only to optional lines.
        if (!line.Optional) return null;
        var taking = line.Chosen
            ? words.T("tripDocument.optionalTaken")
            : words.T("tripDocument.optional");
        // When the line has variants, their fares already print the money, so the label says only
        // whether the line is taken. Repeating a figure here would show the cost twice.
        if (line.Variants.Count > 0) return taking;

        var figure = LineVariants.Figure(line);
        // An optional line with no cost figure still reads as optional or taken, just without an
        // amount.
        if (figure.Cost is not { } cost) return taking;

        // The figure's own currency comes first, then the trip's, then the home currency. This is
        // the same order Fares uses, minus the variant level.
        var money = words.Money(cost, figure.Currency ?? trip.Currency ?? settings.HomeCurrency);
        return $"{taking} · {money} {words.T(SheetKeys.Unit(figure.CostUnit))}";
    }

    /// <summary>
    /// Whose own cost this line is, once it names somebody who is not on the
    /// trip; a line with no persons, or every traveller of them (the common
    /// case of writing them out), reads as the default and needs saying
    /// nothing.
    /// </summary>
    public static string? LinePersons(IReadOnlyList<string> persons, Trip trip, SheetWords words) =>
        Settlements.NamesSomebodyElse(persons, trip.PersonTitles)
            ? words.T("tripDocument.onlyFor", ("names", JoinNames(persons)))
            : null;

    /// <summary>
    /// The days in order as the itinerary groups them, each with the legs
    /// arriving and departing on it and its stops with their fares.
    /// </summary>
    public static IReadOnlyList<TripDocumentDay> Days(TravelBoard board, Trip trip, SheetWords words,
        SheetSettings settings)
    {
        var departure = trip.Departure;
        // The spans are built once and shared by the day grouping and the arrival and departure
        // lookups. Those lookups return indexes into trip.Transport, so this list must stay in the
        // same order as trip.Transport.
        var spans = trip.Transport.Select(LegSpan.Of).ToList();
        return ItineraryDays.Days(trip.Stops, departure, trip.Days, spans)
            .Select(group =>
            {
                var day = new ItineraryDayId(group.Date, group.Number);
                // A day group without a number gets no "day N" heading. That lets undated or
                // unnumbered groups print without a made-up number.
                var label = group.Number is { } n
                    ? words.T("tripDocument.day", ("number", n))
                    : null;
                // A leg can show up twice: under its departure day and again under its arrival
                // day. Flights take their own departure wording; other modes share one.
                return new TripDocumentDay(
                    Label: label,
                    Arrivals: LegDays.ArrivingOn(spans, day, departure)
                        .Select(i => trip.Transport[i])
                        .Select(leg => new TripDocumentLegLine(
                            words.T("tripDocument.arrivals",
                                ("legs", SheetJourneys.LegArrivalText(leg, words))),
                            TravelModes.Icon(leg.Mode)))
                        .ToList(),
                    Departures: LegDays.DepartingOn(spans, day, departure)
                        .Select(i => trip.Transport[i])
                        .Select(leg => new TripDocumentLegLine(
                            words.T(TravelModes.IsFlight(leg.Mode)
                                    ? "tripDocument.flights"
                                    : "tripDocument.departures",
                                ("legs", SheetJourneys.LegDayText(leg, departure, words))),
                            TravelModes.Icon(leg.Mode)))
                        .ToList(),
                    Title: group.Title,
                    Date: group.Date is null ? null : SheetText.FormatDay(group.Date, words),
                    Note: group.Note,
                    Entries: group.Stops
                        .Select(i => trip.Stops[i])
                        .Select(stop => new TripDocumentEntry(
                            Time: SheetJourneys.StopClock(stop, departure, words),
                            Place: stop.PlaceTitle,
                            Excursion: stop.ExcursionTitle,
                            About: board.ExcursionAt(stop.Excursion)?.Description,
                            Note: stop.Note,
                            Optional: OptionalLabel(stop, trip, words, settings),
                            Persons: LinePersons(stop.Persons, trip, words),
                            Fares: Fares(stop, trip, words, settings)))
                        .ToList());
            })
            .ToList();
    }

    /// <summary>
    /// The trip's length in days, from its dates and every day its lines name.
    /// </summary>
    private static int? TripLength(Trip trip) =>
        RelativeDays.TripDayCount(trip.Departure, trip.Return,
            trip.Days.Select(day => (int?)day.Day)
                .Concat(trip.Stops.Select(stop => stop.Day))
                .Concat(trip.Nights.Select(night => night.CheckOutDay))
                .Concat(trip.Transport.Select(leg => leg.ToDay ?? leg.Day))
                .ToList());

    /// <summary>
    /// For example, ends on days 2 and 5 read "Day 2 → Day 5". Two ends on day 3 read just "Day 3".
    /// Null comes back only when neither end has a date or a day.
    /// </summary>
    private static string? JourneyWhen(RelativeEndpoint from, RelativeEndpoint to, string? departure,
        SheetWords words)
    {
        // Dates where either end has one, the same date shown once; otherwise
        // the day numbers of the ends, the same day shown once.
        var dates = new[] { RelativeDays.EndpointDate(from, departure), RelativeDays.EndpointDate(to, departure) }
            .Where(date => date is not null).Select(date => date!).ToList();
        if (dates.Count > 0)
        {
            // Dates are compared as raw strings before formatting. Two spellings of the same day
            // would therefore both be shown.
            return string.Join(" → ", dates.Distinct(StringComparer.Ordinal)
                .Select(date => SheetText.FormatDay(date, words)).Where(date => date is not null));
        }

        var days = new[] { from.Day, to.Day }.Where(day => day is not null).Select(day => day!.Value)
            .Distinct().ToList();
        return days.Count == 0
            ? null
            : string.Join(" → ", days.Select(day => words.T("tripDocument.day", ("number", day))));
    }

    /// <summary>
    /// One entry per leg, in the trip's order, with its direction, route
    /// details and fares.
    /// </summary>
    public static IReadOnlyList<TripDocumentJourney> Transport(TravelBoard board, Trip trip, SheetWords words,
        SheetSettings settings)
    {
        // The joiner is looked up once and reused for every leg's route.
        var joiner = words.T("itinerary.legJoiner");

        return trip.Transport.Select(leg =>
        {
            var vehicle = board.VehicleAt(leg.Vehicle);
            var when = SheetJourneys.LegWhen(leg, trip.Departure, words);
            // Empty parts are dropped, so no stray " · " separators appear. The direction word is
            // never empty, so details is seldom blank.
            var details = string.Join(" · ", new[]
                {
                    words.T(leg.IsInbound
                        ? "itinerary.inbound"
                        : "itinerary.outbound"),
                    SheetJourneys.LegVia(leg, words),
                    SheetJourneys.LegService(leg),
                    leg.VehicleTitle,
                    leg.Reference,
                }.Where(part => !string.IsNullOrEmpty(part)));
            return new TripDocumentJourney(
                Time: SheetJourneys.LegClock(leg, trip.Departure, words),
                Label: SheetJourneys.LegRoute(leg, joiner) ?? words.T("itinerary.unnamedLeg"),
                Detail: details == "" ? null : details,
                About: vehicle?.Description,
                When: when,
                Fares: Fares(leg, trip, words, settings, vehicle),
                Optional: OptionalLabel(leg, trip, words, settings),
                Persons: LinePersons(leg.Persons, trip, words),
                Rooms: []);
        }).ToList();
    }

    /// <summary>
    /// A key for a night: the place folded for case, with its check-in and
    /// check-out, the day figure taken before the written time.
    /// </summary>
    internal static string StayKey(TripNight night) =>
        string.Join('|', CaseFold.Fold(night.AccommodationTitle),
            night.CheckInDay?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                ?? night.CheckIn ?? "",
            night.CheckOutDay?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                ?? night.CheckOut ?? "");

    /// <summary>
    /// Nights sharing a key, grouped in the order each key first appears.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<TripNight>> StayGroups(IEnumerable<TripNight> nights)
    {
        var groups = new List<List<TripNight>>();
        var open = new Dictionary<string, List<TripNight>>(StringComparer.Ordinal);
        foreach (var night in nights)
        {
            var key = StayKey(night);
            // The first night with a given key opens a group, and it is added to the groups list
            // at that moment. Later nights with the same key join that group. Groups therefore
            // keep the order in which their keys first appear. Nights in a group need not be
            // adjacent.
            if (open.TryGetValue(key, out var group)) group.Add(night);
            else groups.Add(open[key] = [night]);
        }
        return groups;
    }

    /// <summary>
    /// One entry per group of nights (see <see cref="StayGroups"/>), in nights
    /// order. The rooms ride the one entry when a group has several.
    /// </summary>
    public static IReadOnlyList<TripDocumentJourney> Stays(Trip trip, SheetWords words, SheetSettings settings) => StayGroups(trip.Nights)
        .Select(nights =>
        {
            // All nights in a group share a key, so the first one's title and check-in and
            // check-out stand for the whole group.
            var night = nights[0];
            // A single night carries its fares, optional label and persons on the entry itself.
            // With several nights those move onto one room each and stay empty on the entry, so
            // nothing is shown twice.
            var single = nights.Count == 1;
            var rooms = single
                ? (IReadOnlyList<TripDocumentRoom>)[]
                : nights.Select(night => new TripDocumentRoom(
                        night.Persons.Count > 0 ? JoinNames(night.Persons) : null,
                        OptionalLabel(night, trip, words, settings),
                        Fares(night, trip, words, settings))).ToList();
            return new TripDocumentJourney(
                Time: null,
                Label: night.AccommodationTitle ?? words.T("itinerary.unnamedNight"),
                Detail: null,
                About: null,
                When: JourneyWhen(new RelativeEndpoint(night.CheckInDay, night.CheckIn),
                    new RelativeEndpoint(night.CheckOutDay, night.CheckOut), trip.Departure, words),
                Fares: single ? Fares(night, trip, words, settings) : [],
                Optional: single ? OptionalLabel(night, trip, words, settings) : null,
                Persons: single ? LinePersons(night.Persons, trip, words) : null,
                Rooms: rooms);
        })
        .ToList();

    /// <summary>
    /// Where the transport falls outside the days the itinerary names:
    /// somewhere ahead of the first, somewhere behind the last, or both.
    /// </summary>
    public static string? TransportHint(Trip trip, SheetWords words)
    {
        // The length is needed only to spot legs after the end. When it cannot be worked out, no
        // "after" hint is ever given.
        var length = TripLength(trip);
        var days = trip.Transport
            .SelectMany(leg => new[] { leg.Day, leg.ToDay })
            .Where(day => day is not null).Select(day => day!.Value).ToList();
        // Day 1 is the first day of the trip, so any day 0 or below lies before it.
        var before = days.Any(day => day < 1);
        var after = length is { } end && days.Any(day => day > end);
        // When both hints apply, they are joined by a space in the order before, then after.
        return !before && !after
            ? null
            : string.Join(' ', new[]
                {
                    before ? words.T("tripDocument.beforeStart") : null,
                    after ? words.T("tripDocument.afterEnd") : null,
                }.Where(part => part is not null));
    }

    /// <summary>
    /// An extension's planned total in its own currency, or null where it has
    /// none.
    /// </summary>
    private static string? ExtensionTotal(Trip trip, SheetWords words, SheetSettings settings)
    {
        // An extension is priced in its own currency, falling back to home, not in the parent
        // trip's currency.
        var currency = trip.Currency ?? settings.HomeCurrency;
        var planned = Estimates.PlannedTotal(Estimates.PlannedByCategory(trip.Budget,
            Estimates.Planned(Estimates.ForTrip(trip)), currency));
        return planned is { } total ? words.Money(total, currency) : null;
    }

    /// <summary>
    /// The trips this one extends into, each with its dates and planned total;
    /// one that cannot be found is left out.
    /// </summary>
    public static IReadOnlyList<TripDocumentExtension> Extensions(TravelBoard board, Trip trip,
        SheetWords words, SheetSettings settings) => trip.Extensions.Select(board.TripAt).OfType<Trip>()
        .Select(extension => new TripDocumentExtension(
            extension.Title,
            When: JourneyWhen(new RelativeEndpoint(null, extension.Departure),
                new RelativeEndpoint(null, extension.Return), extension.Departure, words),
            extension.Subtitle,
            Total: ExtensionTotal(extension, words, settings)))
        .ToList();

    /// <summary>
    /// What each traveller pays, as Settlements splits it; nothing where fewer
    /// than two travellers have a share.
    /// </summary>
    public static TripDocumentPerPerson? PerPerson(Trip trip, SheetWords words, SheetSettings settings)
    {
        var currency = trip.Currency ?? settings.HomeCurrency;
        var labels = words.EstimateLabels();
        // Travellers with no items are dropped before counting. A trip with one paying traveller
        // therefore gets no per-person section at all.
        var shares = Settlements.PerPerson(Estimates.ForTrip(trip), trip.PersonTitles, currency)
            .Where(share => share.Items.Count > 0).ToList();
        // With fewer than two shares, the split would only repeat the trip total.
        if (shares.Count < 2) return null;

        return new TripDocumentPerPerson(
            Label: words.T("tripDocument.perPerson"),
            Hint: trip.Budget.Count > 0 ? words.T("tripDocument.perPersonHint") : null,
            People: shares.Select(share =>
            {
                // The "share of" note appears only for per-person or per-night lines split among
                // more than one person. For example, a night costing 300 shared by 3 shows an
                // amount of 100 with a note naming 3 and 300.
                var lines = share.Items.Select(item => new TripDocumentPersonLine(
                    Label: item.Label.Text(labels),
                    Detail: item.SharedBy > 1
                            && item.Unit is CostUnit.PerPerson or CostUnit.Night
                        ? words.T("tripDocument.shareOf",
                            ("count", item.SharedBy),
                            ("amount", words.Money(item.LineAmount, item.Currency ?? currency)))
                        : null,
                    Amount: words.Money(item.Amount, item.Currency ?? currency))).ToList();
                // A share with no total gets no total row. A partial total is worded so the reader
                // knows it leaves something out.
                return new TripDocumentPersonShare(
                    share.Person, lines,
                    Total: share.Total is { } total
                        ? new TripDocumentCostRow(
                            share.Partial
                                ? words.T("tripDocument.perPersonPartial")
                                : words.T("costs.planned"),
                            words.Money(total, currency))
                        : null);
            }).ToList());
    }

    /// <summary>
    /// The planned cost rows by category with their total, and the optional
    /// rows as a group; no rows and no total where nothing is planned.
    /// </summary>
    private static (IReadOnlyList<TripDocumentCostRow> Rows, TripDocumentCostRow? Total, TripDocumentOptional? OptionalGroup) DocumentCosts(
        Trip trip, SheetWords words, SheetSettings settings)
    {
        var currency = trip.Currency ?? settings.HomeCurrency;
        var labels = words.EstimateLabels();
        var estimates = Estimates.ForTrip(trip);
        var plan = Estimates.PlannedByCategory(trip.Budget, Estimates.Planned(estimates), currency);
        var planned = Estimates.PlannedTotal(plan);
        // The all-optional total is worked out apart from the listed optional rows. The group
        // shows that row only when this total exists.
        var optional = Estimates.OptionalTotal(trip, currency);

        var options = Estimates.Optional(estimates)
            .Select(item => new TripDocumentCostRow(
                item.Label.Text(labels), words.Money(item.Amount, item.Currency ?? currency)))
            .ToList();
        // When there are no optional rows, there is no optional group, even if an optional total
        // could be computed.
        var group = options.Count == 0 ? null
            : new TripDocumentOptional(
                Label: words.T("tripDocument.optionalTotal"),
                Lines: options,
                Ceiling: optional is { } ceiling
                    ? new TripDocumentCostRow(
                        words.T("costs.optionalAll"), words.Money(ceiling, currency))
                    : null);

        // When nothing is planned, no category rows and no total are returned. The optional group
        // is still passed back, so optional extras print even without a plan.
        if (planned is not { } total) return ([], null, group);
        // The rows follow the order in which the plan lists its categories. The total comes from
        // the same plan, so the two agree.
        var rows = plan
            .Select(line => new TripDocumentCostRow(
                words.T(SheetKeys.Category(line.Category)), words.Money(line.Amount, currency)))
            .ToList();
        return (rows, new TripDocumentCostRow(words.T("costs.planned"), words.Money(total, currency)), group);
    }

    private static string? LengthLine(Trip trip, SheetWords words)
    {
        // A length of zero or below, or one that cannot be derived, prints no length line rather
        // than "0 days".
        if (TripLength(trip) is not { } length) return null;
        return length > 0 ? words.T("tripDocument.days", ("count", length)) : null;
    }

    /// <summary>
    /// What the days carry on the route, each kind once.
    /// </summary>
    private static IReadOnlyList<string> LegIcons(IEnumerable<TripDocumentDay> days) => days
        .SelectMany(day => day.Arrivals.Concat(day.Departures)).Select(line => line.Icon)
        .Distinct(StringComparer.Ordinal).ToList();
}
