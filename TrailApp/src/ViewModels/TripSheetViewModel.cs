/*
 * Loads one trip, or none for a new one, into bindable properties and choice lists, then writes
 * the edits back through a database writer. OpenAsync must run first: it sets Context, _uid,
 * _path, _title and the _before snapshot that Save, ToggleArchive and Delete rely on. Save
 * validates the title and dates, builds the same field map again with Fields, and either saves it
 * against the snapshot or adds a new trip. Changing the person list re-filters ShownPersons and
 * stores the choice in the app settings. Each command ends by setting LastSaved, closing the sheet
 * and awaiting the saved callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The trip sheet — title, country, date and time, currency,
/// rating, people, places, highlights, the heading picture, a gallery, and
/// the notes that follow the heading.</summary>
public partial class TripSheetViewModel : TravelSheet
{
    /// <summary>
    /// The title as it was when the sheet opened. Save compares the trimmed TitleText with it to
    /// decide whether the trip is being renamed.
    /// </summary>
    private string _title = "";

    // The picture on the heading, and the gallery under it.
    public PictureEditor Pictures { get; } = new();

    // Every choice list the sheet offers.
    public ObservableCollection<string> Countries      { get; } = new();
    public ObservableCollection<string> Currencies      { get; } = new();
    public ObservableCollection<string> TravelTypes     { get; } = new();
    public ObservableCollection<string> ReviewStatuses  { get; } = new();
    /// <summary>
    /// In these three lists the first entry has a null Value, standing for automatic status, no
    /// rating or no parent trip. The open trip's values are matched against the rest.
    /// </summary>
    public ObservableCollection<TravelChoice> Statuses  { get; } = new();
    public ObservableCollection<TravelChoice> Ratings   { get; } = new();
    public ObservableCollection<TravelChoice> Trips     { get; } = new();

    // Cities and people, with the ticks this trip already has.
    public ObservableCollection<Tick> Cities { get; } = new();
    public ObservableCollection<Tick> Persons { get; } = new();

    /// <summary>The people the board offers: the ticks, cut quietly by the
    /// choice of person list below. A tick the trip already holds stays on
    /// the list either way — a trip keeps its people, filter or no filter.</summary>
    [NotAnEdit]
    public ObservableCollection<Tick> ShownPersons { get; } = new();

    // Whose list.
    public ObservableCollection<FilterChoice<Guid?>> PersonListChoices { get; } = new();
    /// <summary>
    /// Set from code in OpenAsync and by the user. Each change runs OnPersonListChanged.
    /// </summary>
    [ObservableProperty] private FilterChoice<Guid?>? _personList;
    [ObservableProperty] private bool _hasPersonLists;

    // The title as written on the sheet: "" when new, the trip title when editing.
    [ObservableProperty] private string _titleText = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string _country = "";
    [ObservableProperty] private DateTime? _departureDay;
    [ObservableProperty] private string _departureTime = "";
    [ObservableProperty] private DateTime? _returnDay;
    [ObservableProperty] private string _returnTime = "";
    [ObservableProperty] private string _currency = "";
    [ObservableProperty] private string _travelType = "";
    [ObservableProperty] private TravelChoice? _status;
    [ObservableProperty] private string _reviewStatus = "";
    [ObservableProperty] private TravelChoice? _rating;
    [ObservableProperty] private TravelChoice? _extends;
    [ObservableProperty] private string _highlightsText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _isArchived;

    /// <summary>
    /// Null when the sheet opened without a trip, which makes Save add a trip instead of saving
    /// over one.
    /// </summary>
    private Guid? _uid;
    /// <summary>
    /// The fields as Fields built them right after opening, passed with the edited fields to
    /// SaveAsync. Null for a new trip.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;
    private string? _path;
    /// <summary>
    /// True while OpenAsync sets PersonList, so the change handler neither re-filters nor rewrites
    /// the settings mid-load.
    /// </summary>
    private bool _opening;

    public TripSheetViewModel(Func<Task> saved) : base(saved) { }

    /// <summary>The trip last saved, or null once it has been deleted.</summary>
    public Guid? LastSaved { get; private set; }

    public async Task OpenAsync(TravelContext context, Trip? trip)
    {
        Context = context;
        var board = context.Board;

        // The id is looked up by the trip's path in the context's id map.
        _uid = trip is null ? null : context.Travel.Ids.GetValueOrDefault(trip.Path);
        _path = trip?.Path;
        _title = trip?.Title ?? "";
        IsNew = trip is null;
        Heading =
            trip is null
            ? Loc.T("trips.newTrip")
            : Loc.T("trips.editTrip", trip.Title);
        Message = "";

        // The board's own contents, offered whether or not anything uses them yet.
        Fill(Countries, board.Countries.Select(c => c.Title));
        Fill(Currencies, context.Currencies);
        // Travel types and review statuses offer only values some board trip already uses, without
        // nulls or duplicates, sorted.
        Fill(TravelTypes, board.Trips
            .Select(t => t.TravelType).OfType<string>().Distinct().Order());
        Fill(ReviewStatuses, board.Trips
            .Select(t => t.ReviewStatus).OfType<string>().Distinct().Order());
        Fill(Statuses, new[] { new TravelChoice(null, Loc.T("trips.statusAuto")) }
            .Concat(TravelStatuses.All.Select(s => new TravelChoice(s, TravelWords.Status(s)))));
        Fill(Ratings, new[] { new TravelChoice(null, Loc.T("trips.noRating")) }
            .Concat(Enumerable.Range(1, 5).Select(r => new TravelChoice(
                r.ToString(CultureInfo.InvariantCulture), TravelWords.Stars(r)))));
        // The trip being edited is left out, so it cannot be chosen as the trip it extends. Value
        // and label are both the trip title.
        Fill(Trips, new[] { new TravelChoice(null, Loc.T("trips.none")) }
            .Concat(board.Trips
                .Where(t => t.Path != trip?.Path)
                .Select(t => new TravelChoice(t.Title, t.Title))));

        // The trip's own cities come first and ticked, in the trip's order, then the board's
        // remaining cities unticked. Persons below follow the same pattern with the context's
        // people.
        var cities = trip?.CityTitles ?? Array.Empty<string>();
        Fill(Cities, cities.Select(c => new Tick(c, true))
            .Concat(board.Cities.Select(c => c.Title).Where(c => !cities.Contains(c))
                .Select(c => new Tick(c, false))));

        var persons = trip?.PersonTitles ?? Array.Empty<string>();
        Fill(Persons, persons.Select(p => new Tick(p, true))
            .Concat(context.People.Where(p => !persons.Contains(p))
                .Select(p => new Tick(p, false))));

        // The person lists, and the one the sheet remembered last time.
        _opening = true;
        Fill(PersonListChoices, new[] { new FilterChoice<Guid?>(null, Loc.T("trips.allPersons")) }
            .Concat(context.Lists.Select(l => new FilterChoice<Guid?>(l.Uid, l.Title))));
        HasPersonLists = PersonListChoices.Count > 1;
        // An empty or unparseable setting gives null, which matches the first "all persons" entry.
        // A saved id no longer among the lists also falls back to that entry.
        var remembered = Guid.TryParse(AppSettings.Load().TravellersList, out var saved)
            ? (Guid?)saved : null;
        PersonList = PersonListChoices.FirstOrDefault(c => c.Value == remembered)
            ?? PersonListChoices[0];
        // Called directly because the handler is suppressed while _opening is true.
        ShowPersons();
        _opening = false;

        TitleText = trip?.Title ?? "";
        Subtitle = trip?.Subtitle ?? "";
        Country = trip?.CountryTitle ?? "";
        (DepartureDay, DepartureTime) = Split(trip?.Departure);
        (ReturnDay, ReturnTime) = Split(trip?.Return);
        Currency = trip?.Currency ?? "";
        TravelType = trip?.TravelType ?? "";
        // A null or unknown travel status finds no match and falls back to the automatic entry.
        Status = Statuses.FirstOrDefault(s => s.Value == trip?.TravelStatus) ?? Statuses[0];
        ReviewStatus = trip?.ReviewStatus ?? "";
        // The trip's rating is cast to int and turned into text. A rating of 4 becomes "4" and
        // selects the four-star entry, and a null rating selects "no rating".
        Rating = Ratings.FirstOrDefault(r => r.Value == (trip?.Rating is { } stars
                ? ((int)stars).ToString(CultureInfo.InvariantCulture) : null))
            ?? Ratings[0];
        Extends = Trips.FirstOrDefault(t => t.Value == trip?.ExtendsTitle) ?? Trips[0];
        // One highlight per line. Fields splits the text back into a list with Lines.
        HighlightsText = string.Join('\n', trip?.Highlights ?? Array.Empty<string>());
        IsArchived = trip?.Archived ?? false;
        // The folder is given as a function, so PictureFolders.For is called only when the editor
        // asks for it.
        Pictures.Show(trip?.Image,
            (trip?.Gallery ?? Array.Empty<TripPicture>()).Select(g => (g.Image, g.Caption)),
            () => PictureFolders.For(trip?.Path, "trip"));
        // The summary is the database copy of the body's Para sections.
        if (trip is null)
        {
            Summary = "";
        }
        else
        {
            await using var db = TrailApp.Services.AppServices.OpenDb();
            Summary = await db.ParaSummaryAsync(trip.Path);
        }

        // Taken only after every property is set, so unchanged fields match what Save builds
        // again.
        _before = trip is null ? null : Fields();
        IsOpen = true;
    }

    // Re-filters the people and remembers the chosen list.
    partial void OnPersonListChanged(FilterChoice<Guid?>? value)
    {
        if (_opening) return;
        ShowPersons();
        // Stores the list's Guid as text, or "" for all persons, which OpenAsync reads back as the
        // "all persons" entry.
        AppSettings.Update(s => s.TravellersList = value?.Value?.ToString() ?? "");
    }

    // The board's people, less the ones the chosen list does not name — a
    // person keeps the ticks the trip already holds, filter or no filter.
    private void ShowPersons()
    {
        var list = PersonList?.Value;
        // A person is shown when no list is chosen, when already ticked, or when their entry in
        // Context.PersonLists contains the chosen list's id.
        Fill(ShownPersons, Persons.Where(p => list is null || p.IsChecked
            || (Context.PersonLists.TryGetValue(p.Title, out var lists)
                && lists.Contains(list.Value))));
    }

    /// <summary>
    /// The map has no title. Save adds one only for a new trip, and renames go through
    /// TravelRenaming.
    /// </summary>
    private Dictionary<string, JsonElement> Fields() => new()
    {
        ["subtitle"] = Writes.Json(Writes.Blank(Subtitle)),
        ["countryTitle"] = Writes.Json(Writes.Blank(Country)),
        ["cityTitles"] = Writes.Json<IReadOnlyList<string>>([.. Cities.Where(c => c.IsChecked).Select(c => c.Title)]),
        ["departure"] = Writes.Json(Iso(DepartureDay, DepartureTime)),
        ["return"] = Writes.Json(Iso(ReturnDay, ReturnTime)),
        ["currency"] = Writes.Json(Writes.Upper(Currency)),
        ["travelType"] = Writes.Json(Writes.Blank(TravelType)),
        ["travelStatus"] = Writes.Json(Status?.Value),
        ["reviewStatus"] = Writes.Json(Writes.Blank(ReviewStatus)),
        ["rating"] = Writes.Json<int?>(Rating?.Value is null ? null : int.Parse(Rating.Value, CultureInfo.InvariantCulture)),
        ["personTitles"] = Writes.Json<IReadOnlyList<string>>([.. Persons.Where(p => p.IsChecked).Select(p => p.Title)]),
        ["extendsTitle"] = Writes.Json(Extends?.Value),
        ["highlights"] = Writes.Json(Lines(HighlightsText)),
        ["summary"] = Writes.Json(Summary.Trim()),
        // The heading picture and the gallery below it.
        ["image"] = Pictures.HeroJson(),
        ["gallery"] = Pictures.GalleryJson(),
    };

    [RelayCommand]
    private async Task Save()
    {
        // Any failed check sets Message and returns with the sheet still open.
        var title = TitleText.Trim();
        var renamed = !IsNew && title != _title;
        if (IsNew)
        {
            if (title.Length == 0) { Message = Loc.T("trips.needsTitle"); return; }
            // A new title must not equal an existing trip title, ignoring case. A rename asks
            // TravelRenaming.Refusal instead, which returns a message or null.
            if (Context.Board.Trips.Any(t =>
                    string.Equals(t.Title, title, StringComparison.OrdinalIgnoreCase)))
            { Message = Loc.T("trips.titleTaken"); return; }
        }
        else if (renamed)
        {
            if (title.Length == 0) { Message = Loc.T("trips.needsTitle"); return; }
            if (TravelRenaming.Refusal(Context.Board, "trip", _path!, title) is { } why)
            { Message = why; return; }
        }

        // Compares the two Iso strings ordinally. The check is skipped when either date is
        // missing.
        var ret = Iso(ReturnDay, ReturnTime);
        var dep = Iso(DepartureDay, DepartureTime);
        if (ret is not null && dep is not null && string.CompareOrdinal(ret, dep) < 0)
        { Message = Loc.T("trips.returnBeforeDeparture"); return; }

        var fields = Fields();
        await using (var db = TrailApp.Services.AppServices.OpenDb())
        {
            // Without a writer the method returns quietly, with the sheet still open and nothing
            // saved.
            if (TrailApp.Services.AppServices.WriterFor(db) is not { } writer) return;
            if (_uid is { } uid)
            {
                await writer.SaveAsync("trip", uid, _before!, fields);
                // The rename runs after the field save, using the old title kept in _title.
                if (renamed) await TravelRenaming.RenameAsync(db, writer, "trip", uid, _title, title);
            }
            else
            {
                fields["title"] = Writes.Json(title);
                // A blank summary is left out of a new trip entirely rather than written as empty
                // text.
                if (Summary.Trim().Length == 0) fields.Remove("summary");
                _uid = await writer.AddAsync("trip", fields);
            }
        }
        // For a new trip this is the id AddAsync just returned.
        LastSaved = _uid;
        IsOpen = false;
        await Saved();
    }

    /// <summary>File the open trip away, or put it back, as the sheet's Archived box was just ticked.</summary>
    [RelayCommand]
    private async Task ToggleArchive()
    {
        // A trip that was never saved has no id, so the command does nothing.
        if (_uid is not { } uid) return;
        await using (var db = TrailApp.Services.AppServices.OpenDb())
        {
            if (TrailApp.Services.AppServices.WriterFor(db) is not { } writer) return;
            await writer.EditAsync("trip", uid, new Dictionary<string, JsonElement>
            {
                ["archived"] = Writes.Json(IsArchived),
                // A sheet filed away keeps the day and can be restored.
                ["archivedOn"] = Writes.Json(IsArchived ? TrailApp.Services.AppServices.Today : null),
            });
        }
        LastSaved = uid;
        IsOpen = false;
        await Saved();
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (_uid is not { } uid) return;
        await using (var db = TrailApp.Services.AppServices.OpenDb())
        {
            if (TrailApp.Services.AppServices.WriterFor(db) is not { } writer) return;
            await writer.DeleteAsync("trip", uid);
        }
        // Null tells the caller that the trip is gone.
        LastSaved = null;
        IsOpen = false;
        await Saved();
    }
}
