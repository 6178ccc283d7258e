/*
 * Loads one trip line (a stop, night or leg) into editable properties, checks it, and writes it
 * back as a dictionary of JSON fields through a writer. Open refills the pick lists from the
 * context's board, resets every field, copies the chosen line in, and for an existing line
 * snapshots Fields() into _before so Save can hand both before and after to Writes.SaveAsync. The
 * segment and variant commands reshape Segments and Variants, which Fields flattens. Save either
 * adds a line with its trip id and a computed position or edits it by uid, then writes the alert
 * separately if it changed; Delete removes by uid.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A stop, night, or leg: day, place (or "no place"), alarm, excursion, note.</summary>
public partial class TripLineSheetViewModel(Func<Task> saved) : TravelSheet(saved)
{
    /// <summary>
    /// Uid of the trip record, looked up by the trip's path in Open; it is written as the new
    /// line's "trip" field and used by PositionAsync to find the trip record.
    /// </summary>
    private Guid _tripUid;
    /// <summary>
    /// Null for a new line: Save then adds instead of editing, and Delete does nothing.
    /// </summary>
    private Guid? _uid;
    /// <summary>
    /// The trip being edited, replaced on each Open; PositionAsync reads its stops and departure to
    /// place a new stop.
    /// </summary>
    private Trip _trip = new() { Title = "" };
    /// <summary>
    /// The list index given to Open; negative means a new line.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Fields as they stood right after Open, null for a new line; Save passes them with the
    /// current fields to Writes.SaveAsync.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;

    /// <summary>
    /// All these choice lists are cleared and refilled on every Open, so they reflect the board at
    /// that moment.
    /// </summary>
    public ObservableCollection<string> PlaceTitles { get; } = [];
    public ObservableCollection<string> ExcursionTitles { get; } = [];
    public ObservableCollection<string> AccommodationTitles { get; } = [];
    public ObservableCollection<string> VehicleTitles { get; } = [];
    public ObservableCollection<string> Carriers { get; } = [];
    public ObservableCollection<string> Currencies { get; } = [];
    /// <summary>
    /// Each TravelChoice pairs a stored value with its shown word; Fields writes the value, and
    /// Open finds entries by matching that value.
    /// </summary>
    public ObservableCollection<TravelChoice> Units { get; } = [];
    public ObservableCollection<TravelChoice> Modes { get; } = [];
    public ObservableCollection<TravelChoice> Directions { get; } = [];
    /// <summary>
    /// One tick per trip person; Fields stores the ticked names through Chosen.
    /// </summary>
    public ObservableCollection<Tick> Persons { get; } = [];
    public ObservableCollection<VariantRow> Variants { get; } = [];
    public ObservableCollection<SegmentRow> Segments { get; } = [];
    public ObservableCollection<TravelChoice> Ratings { get; } = [];
    /// <summary>
    /// Fixed alert choices; Open picks the one matching the line's stored minutes.
    /// </summary>
    public IReadOnlyList<AlertChoice> Alerts { get; } = AlertChoice.ForItem();

    /// <summary>The kind of line being edited; the header and saved entity come from it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsStop), nameof(IsNight), nameof(IsLeg), nameof(TimeAlone), nameof(TimeBesideDate))]
    public partial TripList Kind { get; set; }

    /// <summary>A stop: one activity or transfer with its own places, cost, persons, variants.</summary>
    public bool IsStop => Kind == TripList.Stops;

    /// <summary>A night: accommodation, the days checked into and out of.</summary>
    public bool IsNight => Kind == TripList.Nights;

    /// <summary>A leg: the route between two places, with its transports, segments, and direction.</summary>
    public bool IsLeg => Kind == TripList.Legs;

    /// <summary>Day text: a Day number, or a date while days are counted from the departure.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesDates), nameof(TimeAlone), nameof(TimeBesideDate))]
    public partial string DayText { get; set; } = "";

    /// <summary>True when the day text is no Day number: days are written as dates.</summary>
    public bool UsesDates => Number(DayText) is null;

    /// <summary>True when the day is a Day number and no night is being edited: the bare time stands alone.</summary>
    public bool TimeAlone => !IsNight && !UsesDates;

    /// <summary>True when days are written as dates and no night is being edited: the time sits beside the date.</summary>
    public bool TimeBesideDate => !IsNight && UsesDates;

    /// <summary>Last day text, when the end is another day (a night, a leg arriving next day).</summary>
    [ObservableProperty] public partial string ToDayText { get; set; } = "";
    /// <summary>
    /// The date parts are only written when UsesDates is true; with Day numbers only the time parts
    /// are stored, through When.
    /// </summary>
    [ObservableProperty] public partial DateTime? FromDay { get; set; }
    [ObservableProperty] public partial string FromTime { get; set; } = "";
    [ObservableProperty] public partial DateTime? ToDay { get; set; }
    [ObservableProperty] public partial string ToTime { get; set; } = "";
    [ObservableProperty] public partial string PlaceTitle { get; set; } = "";
    [ObservableProperty] public partial string ExcursionTitle { get; set; } = "";
    [ObservableProperty] public partial string Note { get; set; } = "";
    [ObservableProperty] public partial TravelChoice? Rating { get; set; }
    [ObservableProperty] public partial string AccommodationTitle { get; set; } = "";
    [ObservableProperty] public partial TravelChoice? Direction { get; set; }
    [ObservableProperty] public partial TravelChoice? Mode { get; set; }
    [ObservableProperty] public partial string Carrier { get; set; } = "";

    /// <summary>The leg's number, except the first segment's own while the leg has segments.</summary>
    [ObservableProperty] public partial string LegNumber { get; set; } = "";
    [ObservableProperty] public partial string VehicleTitle { get; set; } = "";
    [ObservableProperty] public partial string Origin { get; set; } = "";
    [ObservableProperty] public partial string Destination { get; set; } = "";
    [ObservableProperty] public partial string Reference { get; set; } = "";
    [ObservableProperty] public partial string CostText { get; set; } = "";
    [ObservableProperty] public partial string Currency { get; set; } = "";
    [ObservableProperty] public partial TravelChoice? Unit { get; set; }
    [ObservableProperty] public partial bool IsOptional { get; set; }
    [ObservableProperty] public partial bool IsChosen { get; set; }
    /// <summary>
    /// Replaced in every Open by the choice matching the stored alert.
    /// </summary>
    [ObservableProperty] public partial AlertChoice Alert { get; set; } = AlertChoice.List()[0];
    /// <summary>
    /// Alert minutes as they were when opened (null for nights and new lines); Save compares the
    /// chosen alert with it to decide whether to write the alert at all.
    /// </summary>
    private int? _alertBefore;

    /// <summary>True when the leg has more than one segment and is typed as that segments list.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirect))]
    public partial bool HasSegments { get; set; }

    /// <summary>True when the leg flies straight from origin to destination.</summary>
    public bool IsDirect => !HasSegments;

    /// <summary>
    /// Entity name given to the writer; legs fall into the default arm.
    /// </summary>
    private string Entity => Kind switch
    {
        TripList.Stops => "tripStop",
        TripList.Nights => "tripNight",
        _ => "tripLeg",
    };

    /// <summary>
    /// List key inside the trip record, used to find the line's id and, in PositionAsync, the
    /// existing positions; legs are kept under "transport".
    /// </summary>
    private string ListName => Kind switch
    {
        TripList.Stops => "stops",
        TripList.Nights => "nights",
        _ => "transport",
    };

    /// <summary>Opens the sheet for one trip line; <paramref name="index"/> below zero adds a new one.</summary>
    public void Open(TravelContext context, Trip trip, TripList kind, int index,
        int? dayNumber = null, string? date = null)
    {
        Context = context;
        _trip = trip;
        // A path missing from Ids gives Guid.Empty.
        _tripUid = context.Travel.Ids.GetValueOrDefault(trip.Path);
        Kind = kind;
        _index = index;
        IsNew = index < 0;
        // An existing line's uid comes from the trip path, the list key and the index.
        _uid = IsNew ? null : context.Travel.LineId(trip.Path, ListName, index);
        Message = "";

        var board = context.Board;
        // City and place titles are merged, duplicates dropped, and sorted by the current culture.
        Fill(PlaceTitles, board.Cities.Select(c => c.Title)
            .Concat(board.Places.Select(p => p.Title)).Distinct().Order(StringComparer.CurrentCulture));
        Fill(ExcursionTitles, board.Excursions.Select(e => e.Title));
        Fill(AccommodationTitles, board.Places.Where(p => p.Kind == "accommodation").Select(p => p.Title));
        Fill(VehicleTitles, board.Vehicles.Select(v => v.Title));
        // Carriers combine the context's companies with every carrier used on any board trip's
        // legs; OfType<string> drops the null ones.
        Fill(Carriers, context.Companies.Concat(
            board.Trips.SelectMany(t => t.Transport.Select(l => l.Carrier))).OfType<string>().Distinct().Order(StringComparer.CurrentCulture));
        Fill(Currencies, context.Currencies);
        Fill(Units, Enum.GetValues<CostUnit>().Select(u => new TravelChoice(TravelVocabulary.Word(u), TravelWords.Unit(u))));
        // The first mode has a null value and means no mode; the others use lower-case enum names
        // as values.
        Fill(Modes, new[] { new TravelChoice(null, Loc.T("trips.none")) }
            .Concat(Enum.GetValues<LegMode>().Select(m => new TravelChoice(m.ToString().ToLowerInvariant(), TravelWords.Mode(m.ToString())))));
        Fill(Directions, [new TravelChoice("outbound", Loc.T("legDirection.Outbound")),
                          new TravelChoice("inbound", Loc.T("legDirection.Inbound"))]);
        // Ratings[0] means no rating, then values "1" to "5" in invariant digits, so Ratings[r]
        // holds the value r.
        Fill(Ratings, new[] { new TravelChoice(null, Loc.T("trips.noRating")) }
            .Concat(Enumerable.Range(1, 5).Select(r => new TravelChoice(r.ToString(System.Globalization.CultureInfo.InvariantCulture), TravelWords.Stars(r)))));

        // New lines get no line, so every cost field below falls back to its default.
        var line = kind switch
        {
            TripList.Stops when !IsNew => trip.Stops[index] as ITripCostLine,
            TripList.Nights when !IsNew => trip.Nights[index],
            TripList.Legs when !IsNew => trip.Transport[index],
            _ => null,
        };

        Heading = kind switch
        {
            TripList.Stops when IsNew => Loc.T("trips.addStop"),
            TripList.Stops => Loc.T("trips.editStop"),
            TripList.Nights when IsNew => Loc.T("trips.addNight"),
            TripList.Nights => Loc.T("trips.editNight"),
            _ when IsNew => Loc.T("trips.addLeg"),
            _ => Loc.T("trips.editLeg"),
        };
        CostText = AmountText(line?.Cost);
        Currency = line?.Currency ?? "";
        // With no line, nights default to a per-night cost and stops and legs to a per-day cost.
        var unit = line?.CostUnit ?? (kind == TripList.Nights ? CostUnit.Night : CostUnit.Day);
        Unit = Units.First(u => u.Value == TravelVocabulary.Word(unit));
        IsOptional = line?.Optional ?? false;
        IsChosen = line?.Chosen ?? false;
        var named = line?.Persons ?? [];
        // When the line names no persons (or is new), every trip person is ticked; otherwise only
        // the named ones are.
        Fill(Persons, trip.PersonTitles.Select(p => new Tick(p, named.Count == 0 || named.Contains(p))));
        // Each variant row gets the same unit choices, and its stored unit is matched by
        // vocabulary word.
        Fill(Variants, (line?.Variants ?? []).Select(v => new VariantRow(Units)
        {
            Name = v.Name ?? "",
            Description = v.Description ?? "",
            CostText = AmountText(v.Cost),
            Currency = v.Currency ?? "",
            Unit = Units.First(u => u.Value == TravelVocabulary.Word(v.CostUnit)),
            Chosen = v.Chosen
        }));
        // Every text field is cleared first, so nothing from the previously opened line survives
        // into the kind-specific loading below.
        DayText = ToDayText = FromTime = ToTime = PlaceTitle = ExcursionTitle = Note =
            AccommodationTitle = Carrier = LegNumber = VehicleTitle = Origin = Destination = Reference = "";
        Rating = Ratings[0];
        Direction = Directions[0];
        Mode = Modes[0];
        FromDay = ToDay = null;
        Segments.Clear();
        HasSegments = false;
        // Only stops and legs carry an alert; nights leave it null.
        _alertBefore = (line as TripStop)?.Alert ?? (line as TripLeg)?.Alert;
        Alert = AlertChoice.Of(Alerts, _alertBefore);

        if (line is TripStop stop)
        {
            DayText = NumberText(stop.Day);
            // Split breaks a stored from or to value into a date part and a time part.
            var from = Split(stop.From);
            FromDay = from.Day; FromTime = from.Time;
            var to = Split(stop.To);
            ToDay = to.Day; ToTime = to.Time;
            PlaceTitle = stop.PlaceTitle ?? "";
            ExcursionTitle = stop.ExcursionTitle ?? "";
            Note = stop.Note ?? "";
            // The stored rating is matched by its invariant string, for example 4 gives "4" and
            // Ratings[4]; a null or unmatched rating shows as no rating.
            Rating = Ratings.FirstOrDefault(r => r.Value == ((int?)stop.Rating)?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? Ratings[0];
        }
        else if (line is TripNight night)
        {
            // Nights load both day numbers and dates; Fields writes the dates only while days are
            // written as dates.
            DayText = NumberText(night.CheckInDay);
            ToDayText = NumberText(night.CheckOutDay);
            FromDay = Writes.Day(night.CheckIn);
            ToDay = Writes.Day(night.CheckOut);
            AccommodationTitle = night.AccommodationTitle ?? "";
        }
        else if (line is TripLeg leg)
        {
            DayText = NumberText(leg.Day);
            ToDayText = NumberText(leg.ToDay);
            var from = Split(leg.From);
            FromDay = from.Day; FromTime = from.Time;
            var to = Split(leg.To);
            ToDay = to.Day; ToTime = to.Time;
            // IsInbound picks between the two direction choices; every leg is one or the other.
            Direction = Directions.First(d => d.Value == (leg.IsInbound ? "inbound" : "outbound"));
            // The stored mode is matched in lower case; an unknown mode is added as its own choice
            // so it is kept on save, and a null mode shows as none.
            Mode = Modes.FirstOrDefault(m => m.Value == leg.Mode?.ToLowerInvariant())
                ?? (leg.Mode is { } mode ? AddMode(mode) : Modes[0]);
            Carrier = leg.Carrier ?? "";
            LegNumber = leg.Number ?? "";
            VehicleTitle = leg.VehicleTitle ?? "";
            Origin = leg.Origin ?? "";
            Destination = leg.Destination ?? "";
            Reference = leg.Reference ?? "";
            foreach (var segment in leg.Segments)
            {
                Segments.Add(SegmentOf(segment));
            }
            // A single stored segment is still listed in Segments, but the leg shows as direct and
            // keeps its own route fields.
            HasSegments = Segments.Count > 1;
        }
        else if (dayNumber is { } day && (date is null || trip.Departure is null))
        {
            DayText = NumberText(day);
        }
        else if (date is not null)
        {
            FromDay = ToDay = Writes.Day(date);
        }
        // Snapshotting after all loading means untouched fields compare equal on save.
        _before = IsNew ? null : Fields();
        IsOpen = true;
    }

    /// <summary>
    /// An unknown mode is shown under its raw stored text.
    /// </summary>
    private TravelChoice AddMode(string mode)
    {
        var choice = new TravelChoice(mode, mode);
        Modes.Add(choice);
        return choice;
    }

    /// <summary>Keeps the typed leg as the first segment and adds an empty one picking up where it ended.</summary>
    [RelayCommand]
    private void AddSegment()
    {
        // On the first split the leg's typed route becomes segment one, and LegNumber is cleared
        // because the number now belongs to that segment.
        if (!HasSegments)
        {
            Segments.Clear();
            Segments.Add(new SegmentRow
            {
                Number = LegNumber,
                Origin = Origin,
                Destination = Destination,
                DayText = DayText,
                ToDayText = ToDayText,
                FromDay = FromDay,
                FromTime = FromTime,
                ToDay = ToDay,
                ToTime = ToTime,
                UsesDays = !UsesDates,
            });
            LegNumber = "";
        }
        // The new segment starts at the last one's destination, on its arrival day if set, else
        // its departure day; for example ToDayText "" and DayText "3" give "3".
        var last = Segments[^1];
        Segments.Add(new SegmentRow
        {
            Origin = last.Destination,
            DayText = last.ToDayText.Length > 0 ? last.ToDayText : last.DayText,
            FromDay = last.ToDay ?? last.FromDay,
            UsesDays = !UsesDates,
        });
        // From here Fields stores the segment list instead of the leg's own route fields.
        HasSegments = true;
    }

    /// <summary>A stored segment as a row, its days and times read as the leg's own are.</summary>
    private SegmentRow SegmentOf(TripLegSegment segment)
    {
        // Segment times are split the same way as the leg's own from and to.
        var from = Split(segment.From);
        var to = Split(segment.To);
        return new SegmentRow
        {
            Carrier = segment.Carrier ?? "",
            Number = segment.Number ?? "",
            Origin = segment.Origin ?? "",
            Destination = segment.Destination ?? "",
            DayText = NumberText(segment.Day),
            ToDayText = NumberText(segment.ToDay),
            FromDay = from.Day, FromTime = from.Time,
            ToDay = to.Day, ToTime = to.Time,
            UsesDays = !UsesDates,
        };
    }

    /// <summary>Removes a segment; the last one left collapses into the leg's own number and times.</summary>
    [RelayCommand]
    private void RemoveSegment(SegmentRow? segment)
    {
        // A null parameter from the command binding is ignored.
        if (segment is null)
        {
            return;
        }
        Segments.Remove(segment);
        // With two or more segments left, the leg stays divided.
        if (Segments.Count > 1)
        {
            return;
        }
        // The one remaining segment is copied back into the leg's own number, route, days and
        // times.
        if (Segments.Count == 1)
        {
            var only = Segments[0];
            (LegNumber, Origin, Destination, DayText, ToDayText, FromDay, FromTime, ToDay, ToTime) =
                (only.Number, only.Origin, only.Destination, only.DayText, only.ToDayText,
                 only.FromDay, only.FromTime, only.ToDay, only.ToTime);
            // Its carrier only fills the leg's carrier when the leg has none, so a carrier typed
            // on the leg wins.
            if (only.Carrier.Length > 0 && Carrier.Length == 0)
            {
                Carrier = only.Carrier;
            }
        }
        // With one or no segments left, the list is emptied and the leg shows as direct again.
        Segments.Clear();
        HasSegments = false;
    }

    /// <summary>Adds a variant row; the first one first lifts the line's own cost into a row.</summary>
    [RelayCommand]
    private void AddVariant()
    {
        // Fields drops the line's own cost while any variant exists, so the first variant takes
        // over a typed cost instead of losing it.
        if (Variants.Count == 0 && CostText.Trim().Length > 0)
        {
            Variants.Add(new VariantRow(Units) { CostText = CostText, Currency = Currency, Unit = Unit });
            CostText = "";
        }
        // The new row starts with the line's current unit and currency.
        Variants.Add(new VariantRow(Units) { Unit = Unit, Currency = Currency });
    }

    /// <summary>
    /// Removes a variant row; a null parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveVariant(VariantRow? variant)
    {
        if (variant is not null)
        {
            Variants.Remove(variant);
        }
    }

    /// <summary>
    /// With dates the value is an ISO date and time; with Day numbers only the clock time is
    /// stored, the day being kept separately.
    /// </summary>
    private string When(DateTime? day, string time)
    {
        return UsesDates ? Iso(day, time) : Clock(time);
    }

    private Dictionary<string, JsonElement> Fields()
    {
        // Cost is null while variants exist, unit defaults to "total", and chosen is only stored
        // true for an optional line.
        var fields = new Dictionary<string, JsonElement>
        {
            ["cost"] = Writes.Json(Variants.Count > 0 ? null : Amount(CostText)),
            ["currency"] = Writes.Json(Writes.Upper(Currency)), ["costUnit"] = Writes.Json(Unit?.Value ?? "total"),
            ["persons"] = Writes.Json(Chosen(Persons)),
            ["variants"] = Writes.Json(Variants.Where(v => v.Name.Trim().Length > 0 || v.CostText.Trim().Length > 0)
                .Select(v => (object)new
                {
                    name = Writes.Blank(v.Name),
                    description = Writes.Blank(v.Description),
                    cost = Amount(v.CostText),
                    currency = Writes.Upper(v.Currency),
                    costUnit = v.Unit?.Value ?? "total",
                    chosen = v.Chosen,
                })),
            ["optional"] = Writes.Json(IsOptional),
            ["chosen"] = Writes.Json(IsOptional && IsChosen),
        };
        switch (Kind)
        {
            case TripList.Stops:
                fields["day"] = Writes.Json(Number(DayText));
                fields["from"] = Writes.Json(When(FromDay, FromTime));
                // A missing end day falls back to the start day, so the end time is read on that
                // day.
                fields["to"] = Writes.Json(When(ToDay ?? FromDay, ToTime));
                fields["placeTitle"] = Writes.Json(Writes.Blank(PlaceTitle));
                fields["excursionTitle"] = Writes.Json(Writes.Blank(ExcursionTitle));
                fields["note"] = Writes.Json(Writes.Blank(Note));
                // The rating's invariant digit string is parsed back to a number; no rating stores
                // null.
                fields["rating"] = Writes.Json<int?>(Rating?.Value is null ? null : int.Parse(Rating.Value, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case TripList.Nights:
                fields["accommodationTitle"] = Writes.Json(Writes.Blank(AccommodationTitle));
                fields["checkInDay"] = Writes.Json(Number(DayText));
                fields["checkOutDay"] = Writes.Json(Number(ToDayText));
                // Check-in and check-out dates are stored only when days are written as dates,
                // otherwise null.
                fields["checkIn"] = Writes.Json(UsesDates ? Writes.Iso(FromDay) : null);
                fields["checkOut"] = Writes.Json(UsesDates ? Writes.Iso(ToDay) : null);
                break;
            default:
                // Each segment's days and times follow the same rule as When: Day numbers and
                // clock times, or ISO date-times with null day numbers.
                var segments = Segments.Select(s => new
                {
                    carrier = Writes.Blank(s.Carrier),
                    number = Writes.Blank(s.Number),
                    origin = Writes.Blank(s.Origin),
                    destination = Writes.Blank(s.Destination),
                    day = UsesDates ? null : Number(s.DayText),
                    toDay = UsesDates ? null : Number(s.ToDayText),
                    from = UsesDates ? Iso(s.FromDay, s.FromTime) : Clock(s.FromTime),
                    to = UsesDates ? Iso(s.ToDay ?? s.FromDay, s.ToTime) : Clock(s.ToTime),
                }).ToList();
                fields["direction"] = Writes.Json(Direction?.Value ?? "outbound");
                fields["mode"] = Writes.Json(Mode?.Value);
                fields["carrier"] = Writes.Json(Writes.Blank(Carrier));
                fields["vehicleTitle"] = Writes.Json(Writes.Blank(VehicleTitle));
                fields["reference"] = Writes.Json(Writes.Blank(Reference));
                // One segment left is the leg itself; only several of them hang off the leg.
                var divided = segments.Count >= 2;
                fields["segments"] = Writes.Json(divided ? [.. segments] : Array.Empty<object>());
                // A divided leg stores null for its own number, route, days and times, so they
                // live only in the segments.
                fields["number"] = Writes.Json(divided ? null : Writes.Blank(LegNumber));
                fields["origin"] = Writes.Json(divided ? null : Writes.Blank(Origin));
                fields["destination"] = Writes.Json(divided ? null : Writes.Blank(Destination));
                fields["day"] = Writes.Json(divided ? null : Number(DayText));
                fields["toDay"] = Writes.Json(divided ? null : Number(ToDayText));
                fields["from"] = Writes.Json(divided ? null : When(FromDay, FromTime));
                fields["to"] = Writes.Json(divided ? null : When(ToDay ?? FromDay, ToTime));
                break;
        }
        return fields;
    }

    /// <summary>Checks and writes the line, then hands back up to be reread.</summary>
    [RelayCommand]
    private async Task Save()
    {
        // A stop needs at least a place, an excursion or a note; checks run in this order and the
        // first failure is shown.
        if (IsStop && PlaceTitle.Trim().Length == 0 && ExcursionTitle.Trim().Length == 0 && Note.Trim().Length == 0)
        {
            Message = Loc.T("trips.placeOrNote");
            return;
        }
        if (IsNight && AccommodationTitle.Trim().Length == 0)
        {
            Message = Loc.T("trips.needsAccommodation");
            return;
        }
        // A blank cost passes, but any cost text that does not parse, on the line or on a variant,
        // blocks the save.
        if ((Amount(CostText) is null && CostText.Trim().Length > 0) ||
            Variants.Any(v => v.CostText.Trim().Length > 0 && Amount(v.CostText) is null))
        {
            Message = Loc.T("trips.amountInvalid");
            return;
        }
        var fields = Fields();
        // Each save opens its own database, disposed when Save returns.
        await using var db = AppServices.OpenDb();
        // With no writer the save returns silently and the sheet stays open.
        if (AppServices.WriterFor(db) is not { } writer)
        {
            return;
        }
        if (_uid is { } uid)
        {
            // Writes.SaveAsync receives the opened and current fields for this uid.
            await Writes.SaveAsync(writer, Entity, uid, _before, fields);
        }
        else
        {
            // The trip link and position are only written when the line is added.
            fields["trip"] = Writes.Json(_tripUid);
            fields["position"] = Writes.Json(await PositionAsync(db));
            uid = await writer.AddAsync(Entity, fields);
        }
        // Nights always store no alert; the alert is written with a separate edit after the main
        // write, and only when it differs from the opened value.
        var alert = IsNight ? null : Alert.Minutes;
        if (alert != _alertBefore)
        {
            await writer.EditAsync(Entity, uid, new Dictionary<string, JsonElement>
            {
                ["alert"] = Writes.Json(alert),
            });
        }
        // The sheet closes before the callback so the parent can reread the trip.
        IsOpen = false;
        await Saved();
    }

    private async Task<double> PositionAsync(TrailDb db)
    {
        // The trip's stored record JSON holds the current lines and their positions.
        var json = await db.Records
            .Where(r => r.Uid == _tripUid && r.Family == "trip")
            .Select(r => r.Json)
            .FirstOrDefaultAsync();
        // With no trip record the list of existing positions is empty.
        var positions = json is null ? [] : TripLines.Of(json, ListName).Select(l => l.Item2).ToList();
        // A new stop lands at its day and time in that order; nights and legs land last.
        var index = Kind == TripList.Stops
            ? TripEditing.StopInsertIndex(_trip.Stops, Number(DayText), When(FromDay, FromTime), _trip.Departure)
            : positions.Count;
        // TripLines.PositionAt turns the insert index into a position value against the existing
        // positions.
        return TripLines.PositionAt(positions, index);
    }

    /// <summary>Deletes the line and hands back up to be reread.</summary>
    [RelayCommand]
    private async Task Delete()
    {
        // A new, unsaved line has nothing to delete.
        if (_uid is not { } uid)
        {
            return;
        }
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer)
        {
            return;
        }
        // The line is deleted by entity name and uid; the sheet then closes and the parent
        // rereads.
        await writer.DeleteAsync(Entity, uid);
        IsOpen = false;
        await Saved();
    }
}
