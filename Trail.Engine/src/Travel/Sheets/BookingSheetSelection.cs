using Trail.Engine.Ledger;
using Trail.Engine.Text;
using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The booking sheet's argument. Given the board, the trip and its bookings, what goes on the
/// paper - and what each booking still needs. The price is in its own currency, and a line whose
/// figure is only assumed carries no price at all.
/// </summary>
public static class BookingSheetSelection
{
    static bool IsBooked(TravelBooking booking) => booking.Status is BookingStatus.Tentative or BookingStatus.Booked;

    static BookingState StateFrom(IEnumerable<TravelBooking> bookings)
    {
        var booked = bookings.Where(IsBooked).ToList();
        // The reference comes from the first tentative or booked match that has one, so a later
        // booking's reference is never shown when an earlier one has it.
        return new BookingState(booked.Count > 0, booked.FirstOrDefault(b => !string.IsNullOrEmpty(b.Reference))?.Reference);
    }

    static BookingWhen When(RelativeEndpoint point, string departure) => new(RelativeDays.EndpointDate(point, departure), point.Day);

    /// <summary>
    /// The currency falls back from the figure to the trip and then to the home currency, so a
    /// price always carries one.
    /// </summary>
    static string CurrencyOf(string? figureCurrency, Trip trip, BookingSheetOptions options) => figureCurrency ?? trip.Currency ?? options.HomeCurrency;

    static BookingPrice? PriceOf(ITripCostLine line, Trip trip, BookingSheetOptions options, TripNight? stay)
    {
        var figure = LineVariants.Figure(line);
        // An assumed figure, or one with no cost, gives no price, so the line adds nothing to any
        // currency total.
        if (figure.Assumed || figure.Cost is not { } rate) return null;
        var cost = LineCosts.Of(new LineCostInput
        {
            Cost = rate,
            Unit = figure.CostUnit,
            Persons = line.Persons,
            Participants = trip.PersonTitles,
            CheckIn = stay?.CheckIn,
            CheckOut = stay?.CheckOut,
            CheckInDay = stay?.CheckInDay,
            CheckOutDay = stay?.CheckOutDay,
        });
        // Where the computed cost has no amount, the rate itself stands as the total.
        return new BookingPrice(rate, CurrencyOf(figure.Currency, trip, options), figure.CostUnit, cost.Amount ?? rate);
    }

    static IReadOnlyList<BookingOption> OptionsOf(ITripCostLine line, Trip trip, BookingSheetOptions options)
    {
        var list = new List<BookingOption>();
        // An option without its own currency takes the line's, then the trip's, then the home
        // currency.
        list.AddRange(line.Variants.Select(v => new BookingOption(v.Name, v.Cost, CurrencyOf(v.Currency ?? line.Currency, trip, options), v.CostUnit)));
        return list;
    }

    static IReadOnlyList<string>? PersonsOf(ITripCostLine line, Trip trip) =>
        Settlements.NamesSomebodyElse(line.Persons, trip.PersonTitles) ? line.Persons.ToArray() : null;

    // A picked option's wording is the trip's own figure, so it wins; a car on the ferry shows
    // what it says about itself only where the trip says nothing.
    static BookingChoice? ChoiceOf(ITripCostLine line, TravelVehicle? vehicle = null)
    {
        var chosen = LineVariants.Chosen(line);
        return chosen is null ? null : new BookingChoice(chosen.Name, chosen.Description ?? Cabins.Description(vehicle, chosen.Name));
    }

    static bool ChoiceOpen(ITripCostLine line) => line.Variants.Count > 0 && LineVariants.Chosen(line) is null;

    /// <summary>
    /// Sorts stably by tier, then by date or day number, then by departure text, with lines that
    /// have none after those that do, and otherwise keeps the input order; the index tie-break keeps equal keys as
    /// given.
    /// </summary>
    static List<T> ByWhen<T>(IReadOnlyList<T> items, Func<T, (BookingWhen When, string? From)> key)
    {
        var keyed = items.Select((item, index) => (Item: item, Index: index, Key: key(item))).ToList();
        keyed.Sort((a, b) =>
        {
            int tier = Tier(a.Key.When), other = Tier(b.Key.When);
            if (tier != other) return tier - other;
            if (tier == 0)
            {
                // Dates compare as ordinal strings, so the order follows the calendar only while
                // every date has the same fixed-width form.
                var byDate = string.CompareOrdinal(a.Key.When.Date ?? "", b.Key.When.Date ?? "");
                if (byDate != 0) return Math.Sign(byDate);
            }
            else if (tier == 1)
            {
                var byDay = (a.Key.When.Day ?? 0) - (b.Key.When.Day ?? 0);
                if (byDay != 0) return byDay;
            }
            // Undated, dayless lines skip the departure comparison and keep their input order.
            if (tier != 2 && string.IsNullOrEmpty(a.Key.From) != string.IsNullOrEmpty(b.Key.From))
                return string.IsNullOrEmpty(a.Key.From) ? 1 : -1;
            if (tier != 2 && !string.IsNullOrEmpty(a.Key.From) && !string.IsNullOrEmpty(b.Key.From) && a.Key.From != b.Key.From)
                return Math.Sign(string.CompareOrdinal(a.Key.From, b.Key.From));
            return a.Index - b.Index;
        });
        return keyed.Select(k => k.Item).ToList();
    }

    // A leg driven by car keeps no timetable, so a missing departure time is not asked for.
    static bool Timetabled(string? mode) => mode is null || JsText.Trim(mode) != "car";

    static string? LegSubject(TripLeg leg, string joiner)
    {
        var service = string.Join(' ', new[] { leg.Carrier, leg.Number }.Where(part => !string.IsNullOrEmpty(part)));
        // The route comes first, then carrier and number, then the vehicle title; an empty
        // carrier-and-number string counts as missing.
        return SheetJourneys.LegRoute(leg, joiner) ?? (service == "" ? null : service) ?? leg.VehicleTitle;
    }

    public static BookingSheetLines Lines(TravelBoard board, Trip trip, IReadOnlyList<TravelBooking> bookings, BookingSheetOptions options)
    {
        var departure = trip.Departure;
        var open = new List<BookingOpenItem>();

        // A line that does not count in the plan yet is listed as open and left off the sheet;
        // the same rule holds for a leg, a stay and an excursion alike.
        bool activeAndDated(ITripCostLine line, BookingSection section, string subject, BookingWhen start)
        {
            if (!LineVariants.CountsInPlan(line))
            {
                // An undecided line with options lists those options and no single price; one
                // without options shows its own figure.
                open.Add(new BookingOpenUndecided(section, subject, start, line.Variants.Count > 0 ? null : PriceOf(line, trip, options, null), OptionsOf(line, trip, options)));
                return false;
            }
            if (ChoiceOpen(line)) open.Add(new BookingOpenVariant(section, subject, OptionsOf(line, trip, options)));
            if (start.Date is null) open.Add(new BookingOpenUndated(section, subject, start.Day));
            return true;
        }

        var legs = new List<BookingLegLine>();
        foreach (var leg in trip.Transport)
        {
            var section = TravelModes.IsFlight(leg.Mode) ? BookingSection.Flight : BookingSection.Transport;
            var subject = LegSubject(leg, options.Joiner);
            var start = When(new RelativeEndpoint(leg.Day, leg.From), departure);
            if (!activeAndDated(leg, section, subject, start)) continue;

            var departsAt = RelativeDays.ClockTime(leg.From);
            // Only a timetabled leg without a departure time is listed as open.
            if (departsAt is null && Timetabled(leg.Mode)) open.Add(new BookingOpenNoTime(section, subject));
            var nights = JourneyText.LegNights(LegSpan.Of(leg), departure);
            var vehicle = board.VehicleAt(leg.Vehicle);
            legs.Add(new BookingLegLine(
                section,
                leg.IsInbound ? "inbound" : "outbound",
                leg.Mode, leg.Carrier, leg.Number, leg.VehicleTitle, leg.Origin, leg.Destination,
                start,
                nights is null ? null : When(new RelativeEndpoint(leg.ToDay, leg.To), departure),
                nights, departsAt, RelativeDays.ClockTime(leg.To),
                new List<BookingSegment>(leg.Segments.Select(segment => new BookingSegment(
                    segment.Carrier ?? leg.Carrier, segment.Number, segment.Origin, segment.Destination,
                    When(new RelativeEndpoint(segment.Day, segment.From), departure),
                    JourneyText.LegNights(LegSpan.Of(segment), departure), RelativeDays.ClockTime(segment.From), RelativeDays.ClockTime(segment.To)))),
                PersonsOf(leg, trip), ChoiceOf(leg, vehicle), ChoiceOpen(leg), PriceOf(leg, trip, options, null), leg.Optional,
                new BookingState(leg.Reference is not null, leg.Reference)));
        }

        // Nights grouped into one stay make one line, with a room for each of their rows.
        var stays = new List<BookingStayLine>();
        foreach (var nights in TripDocuments.StayGroups(trip.Nights))
        {
            var first = nights[0];
            var subject = first.AccommodationTitle;
            var checkIn = When(new RelativeEndpoint(first.CheckInDay, first.CheckIn), departure);
            var checkOut = When(new RelativeEndpoint(first.CheckOutDay, first.CheckOut), departure);

            var rooms = new List<BookingRoom>();
            foreach (var night in nights)
            {
                // An undecided night goes through the shared check only so that it is listed as
                // open; its result is ignored and the night gets no room.
                if (!LineVariants.CountsInPlan(night))
                {
                    activeAndDated(night, BookingSection.Hotel, subject, checkIn);
                    continue;
                }
                // The undated check waits until the group is known to have a room, so a group of
                // undecided nights is not also reported as undated.
                if (ChoiceOpen(night)) open.Add(new BookingOpenVariant(BookingSection.Hotel, subject, OptionsOf(night, trip, options)));
                // Each room is priced across the first night's check-in and check-out, since the
                // whole group shares one line.
                rooms.Add(new BookingRoom(PersonsOf(night, trip), ChoiceOf(night), ChoiceOpen(night), PriceOf(night, trip, options, first), night.Optional,
                    StateFrom(BookingMatch.ForPlace(bookings, night.AccommodationTitle))));
            }
            // A stay whose nights are all undecided gets no line on the sheet.
            if (rooms.Count == 0) continue;
            if (checkIn.Date is null) open.Add(new BookingOpenUndated(BookingSection.Hotel, subject, checkIn.Day));

            var place = board.PlaceAt(first.Accommodation);
            stays.Add(new BookingStayLine(
                BookingSection.Hotel, first.AccommodationTitle, place?.CityTitle, place?.Address, place?.Website,
                checkIn, checkOut,
                LineCosts.NightsBetweenDays(first.CheckInDay, first.CheckOutDay) ?? LineCosts.NightsBetween(first.CheckIn, first.CheckOut),
                rooms,
                StateFrom(BookingMatch.ForPlace(bookings, first.AccommodationTitle))));
        }

        // A stop counts as an excursion when it carries an excursion title; the excursion record
        // supplies its code, duration and operator. Place names are counted so that a booking
        // under a place's name is only taken for a place that occurs once.
        var occurrences = trip.Stops.Where(stop => stop.ExcursionTitle is not null).ToList();
        var places = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var stop in occurrences)
        {
            var key = CaseFold.Fold(stop.PlaceTitle);
            // A place with an empty folded name is not counted, so a booking under an empty name
            // is never matched by place.
            if (key != "") places[key] = places.GetValueOrDefault(key) + 1;
        }

        var excursions = new List<BookingExcursionLine>();
        foreach (var stop in occurrences)
        {
            var subject = stop.ExcursionTitle ?? "";
            var start = When(new RelativeEndpoint(stop.Day, stop.From), departure);
            if (!activeAndDated(stop, BookingSection.Excursion, subject, start)) continue;
            var named = BookingMatch.ForPlace(bookings, subject);
            // Bookings under the excursion's own name win; failing those, a booking under the
            // place's name counts where that place occurs only once.
            var matching = named.Count > 0 || places.GetValueOrDefault(CaseFold.Fold(stop.PlaceTitle)) != 1
                ? named : BookingMatch.ForPlace(bookings, stop.PlaceTitle);
            var excursion = board.ExcursionAt(stop.Excursion);
            excursions.Add(new BookingExcursionLine(
                BookingSection.Excursion, subject,
                stop.PlaceTitle, start,
                RelativeDays.ClockTime(stop.From), RelativeDays.ClockTime(stop.To),
                JourneyText.StopEndsNextDay(stop.Day, stop.From, stop.To),
                excursion?.Code, excursion?.Duration, excursion?.OperatorTitle,
                PersonsOf(stop, trip), ChoiceOf(stop), ChoiceOpen(stop), PriceOf(stop, trip, options, null), stop.Optional,
                StateFrom(matching)));
        }

        // Flights and other transport are sorted apart, and each sort uses the departure text as
        // its tie-break.
        var sortedFlights = ByWhen(legs.Where(leg => leg.Section == BookingSection.Flight).ToList(), leg => (leg.Start, leg.Departs));
        var sortedTransport = ByWhen(legs.Where(leg => leg.Section == BookingSection.Transport).ToList(), leg => (leg.Start, leg.Departs));
        var sortedStays = ByWhen(stays, stay => (stay.CheckIn, (string?)null));
        var sortedExcursions = ByWhen(excursions, line => (line.Start, line.From));

        // Currencies are listed in the order their first price appears: flights, transport, stays,
        // then excursions.
        var sums = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        void add(BookingPrice? price)
        {
            if (price is null) return;
            // Rounding to cents after each addition keeps every running total in whole cents.
            sums[price.Currency] = Balances.RoundCents(sums.GetValueOrDefault(price.Currency) + price.Total);
        }

        foreach (var leg in sortedFlights.Concat(sortedTransport)) add(leg.Price);
        foreach (var stay in sortedStays)
            foreach (var room in stay.Rooms) add(room.Price);
        foreach (var line in sortedExcursions) add(line.Price);

        return new BookingSheetLines(
            trip.PersonTitles.ToArray(), sortedFlights, sortedStays, sortedTransport, sortedExcursions,
            new List<BookingTotal>(sums.Select(p => new BookingTotal(p.Key, p.Value))), open);
    }

    // Dated lines come first, then lines with only a day number, then lines with neither.
    internal static int Tier(BookingWhen at) => at.Date is not null ? 0 : at.Day is not null ? 1 : 2;
}
