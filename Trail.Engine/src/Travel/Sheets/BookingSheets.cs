namespace Trail.Engine.Travel.Sheets;

using Trail.Engine.Travel.Costs;

/// <summary>
/// Builds the booking sheet — the booking list for one trip.
/// Like the itinerary, it tells the story and does not count: where the flights, the nights,
/// the trains and the tours stand, chosen or still open, booked or paid for, down to the
/// versions that have not been decided.
/// </summary>
public static class BookingSheets
{
    /// <summary>
    /// The booking sheet of one trip.
    /// </summary>
    public static BookingSheet For(TravelBoard board, Trip trip, SheetWords words,
        SheetSettings settings, string today)
        => Build(board, trip, TripBookings(trip, board.Bookings), words, settings, today);

    /// <summary>
    /// The bookings that belong to a trip.
    /// </summary>
    public static IReadOnlyList<TravelBooking> TripBookings(Trip trip,
        IEnumerable<TravelBooking> bookings) => BookingMatch.ForTripFolded(bookings, trip);

    /// <summary>
    /// The sheet of given bookings — the common step behind <see cref="For"/>.
    /// </summary>
    public static BookingSheet Build(TravelBoard board, Trip trip,
        IReadOnlyList<TravelBooking> bookings, SheetWords words, SheetSettings settings,
        string today)
    {
        // The leg joiner passed here is the same word that RouteText uses, so joined legs and
        // route cells read alike.
        var lines = BookingSheetSelection.Lines(board, trip, bookings,
            new BookingSheetOptions(settings.HomeCurrency, Joiner: words.T("itinerary.legJoiner")));

        IReadOnlyList<string> openSentences = OpenSentences(lines.Open, words);
        // Open variants and undecided versions mean the totals leave out choices still to be made,
        // so this flag alone decides whether the totals carry their note.
        var hasOpenVariants = lines.Open.Any(item =>
            item is BookingOpenVariant or BookingOpenUndecided);

        // The date is formatted once and shared by both footer forms.
        string date = words.Date(today);
        string title = words.T("bookingSheet.title", ("trip", trip.Title));
        // The board's country title wins; the trip's own stored title is only the fallback, and
        // both may be missing.
        string? country = board.CountryAt(trip.Country)?.Title ?? trip.CountryTitle;
        string? dateRange = SheetText.DateRange(trip, words, true);

        var travellers = new BookingSheetTravellers(
            words.T("bookingSheet.travellers"),
            new[] {
                words.T("bookingSheet.name"),
                words.T("bookingSheet.birthDate"),
                words.T("bookingSheet.passportName"),
            },
            lines.Travellers);

        IReadOnlyList<BookingSheetTable> tables =
        [
            FlightsTable(lines, words),
            HotelsTable(lines, words),
            TransportTable(lines, words),
            ExcursionsTable(lines, words),
        ];

        // No totals at all gives no totals block, rather than a heading with an empty list; each
        // currency stays its own line and is never converted into another.
        BookingSheetTotals? totals = lines.Totals.Count == 0 ? null : new BookingSheetTotals(
            words.T("bookingSheet.total"),
            lines.Totals.Select(total => words.Money(total.Amount, total.Currency)).ToList(),
            hasOpenVariants ? words.T("bookingSheet.totalNote") : null);

        // The open block is left out entirely when there is nothing open, so the sheet shows no
        // empty heading.
        BookingSheetOpen? open = openSentences.Count == 0 ? null : new BookingSheetOpen(
            words.T("bookingSheet.openHeading"),
            openSentences);

        string caveat = words.T("bookingSheet.caveat");

        // Only the author who types his name gets it at the bottom; an anonymous export
        // closes with the date alone.
        string credit = SheetCredit.Of(
            settings.ExportAuthor,
            author => words.T("bookingSheet.footer", ("author", author), ("date", date)),
            () => words.T("bookingSheet.footerAnonymous", ("date", date)));

        return new BookingSheet(title, country, dateRange, travellers, tables, totals, open,
            caveat, credit);
    }

    // ---- Presenting booking facts as cells ----------------------------------------------

    /// <summary>
    /// A booking moment in words: the full date when the plan has one, and the day for the
    /// one that has only the day.
    /// </summary>
    private static string? WhenText(BookingWhen at, SheetWords words)
        => SheetText.FormatDay(at.Date, words)
            ?? (at.Day.HasValue
                ? words.T("tripDocument.day", ("number", at.Day!.Value))
                : null);

    /// <summary>
    /// A cost duration in words.
    /// </summary>
    private static string UnitText(CostUnit unit, SheetWords words)
        => words.T(SheetKeys.Unit(unit));

    /// <summary>
    /// The price cell: the stated total with the rate it came from, or — where the choice is
    /// still open — the open marker, or nothing at all.
    /// </summary>
    private static BookingSheetCell PriceCell(BookingPrice? price, bool choiceOpen, SheetWords words)
    {
        // An open choice takes precedence over any price. A price already stated for one version
        // would mislead while the version itself is still undecided.
        if (choiceOpen)
        {
            return new BookingSheetCell(words.T("bookingSheet.open"), Sub: null, Open: true);
        }

        if (price == null)
        {
            return new BookingSheetCell(Main: null, Sub: null, Open: false);
        }

        // A total needs no note. Any other unit shows the total in the cell and the unit cost with
        // its unit as the note, so the reader can see how the total was reached.
        string? note = price.Unit == CostUnit.Total
            ? null
            : $"{words.Money(price.Cost, price.Currency)} {UnitText(price.Unit, words)}";

        return new BookingSheetCell(words.Money(price.Total, price.Currency), note, Open: false);
    }

    /// <summary>
    /// The cell of the chosen version: its name and its short description, or the open marker
    /// where a table still carries variants.
    /// </summary>
    private static BookingSheetCell ChoiceCell(BookingChoice? choice, bool choiceOpen,
        SheetWords words)
    {
        if (choiceOpen)
        {
            return new BookingSheetCell(words.T("bookingSheet.open"), Sub: null, Open: true);
        }

        if (choice == null)
        {
            return new BookingSheetCell(Main: null, Sub: null, Open: false);
        }

        return new BookingSheetCell(choice.Name, choice.Description, Open: false);
    }

    /// <summary>
    /// The booking cell: its reference, or the plain Booked where it has none.
    /// </summary>
    private static BookingSheetCell ReferenceCell(BookingState state, SheetWords words)
    {
        // Unbooked items leave the cell empty rather than printing a "not booked" word.
        if (!state.Booked)
        {
            return new BookingSheetCell(Main: null, Sub: null, Open: false);
        }

        // With a reference, the reference is the text and "booked" moves into the note. Without
        // one, "booked" alone is the text, so a booked item is never left blank.
        return string.IsNullOrEmpty(state.Reference)
            ? new BookingSheetCell(words.T("bookingSheet.booked"), Sub: null, Open: false)
            : new BookingSheetCell(state.Reference, words.T("bookingSheet.booked"), Open: false);
    }

    /// <summary>
    /// Who a plan covers, where it names its own people.
    /// </summary>
    private static string? PersonsText(IReadOnlyList<string>? persons, SheetWords words)
        => persons == null
            ? null
            : words.T("tripDocument.onlyFor", ("names", string.Join(", ", persons)));

    /// <summary>
    /// Note parts joined the same way everywhere, skipping the ones that are not there.
    /// </summary>
    private static string? Subs(params string?[] parts)
    {
        // The filter drops null and empty parts, so the null-forgiving list holds only real
        // strings. When nothing is left, the result is null rather than an empty string.
        List<string> present = parts.Where(part => !string.IsNullOrEmpty(part)).ToList()!;

        return present.Count == 0 ? null : string.Join(" · ", present);
    }

    /// <summary>
    /// A travel mode in words; an extended vocabulary passes through unchanged.
    /// </summary>
    private static string? ModeText(string? mode, SheetWords words)
    {
        if (string.IsNullOrEmpty(mode))
        {
            return null;
        }

        // Unknown modes are printed as typed, since there is no word key to look up for them.
        return TravelModes.IsKnown(mode) ? words.T(SheetKeys.ModeKey(mode)) : mode;
    }

    /// <summary>
    /// A carrier and a service number in one cell; the flight number lives here, not in the
    /// ticket reference.
    /// </summary>
    private static string? ServiceText(string? carrier, string? number)
    {
        string text = string.Join(' ', new[] { carrier, number }
            .Where(part => !string.IsNullOrEmpty(part)));

        // Neither carrier nor number gives null, not an empty string. Callers in the transport
        // table rely on that null to fall back to the vehicle or the mode.
        return text == "" ? null : text;
    }

    /// <summary>
    /// Origin and destination in one cell, joined by the leg joiner.
    /// </summary>
    private static string? RouteText(string? origin, string? destination, SheetWords words)
    {
        List<string> ends = new[] { origin, destination }
            .Where(end => !string.IsNullOrEmpty(end))
            .ToList()!;

        return ends.Count == 0 ? null : string.Join($" {words.T("itinerary.legJoiner")} ", ends);
    }

    // ---- The legs as rows ----------------------------------------------------------------

    /// <summary>
    /// The date cell of a leg, its nights named where it runs over several (<c>2 nights</c>)
    /// and its end printed where the plan has one (<c>24.–27. 06.</c>).
    /// </summary>
    private static BookingSheetCell LegDateCell(BookingLegLine leg, SheetWords words)
    {
        // A leg counts as overnight when it runs more than one night, or when it has nights but no
        // arrival time to carry the offset. A one-night leg with an arrival instead shows the
        // offset on the arrival cell (06:10 becomes "06:10 +1") and gets no nights note here.
        bool overnight = leg.Nights.HasValue && (leg.Nights > 1 || leg.Arrives == null);

        // The end date is only worth printing for an overnight leg; a leg within one day would
        // repeat its start.
        string? end = overnight && leg.End != null ? WhenText(leg.End, words) : null;

        string? note = overnight
            ? Subs(end != null ? words.T("bookingSheet.until", ("date", end)) : null,
                words.T("itinerary.legNights", ("count", leg.Nights ?? 0)))
            : null;

        return new BookingSheetCell(WhenText(leg.Start, words), note, Open: false);
    }

    /// <summary>
    /// The arrival cell, with the landing day's offset where the leg runs over midnight.
    /// </summary>
    private static string? ArrivesText(string? arrives, int? nights)
        => arrives == null ? null : nights == 1 ? arrives + " +1" : arrives;

    /// <summary>
    /// The rows of one leg: single-segment legs are one row, multi-segment ones (a connecting
    /// flight) one row per segment with the ticket once.
    /// </summary>
    private static IEnumerable<IReadOnlyList<BookingSheetCell>> LegRows(BookingLegLine leg,
        Func<string?, string?, BookingSheetCell> service, SheetWords words)
    {
        // The ticket cells are built once per leg. In a connecting flight they are printed on the
        // first segment only, since the whole journey is one choice, one booking and one price.
        var ticket = new[] {
            ChoiceCell(leg.Choice, leg.ChoiceOpen, words),
            ReferenceCell(leg.State, words),
            PriceCell(leg.Price, leg.ChoiceOpen, words),
        };

        string? note = Subs(PersonsText(leg.Persons, words),
            leg.Optional ? words.T("bookingSheet.optionalChosen") : null);

        // A leg without segments is a single row built from the leg's own carrier, route and
        // times.
        if (leg.Segments.Count == 0)
        {
            return new List<IReadOnlyList<BookingSheetCell>>
            {
                new List<BookingSheetCell>
                {
                    LegDateCell(leg, words),
                    service(leg.Carrier, leg.Number),
                    new BookingSheetCell(RouteText(leg.Origin, leg.Destination, words), note,
                        Open: false),
                    new BookingSheetCell(leg.Departs, Sub: null, Open: false),
                    new BookingSheetCell(ArrivesText(leg.Arrives, leg.Nights), Sub: null,
                        Open: false),
                }.Concat(ticket).ToList(),
            };
        }

        return leg.Segments.Select((segment, index) =>
        {
            var row = new List<BookingSheetCell>
            {
                new BookingSheetCell(WhenText(segment.Start, words), Sub: null, Open: false),
                service(segment.Carrier, segment.Number),
                new BookingSheetCell(RouteText(segment.Origin, segment.Destination, words),
                    index == 0 ? note : null, Open: false),
                new BookingSheetCell(segment.Departs, Sub: null, Open: false),
                new BookingSheetCell(ArrivesText(segment.Arrives, segment.Nights), Sub: null,
                    Open: false),
            };

            // The ticket is one payment, printed on the first of its flights.
            row.AddRange(index == 0
                ? ticket
                : new[]
                {
                    new BookingSheetCell(Main: null, Sub: null, Open: false),
                    new BookingSheetCell(Main: null, Sub: null, Open: false),
                    new BookingSheetCell(Main: null, Sub: null, Open: false),
                });

            return (IReadOnlyList<BookingSheetCell>)row;
        });
    }

    /// <summary>
    /// The flights rows: each flight as it was booked.
    /// </summary>
    private static BookingSheetTable FlightsTable(BookingSheetLines lines, SheetWords words)
    {
        string title = words.T("bookingSheet.flights");

        var columns = new BookingSheetColumn[]
        {
            new(words.T("bookingSheet.date"), Width: 13),
            new(words.T("bookingSheet.flight"), Width: 14),
            new(words.T("bookingSheet.route"), Width: 19),
            new(words.T("bookingSheet.departs"), Width: 7),
            new(words.T("bookingSheet.arrives"), Width: 8),
            new(words.T("bookingSheet.class"), Width: 13),
            new(words.T("bookingSheet.reference"), Width: 12),
            new(words.T("bookingSheet.price"), Width: 14, Num: true),
        };

        IReadOnlyList<IReadOnlyList<BookingSheetCell>> rows = lines.Flights
            .SelectMany(leg => LegRows(leg, (carrier, number) =>
                new BookingSheetCell(ServiceText(carrier, number), Sub: null, Open: false), words))
            .ToList();

        return new BookingSheetTable(title, columns, rows);
    }

    /// <summary>
    /// The transport rows: each leg's mode — train, carriage, ferry, bus, boat, cab — and the
    /// service where it has one.
    /// </summary>
    private static BookingSheetTable TransportTable(BookingSheetLines lines, SheetWords words)
    {
        string title = words.T("bookingSheet.transport");

        var columns = new BookingSheetColumn[]
        {
            new(words.T("bookingSheet.date"), Width: 13),
            new(words.T("bookingSheet.operator"), Width: 16),
            new(words.T("bookingSheet.route"), Width: 17),
            new(words.T("bookingSheet.departs"), Width: 7),
            new(words.T("bookingSheet.arrives"), Width: 7),
            new(words.T("bookingSheet.cabin"), Width: 17),
            new(words.T("bookingSheet.reference"), Width: 9),
            new(words.T("bookingSheet.price"), Width: 14, Num: true),
        };

        IReadOnlyList<IReadOnlyList<BookingSheetCell>> rows = lines.Transport
            .SelectMany(leg => LegRows(leg, (carrier, number) =>
                new BookingSheetCell(
                    ServiceText(carrier, number) ?? leg.Vehicle ?? ModeText(leg.Mode, words),
                    Subs(ModeText(leg.Mode, words),
                        !string.IsNullOrEmpty(carrier) || !string.IsNullOrEmpty(number)
                            ? leg.Vehicle
                            : null),
                    Open: false),
                words))
            .ToList();

        return new BookingSheetTable(title, columns, rows);
    }

    /// <summary>
    /// The hotels rows: the stay as it was booked, one row a room.
    /// </summary>
    private static BookingSheetTable HotelsTable(BookingSheetLines lines, SheetWords words)
    {
        string title = words.T("bookingSheet.hotels");

        var columns = new BookingSheetColumn[]
        {
            new(words.T("bookingSheet.checkIn"), Width: 12),
            new(words.T("bookingSheet.checkOut"), Width: 12),
            new(words.T("bookingSheet.nights"), Width: 8),
            new(words.T("bookingSheet.accommodation"), Width: 23),
            new(words.T("bookingSheet.room"), Width: 19),
            new(words.T("bookingSheet.reference"), Width: 12),
            new(words.T("bookingSheet.price"), Width: 14, Num: true),
        };

        List<IReadOnlyList<BookingSheetCell>> rows = [];

        foreach (var stay in lines.Hotels)
        {
            // A stay with no rooms gives no rows at all, so it does not appear in the hotels
            // table.
            for (int index = 0; index < stay.Rooms.Count; index++)
            {
                var room = stay.Rooms[index];

                // The accommodation is named once, on its first room.
                bool first = index == 0;

                rows.Add(
                [
                    new BookingSheetCell(first ? WhenText(stay.CheckIn, words) : null, Sub: null,
                        Open: false),
                    new BookingSheetCell(first ? WhenText(stay.CheckOut, words) : null, Sub: null,
                        Open: false),
                    new BookingSheetCell(first ? stay.Nights?.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) : null, Sub: null,
                        Open: false),
                    first
                        ? new BookingSheetCell(stay.Accommodation ?? words.T("itinerary.unnamedNight"),
                            Subs(stay.City, stay.Address, stay.Website), Open: false)
                        : new BookingSheetCell(Main: null, Sub: null, Open: false),
                    new BookingSheetCell(room.ChoiceOpen ? words.T("bookingSheet.open") : room.Choice?.Name,
                        Subs(room.Choice?.Description, PersonsText(room.Persons, words)),
                        Open: room.ChoiceOpen),
                    ReferenceCell(room.State, words),
                    PriceCell(room.Price, room.ChoiceOpen, words),
                ]);
            }
        }

        return new BookingSheetTable(title, columns, rows);
    }

    /// <summary>
    /// The excursions rows: one row a tour, with the times that are there.
    /// </summary>
    private static BookingSheetTable ExcursionsTable(BookingSheetLines lines, SheetWords words)
    {
        string title = words.T("bookingSheet.excursions");

        var columns = new BookingSheetColumn[]
        {
            new(words.T("bookingSheet.date"), Width: 13),
            new(words.T("bookingSheet.time"), Width: 11),
            new(words.T("bookingSheet.excursion"), Width: 24),
            new(words.T("bookingSheet.place"), Width: 12),
            new(words.T("bookingSheet.variant"), Width: 14),
            new(words.T("bookingSheet.reference"), Width: 12),
            new(words.T("bookingSheet.price"), Width: 14, Num: true),
        };

        IReadOnlyList<IReadOnlyList<BookingSheetCell>> rows = lines.Excursions
            .Select(line => (IReadOnlyList<BookingSheetCell>)new[]
            {
                new BookingSheetCell(WhenText(line.Start, words), Sub: null, Open: false),
                new BookingSheetCell(
                    !string.IsNullOrEmpty(line.From) && !string.IsNullOrEmpty(line.To)
                        ? line.From + " - " + line.To + (line.NextDay ? " +1" : "")
                        : line.From,
                    Sub: null, Open: false),
                new BookingSheetCell(line.Excursion,
                    Subs(line.Code, line.Operator, line.Duration,
                        PersonsText(line.Persons, words),
                        line.Optional ? words.T("bookingSheet.optionalChosen") : null),
                    Open: false),
                new BookingSheetCell(line.Place, Sub: null, Open: false),
                ChoiceCell(line.Choice, line.ChoiceOpen, words),
                ReferenceCell(line.State, words),
                PriceCell(line.Price, line.ChoiceOpen, words),
            })
            .ToList();

        return new BookingSheetTable(title, columns, rows);
    }

    // ---- The open list as sentences ------------------------------------------------------

    /// <summary>
    /// A version in words: its name, or its number where it has none, and its price where it
    /// has one.
    /// </summary>
    private static string OptionText(BookingOption option, int index, SheetWords words)
    {
        // Unnamed versions are numbered from one by their position in the list, so the second
        // option reads as number 2.
        string name = option.Name
                      ?? words.T("itinerary.variantUnnamed", ("number", index + 1));

        // A version without a cost is named alone, with no empty brackets after it.
        if (option.Cost is not { } cost)
        {
            return name;
        }

        return $"{name} ({words.Money(cost, option.Currency)} {UnitText(option.Unit, words)})";
    }

    /// <summary>
    /// Several versions in words, set against one another.
    /// </summary>
    private static string Options(IReadOnlyList<BookingOption> options, SheetWords words)
        => string.Join(" / ", options.Select((option, index) => OptionText(option, index, words)));

    /// <summary>
    /// The open item's subject in the user's wording, falling back to the word for its
    /// section.
    /// </summary>
    private static string SubjectText(string? subject, BookingSection section, SheetWords words)
        => subject ?? words.T(SheetKeys.Section(section));

    /// <summary>
    /// The sentences of the open list, one per item whatever kind it is.
    /// </summary>
    private static IReadOnlyList<string> OpenSentences(IReadOnlyList<BookingOpenItem> items,
        SheetWords words)
    {
        var sentences = new List<string>();

        bool anyDateless = false;

        foreach (var item in items)
        {
            string subject = SubjectText(item.Subject, item.Section, words);

            switch (item)
            {
                // one plan, several versions to choose among
                case BookingOpenVariant variant:
                    sentences.Add(words.T("bookingSheet.openVariant",
                        ("subject", subject), ("options", Options(variant.Options, words))));
                    break;

                // the version not yet cut: the price named by what there is of it, the
                // version given by those to choose among
                case BookingOpenUndecided undecided:
                {
                    string? when = WhenText(undecided.When, words);

                    // A stated price is preferred over listing the versions. With neither, the
                    // priced wording is not used.
                    string? price = undecided.Price is { } p
                        ? words.Money(p.Cost, p.Currency) + " " + UnitText(p.Unit, words)
                        : undecided.Options.Count > 0
                            ? Options(undecided.Options, words)
                            : null;

                    // Without a date, the undated wording is used even when a price is known. The
                    // priced and unpriced forms both need a date to fill in.
                    if (when == null)
                    {
                        sentences.Add(words.T("bookingSheet.openUndecidedUndated",
                            ("subject", subject)));
                    }
                    else if (price == null)
                    {
                        sentences.Add(words.T("bookingSheet.openUndecided",
                            ("subject", subject), ("when", when)));
                    }
                    else
                    {
                        sentences.Add(words.T("bookingSheet.openUndecidedPriced",
                            ("subject", subject), ("when", when), ("price", price)));
                    }

                    break;
                }

                // no date at all: a sentence each, but those with a day share one line at the top
                case BookingOpenUndated undated:
                    // Items with a day but no date produce no sentence of their own. They are
                    // gathered into one shared sentence instead, however many there are.
                    if (undated.Day == null)
                    {
                        sentences.Add(words.T("bookingSheet.openUndated", ("subject", subject)));
                    }
                    else
                    {
                        // Only the flag is kept here, because the shared sentence carries no
                        // subjects.
                        anyDateless = true;
                    }

                    break;

                // fixed and dated, without the time the ticket needs
                case BookingOpenNoTime:
                    // Flights have their own wording for a missing time; every other section
                    // shares the general one.
                    sentences.Add(words.T(item.Section == BookingSection.Flight
                        ? "bookingSheet.openNoFlightTime"
                        : "bookingSheet.openNoTime", ("subject", subject)));
                    break;
            }
        }

        if (anyDateless)
        {
            // The shared sentence is inserted at the front after the loop, so it leads the open
            // list once rather than sitting wherever the first such item fell.
            sentences.Insert(0, words.T("bookingSheet.openNoDeparture"));
        }

        return sentences;
    }
}
