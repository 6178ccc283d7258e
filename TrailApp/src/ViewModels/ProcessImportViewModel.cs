using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Processes;
using Trail.Engine.Text;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// <para>The import of a workbook of the same shape as the app's own – open reads, check reaches, do the write.</para>
/// <para>Unlike Contacts there is no preview here: a processes workbook writes no message text, so its counts and its findings stand for the whole result – and the one thing a look would change is whether the place's existing arrangement is replaced, which importing asks plainly first.</para>
/// </summary>
public partial class ProcessImportViewModel : ViewModelBase
{
    private readonly LinkProbe _probe;

    public ProcessImportViewModel() : this(LinkProbe.Shared) { }

    public ProcessImportViewModel(LinkProbe probe) => _probe = probe;

    private IFolderPicker? _picker;

    /// <summary>The file dialog – the app's own unless the view or a test sets another.</summary>
    public IFolderPicker? Picker
    {
        // An explicitly set picker is used first. While it is null, every read falls through to
        // the app's current one.
        get => _picker ?? AppServices.Picker;
        set => _picker = value;
    }

    private ProcessBook? _book;

    /// <summary>One place the book names, each with a choice – the choice starts at the place a name matches now, and one that is not there starts the place being made.</summary>
    public ObservableCollection<BookPlaceRow> Places { get; } = [];

    /// <summary>Targets the book names but places nowhere – each path once, with how often it is used.</summary>
    public ObservableCollection<UnplacedRow> Unplaced { get; } = [];

    /// <summary>Rows the book should have had that it does not.</summary>
    public ObservableCollection<string> Skipped { get; } = [];

    /// <summary>The book's file's name.</summary>
    [ObservableProperty] private string _fileName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMap))]
    private bool _isRead;

    /// <summary>There is a map to read.</summary>
    public bool HasMap => IsRead;

    [ObservableProperty] private string _message = "";

    [ObservableProperty] private string _counts = "";

    [ObservableProperty] private string _reach = "";

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private bool _isConfirmingReplace;

    /// <summary>The write finished – what is left is closing.</summary>
    [ObservableProperty] private bool _isImported;

    public bool HasUnplaced => Unplaced.Count > 0;

    public bool HasSkipped => Skipped.Count > 0;

    public event Action? Imported;

    [RelayCommand]
    private async Task ChooseAsync()
    {
        if (Picker is null) return;
        var file = await Picker.PickFileAsync(Loc.T("processes.import.picker"), "*.xlsx");
        if (file is not null) await ReadAsync(file);
    }

    /// <summary>Open a processes workbook and work out what it names – public so the tests reach it without a dialog.</summary>
    public async Task ReadAsync(string file)
    {
        Message = "";
        Reach = "";
        IsConfirmingReplace = false;
        IsImported = false;

        ProcessBook? book;
        try
        {
            book = await Task.Run(() =>
            {
                using var stream = File.OpenRead(file);
                return ProcessWorkbook.Read(Xlsx.Read(stream));
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or FormatException or UnauthorizedAccessException)
        {
            book = null;
            Message = Loc.T("processes.import.unreadable", Path.GetFileName(file), ex.Message);
        }

        if (book is null)
        {
            // The catch has already set a message for a read that threw. This one covers a
            // workbook that opened but gave no map.
            if (Message.Length == 0) Message = Loc.T("processes.import.unreadable", Path.GetFileName(file), Loc.T("processes.import.noMap"));
            // Clearing _book makes Check and Import do nothing until a read succeeds. FileName and
            // the lists keep the last good read's values.
            _book = null;
            IsRead = false;
            return;
        }

        _book = book;
        FileName = Path.GetFileName(file);
        await FillAsync(book);
        IsRead = true;
    }

    private static string Key(string name) => CaseFold.Fold(name);

    /// <summary>Work the arrangement together – the places already there (a name to a choice, the one a matching name starts at), the counts the targets say, and the finding – so the write has nothing left to decide.</summary>
    private async Task FillAsync(ProcessBook book)
    {
        IReadOnlyList<StoragePlace> places = [];
        var workspace = AppServices.Processes;
        if (workspace is not null)
        {
            await using var db = workspace.OpenDb();
            places = (await ProcessStore.ReadAsync(db)).Places;
        }

        var targets = book.Targets.ToList();
        // Counts are keyed by the folded place name. The lookup below folds the row's name the
        // same way, so a name differing only in case still gets its count.
        var counts = targets.Where(t => t.IsPlaced).GroupBy(t => Key(t.Place)).ToDictionary(g => g.Key, g => g.Count());

        Places.Clear();
        foreach (var place in book.Places)
        {
            var choices = new List<PlaceChoice> { new(Loc.T("processes.import.newPlace", place.Name), null) };
            choices.AddRange(places.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new PlaceChoice(p.Name, p)));
            // The first choice is the new place, so FindIndex gives -1 when nothing matches.
            // Math.Max turns that into 0, the new-place choice. A match is either the same name,
            // ignoring case, or the same non-empty folder once trailing slashes are trimmed. The
            // first such place in name order wins.
            var match = choices.FindIndex(c =>
                c.Place is { } p
                && (string.Equals(p.Name, place.Name, StringComparison.CurrentCultureIgnoreCase)
                    || (p.Folder.Length > 0 && string.Equals(p.Folder.TrimEnd('\\', '/'), place.Folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))));
            Places.Add(new BookPlaceRow(place, counts.GetValueOrDefault(Key(place.Name)), choices, Math.Max(0, match)));
        }

        Unplaced.Clear();
        // Unplaced paths are grouped ignoring case. So "A\x" and "a\X" make one row with both
        // uses.
        foreach (var group in targets.Where(t => t.IsUnplaced).GroupBy(t => t.Path, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
            Unplaced.Add(new UnplacedRow(group.Key, group.Count()));
        OnPropertyChanged(nameof(HasUnplaced));

        var de = Loc.Culture.TwoLetterISOLanguageName == "de";
        Skipped.Clear();
        foreach (var skip in book.Skipped)
            Skipped.Add(Loc.T("processes.import.skip", ProcessWorkbook.SheetName(skip.Sheet, de), skip.Row, Loc.T($"processes.import.trouble.{skip.Trouble}")));
        OnPropertyChanged(nameof(HasSkipped));

        Counts = Loc.T("processes.import.counts",
            book.Groups.Count, book.ProcessCount, book.StepCount, book.Links.Count(), book.QuickLinks.Count, Unplaced.Sum(u => u.Uses));
    }

    /// <summary>A place the book names – the one its choice names, or the one the write makes from the book's name and folder.</summary>
    private static StoragePlace PlaceOf(BookPlaceRow row) =>
        row.Choice.Place ?? new StoragePlace(Mapping.NameBased("book-place\n" + row.Name), row.Name, KindOf(row.Place), row.Folder);

    /// <summary>The kind a place's row carries – the book names one, else one is guessed from its folder.</summary>
    private static PlaceKind KindOf(BookPlace place) => place.Kind ?? ProcessRules.GuessKind(place.Folder);

    [RelayCommand]
    private async Task CheckReachAsync()
    {
        if (_book is null) return;
        IsBusy = true;
        try
        {
            // Two book places that fold to the same key keep the last one, as the write does.
            var places = Places.GroupBy(r => Key(r.Name)).ToDictionary(g => g.Key, g => PlaceOf(g.Last()));
            var own = PlacesViewModel.OwnFolders();
            // Only shown links to a place the book names are checked.
            var links = _book.Links
                .Where(l => l.Target.IsPlaced && !l.Hidden && places.ContainsKey(Key(l.Target.Place)))
                .Select(l => new ProcessLink(System.Guid.NewGuid(), System.Guid.Empty, l.Side, l.Title, places[Key(l.Target.Place)].Uid, l.Target.Path, "", 0, false))
                .ToList();
            var ok = 0;
            var not = 0;
            await _probe.CheckLinksAsync(links,
                places.Values.ToDictionary(p => p.Uid),
                p => ProcessRules.FolderOf(p, own),
                check =>
                {
                    if (check.Reach == LinkReach.Ok) Interlocked.Increment(ref ok);
                    else if (check.Reach != LinkReach.Web) Interlocked.Increment(ref not);
                });
            Reach = Loc.T("processes.import.reach", ok, not);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Not now – back out of the replace, writing nothing.</summary>
    [RelayCommand] private void CancelReplace() => IsConfirmingReplace = false;

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (_book is null || AppServices.Processes is not { } workspace) return;
        if (!Licences.MayWrite(Module.Processes))
        {
            Message = Licences.Refusal(Loc.T("processes.import.needsLicence"));
            return;
        }

        IsBusy = true;
        try
        {
            await using var db = workspace.OpenDb();
            if (workspace.WriterFor(db) is not { } writer)
            {
                Message = Loc.T("processes.import.reader");
                return;
            }

            // What the place has, asked first: a second import into an arranged place is the case to stop in front of.
            var held = await ProcessStore.ReadAsync(db);
            // The first press only raises the question and writes nothing. The write happens on a
            // second press while IsConfirmingReplace is still set. An empty place is written
            // straight away.
            if ((held.Processes.Count > 0 || held.Groups.Count > 0) && !IsConfirmingReplace)
            {
                IsConfirmingReplace = true;
                return;
            }

            IsConfirmingReplace = false;
            // Notes are read before WriteAsync deletes the held records. That way they can still
            // be found by their old ids.
            var notes = await NotesAsync(db, held);
            var result = await WriteAsync(writer, held, _book, Places.ToArray(), notes);
            Message = string.Join(" ", new[]
            {
                Loc.T("processes.import.done", result.Groups, result.Processes, result.Steps, result.Links, result.QuickLinks, result.LeftOut),
                result.Notes > 0 ? Loc.T("processes.import.notes", result.Notes) : "",
                result.NotesLeft > 0 ? Loc.T("processes.import.notesLeft", result.NotesLeft) : "",
            }.Where(m => m.Length > 0));
            IsImported = true;
            Imported?.Invoke();
        }
        catch (Exception ex) when (PlacesViewModel.IsFolderTrouble(ex))
        {
            Problems.Log(ex);
            Message = Loc.T("storage.notSaved");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>What each process and group the held arrangement has says, keyed by its id.</summary>
    public static async Task<IReadOnlyDictionary<System.Guid, string>> NotesAsync(
        Trail.Data.TrailDb db, ProcessData held)
    {
        var notes = new Dictionary<System.Guid, string>();
        foreach (var uid in held.Groups.Select(g => g.Uid).Concat(held.Processes.Select(p => p.Uid)))
        {
            var text = await NoteText.WrittenAsync(db, NoteText.AboutRecord(uid));
            if (!string.IsNullOrEmpty(text)) notes[uid] = text;
        }
        return notes;
    }

    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// <para>Write the book's arrangement into a set's processes ledgers – the held shape taken down first, whatever its writer's making of an edit would be of it – and return what was written.</para>
    /// <para>A link's target is the place its choice names, else a place the write makes from the book's name and folder; a target that is neither is left out, and counted. Public for the import's tests.</para>
    /// </summary>
    /// <param name="notes">What every process and group the held arrangement has says, keyed by its id – in its place once the row is made again, under the one key the book's name gives it.</param>
    public static async Task<ImportResult> WriteAsync(
        IRecordWriter writer, ProcessData held, ProcessBook book, IReadOnlyList<BookPlaceRow> places,
        IReadOnlyDictionary<System.Guid, string>? notes = null)
    {
        var titles = held.Groups.ToDictionary(g => g.Uid, g => g.Title);
        // The books says placed under a name that matches nothing written now – the book being read before the record saying this reaches this computer – waits a written name by key, so the row made with it gets the note meant for it.
        var waiting = new Dictionary<string, System.Guid>(StringComparer.Ordinal);
        foreach (var (uid, written) in notes ?? new Dictionary<System.Guid, string>())
        {
            // Groups give a key from their title alone. A process gives one from its group's title
            // and its own title. A process whose group is not held, or an id that is neither,
            // gives no key, and its note is counted as left.
            var reaches = titles.TryGetValue(uid, out var group)
                ? ProcessRules.NameKey(group, null)
                : held.Processes.FirstOrDefault(p => p.Uid == uid) is { } process && titles.TryGetValue(process.Group, out var rowsGroup) ? ProcessRules.NameKey(rowsGroup, process.Title) : null;
            // TryAdd keeps the first id for a key. A later held record with the same name key
            // keeps its note waiting, and it ends up in NotesLeft.
            if (reaches is not null) waiting.TryAdd(reaches, uid);
        }
        var carried = 0;
        // Runs once for each group and each process written. A note the book gives wins. Otherwise
        // the held note waiting under the same name key is carried to the new id, and the old id's
        // note is removed. A key is taken out of the waiting set once, so a second row with the
        // same name gets nothing carried.
        async Task NoteAsync(string key, System.Guid to, string written)
        {
            var said = waiting.Remove(key, out var was) ? (System.Guid?)was : null;
            var put = written.Length > 0 ? written : said is { } old ? notes![old] : "";
            if (put.Length == 0) return;
            var about = NoteText.AboutRecord(to);
            await writer.EditAsync("noteText", Mapping.NoteTextUid(about),
                new Dictionary<string, JsonElement> { ["about"] = Json(about), ["text"] = Json(put) });
            if (said is { } replaced) await writer.DeleteAsync("noteText", Mapping.NoteTextUid(NoteText.AboutRecord(replaced)));
            carried++;
        }

        // The held records are deleted before anything is added, links and steps first, then
        // processes, then groups. Children go before the rows they point at. Storage places are
        // never deleted here, so a place the book matches keeps its id.
        foreach (var link in held.Links) await writer.DeleteAsync("processLink", link.Uid);
        foreach (var step in held.Steps) await writer.DeleteAsync("processStep", step.Uid);
        foreach (var process in held.Processes) await writer.DeleteAsync("process", process.Uid);
        foreach (var group in held.Groups) await writer.DeleteAsync("processGroup", group.Uid);
        foreach (var link in held.QuickLinks) await writer.DeleteAsync("quickLink", link.Uid);

        var placeOf = new Dictionary<string, System.Guid>(StringComparer.Ordinal);
        for (var i = 0; i < places.Count; i++)
        {
            var row = places[i];
            // A matched place reuses its id and writes nothing. Otherwise a new place is added
            // under a name no held place uses. Both are keyed by the folded name, so two rows
            // whose names fold alike leave only the last one's id.
            if (row.Choice.Place is { } matched) { placeOf[Key(row.Name)] = matched.Uid; continue; }
            placeOf[Key(row.Name)] = await writer.AddAsync("storagePlace", new Dictionary<string, JsonElement>
            {
                ["name"] = Json(UniqueName(row.Name, held.Places)),
                ["kind"] = Json(ProcessRules.Word(KindOf(row.Place))),
                ["folder"] = Json(row.Folder),
            });
        }

        int groups = 0, processes = 0, steps = 0, links = 0, leftOut = 0;
        foreach (var group in book.Groups)
        {
            var groupId = await writer.AddAsync("processGroup", new Dictionary<string, JsonElement>
            {
                ["title"] = Json(group.Title),
                ["order"] = Json(++groups),
            });
            if (group.Template is { } template)
                await writer.EditAsync("processGroup", groupId, new Dictionary<string, JsonElement>
                {
                    ["steps"] = Json(template.Steps),
                    ["maxInputs"] = Json(template.MaxInputs),
                    ["maxOutputs"] = Json(template.MaxOutputs),
                });
            await NoteAsync(ProcessRules.NameKey(group.Title, null), groupId, group.Notes);

            var processOrder = 0;
            foreach (var process in group.Processes)
            {
                processes++;
                var processId = await writer.AddAsync("process", new Dictionary<string, JsonElement>
                {
                    ["group"] = Json(groupId.ToString()),
                    ["title"] = Json(process.Title),
                    ["order"] = Json(++processOrder),
                    ["maxInputs"] = Json(process.MaxInputs),
                    ["maxOutputs"] = Json(process.MaxOutputs),
                    ["hidden"] = Json(process.Hidden),
                });
                await NoteAsync(ProcessRules.NameKey(group.Title, process.Title), processId, process.Notes);
                // The book says its steps in their order, which is only a step's place on its own – the ids a row keeps are made one by one.
                var stepIds = new List<System.Guid>();
                foreach (var title in process.Steps)
                {
                    steps++;
                    stepIds.Add(await writer.AddAsync("processStep", new Dictionary<string, JsonElement>
                    {
                        ["process"] = Json(processId.ToString()),
                        ["title"] = Json(title),
                        ["order"] = Json(stepIds.Count + 1d),
                    }));
                }

                var linkOrder = 0;
                foreach (var link in process.Links)
                {
                    var to = LinkTarget(link.Target);
                    // A link whose target has nothing to write, or whose step index falls outside
                    // the process's steps, is skipped and counted in LeftOut. It does not take up
                    // an order number.
                    if (to is null || link.Step < 0 || link.Step >= stepIds.Count) { leftOut++; continue; }
                    links++;
                    await writer.AddAsync("processLink", new Dictionary<string, JsonElement>
                    {
                        ["step"] = Json(stepIds[link.Step].ToString()),
                        ["side"] = Json(ProcessRules.Word(link.Side)),
                        ["title"] = Json(link.Title),
                        ["place"] = Json(to.Value.place?.ToString()),
                        ["path"] = Json(to.Value.path),
                        ["url"] = Json(to.Value.url),
                        ["order"] = Json(++linkOrder),
                        ["hidden"] = Json(link.Hidden),
                    });
                }
            }
        }

        var quickLinks = 0;
        foreach (var link in book.QuickLinks)
        {
            var to = LinkTarget(link.Target);
            if (to is null) { leftOut++; continue; }
            await writer.AddAsync("quickLink", new Dictionary<string, JsonElement>
            {
                ["title"] = Json(link.Title),
                ["place"] = Json(to.Value.place?.ToString()),
                ["path"] = Json(to.Value.path),
                ["url"] = Json(to.Value.url),
                ["order"] = Json(++quickLinks),
            });
        }

        // NotesLeft counts the held notes whose key no written row asked for. Those notes stay
        // under their old ids, which the write has deleted.
        return new ImportResult(groups, processes, steps, links, quickLinks, leftOut, carried, waiting.Count);

        // What a link says its target is – a web target's url, a placed one's place's id (now) and path – or null if the book left it nothing to say, or the place it names was written nowhere.
        (System.Guid? place, string path, string url)? LinkTarget(BookTarget target)
        {
            // A web target always goes through with an empty path. A placed one needs its place's
            // key in placeOf. An unplaced one gives null, so it is left out.
            if (target.IsWeb) return (null, "", target.Url);
            if (!target.IsPlaced || !placeOf.TryGetValue(Key(target.Place), out var placeId)) return null;
            return (placeId, target.Path, "");
        }
    }

    private static string UniqueName(string name, IReadOnlyList<StoragePlace> places)
    {
        var taken = places.Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!taken.Contains(name)) return name;
        // The first free number from 2 is appended, so "Share", then "Share 2", then "Share 3".
        // The names are compared the same way the picker sorts them, ignoring case.
        for (var i = 2; ; i++)
        {
            var candidate = $"{name} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <param name="LeftOut">Rows in the book no link to write – a target the book left nothing to say, or one naming a place written nowhere.</param>
    public sealed record ImportResult(int Groups, int Processes, int Steps, int Links, int QuickLinks, int LeftOut, int Notes = 0, int NotesLeft = 0);
}
