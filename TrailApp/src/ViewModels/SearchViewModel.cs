using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Search;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// The command palette’s searching.  It indexes the titles, people, field descriptions
/// and the notes of every module the user keeps — and the notes ARE read: recall by
/// what a note said should find it.
/// </summary>
public partial class SearchViewModel : ViewModelBase
{
    /// <summary>The searchable index — built by <see cref="LoadAsync"/>; what the man
    /// WROTE — a note, an organiser row — IS read anew on every load.</summary>
    private SearchIndex _index = new([]);

    /// <summary>The notes are read ONCE and kept; the name-words are built anew on every
    /// load.  Null marks "not read yet".</summary>
    private IReadOnlyList<ImportedNote>? _notes;

    /// <summary>One imported note, read for searching: its file, its title and its text.</summary>
    private sealed record ImportedNote(string Path, string Title, string Text);

    /// <summary>The notes, read once: every note's name and its TEXT — without which
    /// recall by what a note said finds nothing.</summary>
    private static async Task<IReadOnlyList<ImportedNote>> ImportedAsync(Trail.Data.TrailDb db)
    {
        var notes = new List<ImportedNote>();
        var rows = await db.Notes.AsNoTracking()
            .Select(n => new { n.Path, n.Title, n.Body }).ToListAsync();
        // The text is normalised for searching at read time.
        notes.AddRange(rows.Select(n =>
            new ImportedNote(n.Path, n.Title, SearchIndex.Searchable(Trail.Engine.Text.OwnText.Of(n.Body)))));
        return notes;
    }

    /// <summary>
    /// The index, rebuilt from wherever the man keeps each thing, then searched again
    /// with the current query.
    /// </summary>
    public async Task LoadAsync()
    {
        // Each note's OWN text (its about-record) is read from the store; the imported
        // note's text is only the fallback for a note the store has not caught.
        await using var db = Services.AppServices.OpenDb();
        var items = new List<SearchItem>();
        // The notes are read only on the first load, or after ForgetNotes. Later loads reuse them,
        // while the store texts below are read again every time.
        _notes ??= await ImportedAsync(db);
        var notes = _notes;
        // ToDictionary throws on a duplicate path, so every note path must be unique under ordinal
        // comparison.
        var bodyAt = notes.ToDictionary(n => n.Path, n => n.Text, StringComparer.Ordinal);
        var written = new Dictionary<string, string>(StringComparer.Ordinal);
        var records = await db.Records.AsNoTracking().Where(r => r.Family == "noteText").Select(r => r.Json)
            .ToListAsync();
        foreach (var json in records)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A record counts only when both "about" and "text" are JSON strings. A later record
            // with the same about overwrites an earlier one.
            if (doc.RootElement.TryGetProperty("about", out var about) && about.GetString() is { } aboutValue && doc.RootElement.TryGetProperty("text", out var text) && text.GetString() is { } textValue)
                written[aboutValue] = textValue;
        }
        // A path can carry several records, so the first uid per path is kept. Which one is first
        // depends on the order the query returns them in.
        var uidAt = (await db.Records.AsNoTracking().Select(r => new { r.Path, r.Uid })
                .ToListAsync())
            .GroupBy(r => r.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Uid, StringComparer.Ordinal);
        // The store's own text for the about-key wins over the imported body, and only that text
        // is normalised here, because the imported body was normalised when it was read. When
        // neither is found the note text is the empty string, never null.
        string? NoteText(string? about, string? path) =>
            about is not null && written.TryGetValue(about, out var own) ? SearchIndex.Searchable(own)
            : path is not null && bodyAt.TryGetValue(path, out var body) ? body : "";
        string? About(string path) =>
            uidAt.TryGetValue(path, out var uid) ? Trail.Data.NoteText.AboutRecord(uid) : null;

        {
            foreach (var t in await Trail.Data.Stores.TripsAsync(db, Services.AppServices.Today))
                items.Add(new SearchItem(t.Title, t.Departure is { } d ? Formats.Date(d) : null,
                    SearchTarget.Trip, t.Path, NoteText(About(t.Path), t.Path)));
            foreach (var p in await Trail.Data.Stores.ContactsAsync(db))
                items.Add(new SearchItem(p.Title, p.Description, SearchTarget.Person, p.Path,
                    NoteText(Trail.Data.NoteText.AboutContact(p.Uid), p.Path)));
            foreach (var a in await db.Accounts.AsNoTracking().ToListAsync())
                items.Add(new SearchItem($"{a.Number} {a.Title}", Loc.T($"kind.{Enum.Parse<Trail.Engine.Ledger.AccountKind>(a.Kind, ignoreCase: true)}"),
                    SearchTarget.Account, a.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    NoteText(Trail.Data.NoteText.AboutAccount(a.Number), a.NotePath)));
            var periods = await db.Periods.AsNoTracking()
                .Where(p => p.Level == "day" || p.Level == "week" || p.Level == "month").ToListAsync();
            foreach (var p in periods)
            {
                // "search.week"/"search.month" are periods, not tasks.
                var (word, target) = p.Level switch
                {
                    "week" => (Loc.T("search.week"), $"week:{p.FirstDay}"),
                    "month" => (Loc.T("search.month"), $"month:{p.FirstDay}"),
                    _ => (Formats.DayLong(p.FirstDay), p.FirstDay),
                };
                items.Add(new SearchItem(p.Title, word, SearchTarget.Today, target,
                    NoteText(Trail.Data.NoteText.AboutPeriod(p.Level, p.FirstDay), p.Path)));
            }
            // A note titled with a date stands for that day when no day period was read
            // for it; each day is added only once.
            var days = periods.Where(p => p.Level == "day")
                .Select(p => p.FirstDay).ToHashSet(StringComparer.Ordinal);
            // A title counts as a day only if it is exactly ten characters and parses strictly as
            // yyyy-MM-dd in the invariant culture, so "2024-03-05" qualifies and "2024-3-5" does
            // not. Days that already have a day period are skipped.
            foreach (var n in notes.Where(n => n.Title.Length == 10 && !days.Contains(n.Title)
                                               && DateOnly.TryParseExact(n.Title, "yyyy-MM-dd",
                                                   System.Globalization.CultureInfo.InvariantCulture,
                                                   System.Globalization.DateTimeStyles.None, out _)))
            {
                // The day is recorded at once so that the store-text pass below does not add it a
                // second time.
                days.Add(n.Title);
                items.Add(new SearchItem(n.Title, Formats.DayLong(n.Title),
                    SearchTarget.Today, n.Title, NoteText(Trail.Data.NoteText.AboutPeriod("day", n.Title), n.Path)));
            }
            // a note the store knows but the notes do not: still written text.
            foreach (var w in written)
                if (w.Key.StartsWith("day/", StringComparison.Ordinal))
                {
                    var day = w.Key["day/".Length..];
                    // HashSet.Add returns false for a day already covered by a day period or a
                    // dated note, so each day appears once. Store text therefore adds a day only
                    // when nothing else produced it.
                    if (days.Add(day))
                        items.Add(new SearchItem(day, Formats.DayLong(day), SearchTarget.Today,
                            day, SearchIndex.Searchable(w.Value)));
                }
            foreach (var r in await db.Records.AsNoTracking()
                         .Where(r => r.Source == "nodatrail" && (r.Family == "area" || r.Family == "goal"
                                                                                    || r.Family == "project" || r.Family == "resource"))
                         .ToListAsync())
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                // When the title is missing the path is shown in its place.
                var title = doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : null;
                // A family with no matching ParaFamily member is skipped silently, unlike the
                // account kind above.
                if (Enum.TryParse<ParaFamily>(r.Family, ignoreCase: true, out var paraKind))
                    items.Add(new SearchItem(title ?? r.Path, Loc.T($"paraFamily.{paraKind}"),
                        SearchTarget.Project, r.Path, NoteText(Trail.Data.NoteText.AboutRecord(r.Uid), r.Path)));
            }
            // The destinations the man filed — City/Place and the like — arrive too, as Trips.
            foreach (var r in await db.Records.AsNoTracking()
                         .Where(r => r.Source == "apertrail" && (r.Family == "city" || r.Family == "place"
                                       || r.Family == "country" || r.Family == "state"
                                       || r.Family == "vehicle" || r.Family == "excursion"))
                         .ToListAsync())
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
                // Place records without a string title are left out altogether rather than shown
                // by their path.
                if (doc.RootElement.TryGetProperty("title", out var t) && t.GetString() is { } title)
                    items.Add(new SearchItem(title, Loc.T("search.place"), SearchTarget.Trip, r.Path,
                        NoteText(Trail.Data.NoteText.AboutRecord(r.Uid), r.Path)));
            }
            // The meals the man kept: each meal is its own note,
            // searchable by its name and what it says.
            var food = await SpaceReads.FoodAsync(db);
            foreach (var m in food.Board.Meals)
                items.Add(new SearchItem(m.Title, m.Description is { Length: > 0 } desc ? desc.Split('\n')[0] : null, SearchTarget.Food, m.Path,
                    NoteText(null, m.Path)));
            // The tickets the man keeps: each one an item, its comments too
            // (a comment carries the ticket's words when the ticket carries none).
            // The management space is where the tickets live: read them here too.
            if (Services.AppServices.Business is { } business)
            {
                // Tickets are read from the business space's own database, and only when a
                // business space exists.
                await using var businessDb = business.OpenDb();
                var tickets = await Trail.Data.TicketStore.TicketsAsync(businessDb);
                foreach (var (own, ticket) in tickets.Tickets.Select(t => (t.Uid, t.Ticket)))
                {
                    // The comments come first, followed by whichever of defect, outcome, impact
                    // and owner are not null, all joined by single spaces.
                    var body = string.Join(" ", tickets.Of(own).Select(c => c.Comment.Text)
                        .Concat(new[] { ticket.Defect, ticket.Outcome, ticket.Impact, ticket.Owner }.OfType<string>()));
                    items.Add(new SearchItem(ticket.Number is { Length: > 0 } n ? $"{n} {ticket.Title}" : ticket.Title,
                        TicketsViewModel.Stage(ticket.Stage, tickets.Lists), SearchTarget.Ticket, own.ToString(),
                        SearchIndex.Searchable(body)));
                }
            }
        }
        // The new index replaces the old one only after every module has been read, so a failure
        // partway through leaves the previous index in place.
        _index = new SearchIndex(items);
        Find();
    }

    /// <summary>Forget the notes: the next load reads them again — what the man
    /// wrote belongs to the notes, not to the session.</summary>
    public void ForgetNotes() => _notes = null;

    /// <summary>The text box — what is being looked for (the one field; "what IS").</summary>
    [ObservableProperty]
    public partial string Query { get; set; } = "";

    /// <summary>The palette is open — shown.  Closing it without answering is allowed.</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>Said only after a search with words found NOTHING.</summary>
    [ObservableProperty]
    public partial bool NothingFound { get; set; }

    /// <summary>The found rows, best first (at most forty — a finder shows candidates, not all).</summary>
    public ObservableCollection<SearchResult> Results { get; } = [];

    /// <summary>Handed a saved search's criteria: resolve them against the index and
    /// answer with the ONE item it reaches, with its module.
    /// Null when the saved name no longer reaches anything.
    /// The department RESOLVES, it does not navigate: the shell performs the visit.</summary>
    public SearchResult? Resolve(string target)
    {
        var found = _index.Resolve(target);
        // A target with no matching case in ModuleOf falls back to Home.
        return found is { } item ? new SearchResult(item, ModuleNames.Of(ModuleOf(item.Target))) : null;
    }

    /// <summary>The finder searches again under the current module filter.</summary>
    public void Refilter() => Find();

    /// <summary>
    /// The query searches again at once.
    /// </summary>
    partial void OnQueryChanged(string value) => Find();

    /// <summary>Looks the query up in the index; the result carries its own module.</summary>
    private void Find()
    {
        Results.Clear();
        // Up to 200 matches are taken from the index before the module filter, and only then are
        // 40 kept. If the hidden modules hold many of the best 200, fewer than 40 rows can show
        // even when more matches exist further down.
        foreach (var item in _index.Find(Query, limit: 200) // the first 200 found first, THEN the module the man chose
                     .Where(i => ShownModules.IsShown(ModuleOf(i.Target)))
                     .Take(40))
            Results.Add(new SearchResult(item, ModuleNames.Of(ModuleOf(item.Target))));
        // A blank or whitespace-only query never reports nothing found, even when no rows are
        // shown.
        NothingFound = Query.Trim().Length > 0 && Results.Count == 0;
    }

    /// <summary>The module a target lives in — carried in the navigation.</summary>
    public static Module ModuleOf(Trail.Engine.Search.SearchTarget target) => target switch
    {
        Trail.Engine.Search.SearchTarget.Today => Module.Plan,
        Trail.Engine.Search.SearchTarget.Project => Module.Para,
        Trail.Engine.Search.SearchTarget.Account => Module.Finance,
        Trail.Engine.Search.SearchTarget.Trip => Module.Trips,
        Trail.Engine.Search.SearchTarget.Person => Module.People,
        Trail.Engine.Search.SearchTarget.Food => Module.Food,
        Trail.Engine.Search.SearchTarget.Ticket => Module.Tickets,
        _ => Module.Home,
    };
}
