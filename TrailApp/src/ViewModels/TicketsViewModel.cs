using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Tickets;
using Trail.Licensing;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class TicketsViewModel : ViewModelBase
{
    private StoredTickets _stored = StoredTickets.Empty;
    private HashSet<Guid> _only;

    public DefectsViewModel Defects { get; } = new();
    public StatisticsViewModel Statistics { get; } = new();

    public TicketsViewModel()
    {
        Sheet = new TicketSheetViewModel(async uid =>
        {
            // The sheet hands back the uid it saved, or null; the list is reloaded first so that
            // the saved ticket is in _stored before it is selected, otherwise ShowSelected would
            // find nothing to show.
            await LoadAsync();
            if (uid is { } saved) SelectedUid = saved;
            Changed?.Invoke();
        });
        Defects.OpenTicketRequested += uid =>
        {
            ShowsDefects = false;
            Select(uid);
        };
        Statistics.TicketsAsked += (uids, label) => ShowOnly(uids, label);
        Statistics.DefectsAsked += (uids, label) =>
        {
            ShowsDefects = true;
            Defects.ShowOnly(uids, label);
        };
        Defects.Changed += () =>
        {
            // The reload is not awaited, so Changed fires before the tickets are read again.
            _ = LoadAsync();
            Changed?.Invoke();
        };
    }

    /// <summary>Whether the Defects tab is the open one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTickets))]
    private bool showsDefects;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTickets))]
    private bool showsStatistics;

    /// <summary>
    /// Defects and Statistics exclude each other; raising one lowers the other, and ShowsTickets is
    /// true only when both are down.
    /// </summary>
    partial void OnShowsDefectsChanged(bool value)
    {
        if (value) ShowsStatistics = false;
    }

    partial void OnShowsStatisticsChanged(bool value)
    {
        if (value) ShowsDefects = false;
    }

    /// <summary>Whether the Tickets tab is the open one.</summary>
    public bool ShowsTickets => !ShowsDefects && !ShowsStatistics;

    /// <summary>Opens the Tickets tab, the list that was open before Defects or Statistics.</summary>
    [RelayCommand]
    private void ShowTicketsTab()
    {
        ShowsDefects = false;
        ShowsStatistics = false;
    }

    /// <summary>Opens Defects.</summary>
    [RelayCommand]
    private void ShowDefectsTab() => ShowsDefects = true;

    /// <summary>Opens Statistics.</summary>
    [RelayCommand]
    private void ShowStatisticsTab() => ShowsStatistics = true;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasOnly))] private string onlyText = "";

    /// <summary>Whether the tickets were handed over one time, by the statistics above, so the list says which ones they are.</summary>
    public bool HasOnly => OnlyText.Length > 0;

    /// <summary>Puts exactly these tickets in the list, with every filter cleared, so the statistics can ask for them: the ones behind a chart bar.</summary>
    public void ShowOnly(IEnumerable<Guid> uids, string label)
    {
        // The filters are reset with _loading raised so that each assignment does not run Apply on
        // its own; the single Apply at the end filters once, with _only already set.
        _loading = true;
        OpenOnly = false;
        Type = Types.FirstOrDefault();
        Prio = Prios.FirstOrDefault();
        Owner = Owners.FirstOrDefault();
        Country = Countries.FirstOrDefault();
        Search = "";
        // The set is copied out of uids, so a caller's sequence is read only this once; duplicate
        // uids collapse and the count in the label is of distinct tickets.
        _only = new HashSet<Guid>(uids);
        OnlyText = Loc.T("statistics.only", label, _only.Count);
        _loading = false;
        ShowTicketsTab();
        // Clearing the selection returns the view to the list, since ShowsList is true only while
        // SelectedUid is null.
        SelectedUid = null;
        Apply();
    }

    [RelayCommand]
    private void ClearOnly()
    {
        // Dropping the handed-over set brings back the plain filters, which were all reset when
        // the set was taken.
        _only = null;
        OnlyText = "";
        Apply();
    }

    /// <summary>Whether the open ticket is named in some defect, so its panel lists the rows.</summary>
    [ObservableProperty]
    private bool hasDefectLinks;

    /// <summary>Opens a defect out of a row of the ticket's panel, on the Defects tab.</summary>
    [RelayCommand]
    private void OpenDefect(LinkRow row)
    {
        // A row without a uid has nothing to open.
        if (row?.Uid is not { } uid) return;
        ShowsDefects = true;
        Defects.Select(uid);
    }

    /// <summary>Fired when a ticket is saved, so the rail can offer the file again.</summary>
    public event Action Changed;

    public TicketSheetViewModel Sheet { get; }

    /// <summary>
    /// SelectedUid drives the whole detail pane: any change, including to null, runs ShowSelected,
    /// which empties the fields, comments and defect links before filling them again.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsList))] private Guid? selectedUid;
    [ObservableProperty] private string selectedTitle = "";
    [ObservableProperty] private string selectedNumber = "";
    public ObservableCollection<ContactField> Fields { get; } = new();
    [ObservableProperty] private string countText = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isEmpty = true;
    [ObservableProperty] private string newComment = "";
    [ObservableProperty] private bool canEdit;

    /// <summary>Holds the loop while the controls are filled and no filtering runs.</summary>
    private bool _loading;

    public ObservableCollection<LinkRow> DefectLinks { get; } = new();
    public ObservableCollection<TicketGroup> Groups { get; } = new();
    public ObservableCollection<CommentRow> Comments { get; } = new();

    public ObservableCollection<FilterChoice<string>> Types { get; } = new();
    public ObservableCollection<FilterChoice<string>> Prios { get; } = new();
    public ObservableCollection<FilterChoice<string>> Owners { get; } = new();
    public ObservableCollection<FilterChoice<string>> Countries { get; } = new();

    [ObservableProperty] private FilterChoice<string> type;
    [ObservableProperty] private FilterChoice<string> prio;
    [ObservableProperty] private FilterChoice<string> owner;
    [ObservableProperty] private FilterChoice<string> country;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool openOnly = true;

    // Choosing a filter re-filters its list. Loading lists switches with `_loading` still raised, so
    // the first fill does not run once per list.
    partial void OnTypeChanged(FilterChoice<string> value) { if (!_loading) Apply(); }
    partial void OnPrioChanged(FilterChoice<string> value) { if (!_loading) Apply(); }
    partial void OnOwnerChanged(FilterChoice<string> value) { if (!_loading) Apply(); }
    partial void OnCountryChanged(FilterChoice<string> value) { if (!_loading) Apply(); }
    partial void OnSearchChanged(string value) { if (!_loading) Apply(); }
    partial void OnOpenOnlyChanged(bool value) { if (!_loading) Apply(); }
    /// <summary>Whether no ticket is open, so the list is shown.</summary>
    public bool ShowsList => SelectedUid == null;

    partial void OnSelectedUidChanged(Guid? value) => ShowSelected();

    public async Task LoadAsync()
    {
        var business = AppServices.Business;
        // Without an open business everything is emptied, so no tickets from an earlier business
        // remain in the list, the defects or the statistics.
        if (business is null)
        {
            _stored = StoredTickets.Empty;
            IsEmpty = true;
            Groups.Clear();
            Defects.Show(StoredDefects.Empty, StoredTickets.Empty, false);
            Statistics.Show(StoredTickets.Empty, StoredDefects.Empty);
            return;
        }

        StoredTickets stored;
        StoredDefects defects;
        await using (var db = business.OpenDb())
        {
            stored = await TicketStore.TicketsAsync(db);
            // _stored is assigned while the database is still open, and the defects are read
            // afterwards; both views then get the same ticket snapshot.
            _stored = stored;
            defects = await DefectStore.DefectsAsync(db);
        }

        // Editing needs both the business to allow it and a licence that allows writing to
        // tickets; comment rows get their save callback only when this is true.
        CanEdit = business.CanEdit && Licences.MayWrite(Module.Tickets);
        Defects.Show(defects, _stored, CanEdit);
        Statistics.Show(_stored, defects);

        IsEmpty = _stored.Tickets.Count == 0;

        // Each Fill sets its filter property; with _loading raised none of those sets runs Apply,
        // and the one Apply below filters against all four refilled lists.
        _loading = true;
        var tickets = _stored.Tickets.Select(t => t.Ticket).ToList();
        Fill(Types, Loc.T("tickets.allTypes"), tickets.Select(t => t.Type), Type?.Value,
            c => Type = c);
        Fill(Prios, Loc.T("tickets.allPrios"), tickets.Select(t => t.Prio), Prio?.Value,
            c => Prio = c);
        Fill(Owners, Loc.T("tickets.allOwners"), tickets.Select(t => t.Owner), Owner?.Value,
            c => Owner = c);
        Fill(Countries, Loc.T("tickets.allCountries"), tickets.Select(t => t.Country), Country?.Value,
            c => Country = c);
        _loading = false;

        Apply();

        // A ticket that was open and has left the file is not shown any more.
        if (SelectedUid is { } uid && _stored.Tickets.All(t => t.Uid != uid))
        {
            SelectedUid = null;
            return;
        }

        // A ticket that is still there is shown again, so edits to its fields and comments appear.
        ShowSelected();
    }

    /// <summary>
    /// Refills a list box and keeps the chosen entry if it is still there; the first choice, normally
    /// all, is what results when it is not.
    /// </summary>
    private static void Fill(ObservableCollection<FilterChoice<string>> into, string all, IEnumerable<string> words,
        string keep, Action<FilterChoice<string>> set)
    {
        // The first entry is always the "all" choice with a null value; ShowOnly and Select rely
        // on FirstOrDefault being that entry.
        into.Clear();
        into.Add(new FilterChoice<string>(null, all));
        // Null and blank names are dropped, and names that differ only in case or in surrounding
        // spaces become one entry, the first spelling seen, e.g. " Anna" and "anna" give one entry
        // "Anna".
        foreach (var word in words
                     .OfType<string>()
                     .Select(w => w.Trim())
                     .Where(w => w.Length > 0)
                     .Distinct(StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(w => w, StringComparer.CurrentCultureIgnoreCase))
            into.Add(new FilterChoice<string>(word, word));

        set(into.FirstOrDefault(c => string.Equals(c.Value, keep, StringComparison.CurrentCultureIgnoreCase)) ??
            into[0]);
    }

    private bool Keeps(StoredTicket stored)
    {
        // Only the tickets a statistics bar points at, when it handed some over.
        if (_only != null && !_only.Contains(stored.Uid)) return false;
        var t = stored.Ticket;
        // OpenOnly defers to _stored.IsOpen to decide which tickets count as open.
        if (OpenOnly && !_stored.IsOpen(t)) return false;
        if (!Matches(Type, t.Type) || !Matches(Prio, t.Prio) ||
            !Matches(Owner, t.Owner) || !Matches(Country, t.Country)) return false;

        // An empty or blank search keeps every ticket; otherwise the text is matched, without
        // case, against title, number, defect, outcome and impact, and null fields never match.
        var search = Search.Trim();
        return search.Length == 0
               || new[] { t.Title, t.Number, t.Defect, t.Outcome, t.Impact }
                   .Any(s => s?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    // The choice "all" is a null value, not an empty string, because the box is bound and the
    // value it keeps has to be one of the listed entries.
    internal static bool Matches(FilterChoice<string> filter, string value) =>
        filter?.Value is not { } chosen ||
        string.Equals(chosen, value?.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private void Apply()
    {
        // Apply does nothing while the controls are being filled; whoever raised _loading has to
        // call it afterwards.
        if (_loading) return;

        Groups.Clear();
        var total = 0;
        // The stages follow the order of their list in the folder.
        foreach (var group in _stored.Tickets.Where(Keeps).GroupBy(t => t.Ticket.Stage)
                     .OrderBy(g => _stored.Lists.TicketStages.Order(g.Key)))
        {
            var rows = group
                .Select(t => new TicketRow(t.Uid, t.Ticket, Meta(t.Ticket, _stored.Lists), _stored.Of(t.Uid).Count))
                .ToList();
            total += rows.Count;

            Groups.Add(new TicketGroup(group.Key, $"{Stage(group.Key, _stored.Lists)} · {rows.Count}", rows));
        }

        // The count shows how many tickets passed the filters against how many are stored.
        CountText = Loc.T("tickets.count", total, _stored.Tickets.Count);
    }

    private static string Meta(Ticket t, Trail.Engine.Business.BusinessListSet lists)
    {
        const string dot = " · ";
        var words = new[] { t.Type is { } type ? TypeLabel(type, lists) : null, t.Owner, t.Country,
            t.Deadline is { } deadline ? Loc.T("tickets.until", Formats.Date(deadline)) : t.Created is { } created ? Formats.Date(created) : null };
        return string.Join(dot, words.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>Its wording from the folder, in your language, and the old translation when the folder has none.</summary>
    public static string Stage(string stage, Trail.Engine.Business.BusinessListSet lists = null) =>
        Label(lists?.TicketStages, stage, DefaultStage) ?? stage;

    public static string TypeLabel(string type, Trail.Engine.Business.BusinessListSet lists = null) =>
        Label(lists?.TicketTypes, type, DefaultType) ?? type;

    /// <summary>A priority the business did not type goes on the list itself, so this is only for one the folder lost.</summary>
    public static string PrioLabel(string prio, Trail.Engine.Business.BusinessListSet lists = null) =>
        Label(lists?.TicketPrios, prio, _ => null) ?? prio;

    private static string Label(Trail.Engine.Business.BusinessList list, string value, Func<string, string> translated) =>
        list?.Find(value)?.Label ?? translated(value) ?? value;

    private static string DefaultStage(string stage) => stage switch
    {
        "Ongoing" => Loc.T("ticketStage.Ongoing"),
        "Planned" => Loc.T("ticketStage.Planned"),
        "Backlog" => Loc.T("ticketStage.Backlog"),
        "Blocked" => Loc.T("ticketStage.Blocked"),
        "Review" => Loc.T("ticketStage.Review"),
        "Done" => Loc.T("ticketStage.Done"),
        "Closed" => Loc.T("ticketStage.Closed"),
        _ => null
    };

    private static string DefaultType(string type) => type switch
    {
        "Complaint" => Loc.T("ticketType.Complaint"),
        "Support Ticket" => Loc.T("ticketType.SupportTicket"),
        _ => null
    };

    public static string ListName(string list) => BusinessListsViewModel.ListName(list);

    [RelayCommand]
    private void Open(TicketRow row)
    {
        if (row is not null) SelectedUid = row.Uid;
    }

    /// <summary>
    /// Gives this ticket to the list and shows it, with nothing filtered away, the way a page open
    /// on it from a defect has to find it.
    /// </summary>
    public void Select(Guid uid)
    {
        // Every filter and the handed-over set are cleared, so the ticket cannot be hidden from
        // the list it is opened over.
        _loading = true;
        OpenOnly = false;
        // A page open on a ticket from a defect has to find it, so the filters going back to all
        // is not losing anything.
        _only = null;
        OnlyText = "";
        Type = Types.FirstOrDefault();
        Prio = Prios.FirstOrDefault();
        Owner = Owners.FirstOrDefault();
        Country = Countries.FirstOrDefault();
        Search = "";
        _loading = false;

        Apply();
        // The uid is set after Apply, so the rebuilt list is in place when the panel opens.
        SelectedUid = uid;
    }

    [RelayCommand]
    private void Close() => SelectedUid = null;

    private void ShowSelected()
    {
        Fields.Clear();
        Comments.Clear();
        DefectLinks.Clear();
        HasDefectLinks = false;
        if (SelectedUid is not { } uid) return;
        if (_stored.Tickets.FirstOrDefault(t => t.Uid == uid) is not { } stored) return;

        // Every defect the ticket is named in.
        foreach (var row in Defects.LinksOf(stored.Ticket)) DefectLinks.Add(row);
        HasDefectLinks = DefectLinks.Count > 0;

        var t = stored.Ticket;
        SelectedTitle = t.Title;
        SelectedNumber = t.Number ?? "";
        void Field(string label, string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) Fields.Add(new ContactField(label, text));
        }
        // Every field the ticket has; the empty ones stay out.
        Field(Loc.T("tickets.stage"), Stage(t.Stage, _stored.Lists));
        Field(Loc.T("tickets.type"), t.Type is { } type ? TypeLabel(type, _stored.Lists) : null);
        Field(Loc.T("tickets.prio"), t.Prio is { } prio ? PrioLabel(prio, _stored.Lists) : null);
        Field(Loc.T("tickets.owner"), t.Owner);
        Field(Loc.T("tickets.country"), t.Country);
        Field(Loc.T("tickets.deadline"), t.Deadline is { } deadline ? Formats.Date(deadline) : null);
        Field(Loc.T("tickets.created"), t.Created is { } created ? Formats.Date(created) : null);
        Field(Loc.T("tickets.done"), t.Done is { } done ? Formats.Date(done) : null);
        Field(Loc.T("tickets.closed"), t.Closed is { } closed ? Formats.Date(closed) : null);
        Field(Loc.T("tickets.detected"), t.Detected);
        Field(Loc.T("tickets.target"), t.Target);
        Field(Loc.T("tickets.escalated"), t.Escalated);
        Field(Loc.T("tickets.ir"), t.Ir ? Loc.T("tickets.yes") : null);
        Field(Loc.T("tickets.impact"), t.Impact);
        Field(Loc.T("tickets.outcome"), t.Outcome);

        // Each comment row is given the save callback only when editing is allowed; a null
        // callback leaves it read-only.
        foreach (var (id, comment) in _stored.Of(uid))
            Comments.Add(new CommentRow(id, comment.Author ?? "", When(comment.Created), comment.Text,
                CanEdit ? SaveCommentAsync : null));
    }

    private static string When(string iso)
    {
        // A time that does not parse is shown as stored rather than dropped; a parsed one is split
        // into the shared date format and a 24-hour time.
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
            return iso;
        return Formats.Date(at.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
               + " " + at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private async Task AddCommentAsync()
    {
        var text = NewComment.Trim();
        // A blank comment, no open ticket or no business adds nothing, and the typed text is left
        // in the box.
        if (text.Length == 0 || SelectedUid is not { } uid || AppServices.Business is not { } business) return;

        await using (var db = business.OpenDb())
        {
            if (business.WriterFor(db) is not { } writer) return;
            // The author is the trusted member who owns this device, and the device name when that
            // member cannot be found.
            var author = business.Device.Trust?.Trusted.DeviceOf(business.Device.Key.DeviceId) is { Item1: { } member }
                ? member.Name
                : business.Device.Profile.DeviceName;
            await writer.AddAsync("ticketComment", TicketStore.FieldsOf(new TicketComment
            {
                Ticket = uid,
                Created = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture),
                Author = author,
                Text = text
            }));
        }

        NewComment = "";
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>Writes an edited comment through.</summary>
    private async Task SaveCommentAsync(CommentRow row, string text)
    {
        if (AppServices.Business is not { } business) return;
        await using (var db = business.OpenDb())
        {
            if (business.WriterFor(db) is not { } writer) return;
            await writer.EditAsync("ticketComment", row.Uid,
                new System.Collections.Generic.Dictionary<string, JsonElement> { ["text"] = JsonSerializer.SerializeToElement(text) });
        }
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>Opens the sheet on an empty ticket.</summary>
    [RelayCommand]
    private void New()
    {
        if (CanEdit) Sheet.Open(null, null, _stored);
    }

    [RelayCommand]
    private void Edit()
    {
        if (CanEdit && SelectedUid is { } uid && _stored.Tickets.FirstOrDefault(t => t.Uid == uid) is { } stored)
            Sheet.Open(uid, stored.Ticket, _stored);
    }

    /// <summary>Imports tickets, defects and comments from an Excel workbook.</summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanEdit || AppServices.Business is not { } business || AppServices.Picker is not { } picker) return;

        var path = await picker.PickFileAsync(Loc.T("tickets.importPick"), "*.xlsx");
        if (path is null) return;
        Message = Loc.T("tickets.importing");

        // whole is set from the writer before anything is written, so a failure message can say
        // whether the import was all or nothing or may have been partly applied; it stays true for
        // a failure before writing.
        var whole = true;
        try
        {
            IReadOnlyList<(string List, IReadOnlyList<string> Added)> extended;
            SupportImportResult result;
            IReadOnlyList<(string, IReadOnlyList<IReadOnlyList<object>>)> cells;
            await using (var stream = File.OpenRead(path))
            {
                // Reading the workbook runs off the UI thread, and the stream is closed before the
                // import starts.
                cells = await Task.Run(() => Trail.Engine.Text.Xlsx.Read(stream));
            }

            var book = SupportWorkbook.Read(cells, _stored.Lists);
            // A workbook in which SupportWorkbook finds nothing usable ends here with a message,
            // and the list is not reloaded.
            if (book is null)
            {
                Message = Loc.T("tickets.importNone");
                return;
            }

            await using (var db = business.OpenDb())
            {
                // Without a writer the import stops quietly, leaving the "importing" message on
                // screen and skipping the reload.
                if (business.WriterFor(db) is not { } writer) return;

                whole = AllOrNothing.Whole(writer);

                // The names a file uses that the folder does not have are added to its lists first, then the
                // file is imported against them, in one go where the writer allows it.
                (extended, result) = await AllOrNothing.RunAsync(db, writer, async () => (
                    await SupportImport.ExtendListsAsync(writer, db, book),
                    await SupportImport.ImportAsync(writer, db, book)));
            }
            var parts = new[]
            {
                Loc.T("tickets.imported", result.TicketsAdded, result.TicketsChanged, result.TicketsKept,
                    result.DefectsAdded, result.DefectsChanged, result.DefectsKept,
                    result.CommentsAdded, result.CommentsChanged),
                result.LeftOut > 0 ? Loc.T("tickets.importLeftOut", result.LeftOut) : "",
                extended.Count > 0
                    ? Loc.T("tickets.listsExtended", string.Join("; ", extended.Select(e =>
                        $"{ListName(e.List)}: {string.Join(", ", e.Added)}")))
                    : "",
                // The rows the sheet reader left out and the rows the import could not place.
                Skipped([.. book.Skipped, .. result.Unplaced])
            };
            Message = string.Join(" ", parts.Where(m => m.Length > 0));
        }
        catch (Exception ex)
        {
            var error = Failed(ex);
            Message = whole ? Loc.T("tickets.importFailed", error) : Loc.T("tickets.importFailedPart", error);
        }

        // The list is reloaded after failures too, since a partial import may already have written
        // rows.
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>The rows the import could not place, the first ten by sheet and row, and how many more there are.</summary>
    private static string Skipped(IReadOnlyList<SupportSkip> skipped)
    {
        if (skipped.Count == 0) return "";

        var german = Loc.Culture.TwoLetterISOLanguageName == "de";
        // At most ten rows are listed, sorted by sheet and then by row; 25 skipped rows give ten
        // rows and "15 more".
        var lines = string.Join("; ", skipped.OrderBy(s => s.Sheet).ThenBy(s => s.Row).Take(10).Select(s =>
            Loc.T("tickets.importRow", SupportWorkbook.SheetName(s.Sheet, german), s.Row, Loc.T($"tickets.importTrouble.{s.Trouble}"))));
        var more = skipped.Count > 10 ? " " + Loc.T("tickets.importMore", skipped.Count - 10) : "";
        return Loc.T("tickets.importSkipped", lines) + more;
    }

    /// <summary>Exports tickets, defects and comments into an Excel workbook.</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (AppServices.Business is not { } business || AppServices.Picker is not { } picker) return;

        try
        {
            // Reads everything and writes the workbook off the UI thread.
            var (export, bytes) = await Task.Run(async () =>
            {
                await using var db = business.OpenDb();
                var tickets = await TicketStore.TicketsAsync(db);
                var defects = await DefectStore.DefectsAsync(db);
                var book = SupportWorkbook.From(
                    tickets.Tickets.Select(t => (t.Uid, t.Ticket)),
                    uid => tickets.Of(uid).Select(c => c.Item2),
                    defects.Defects.Select(d => (d.Uid, d.Defect)),
                    uid => defects.Of(uid).Select(c => c.Item2));
                // Sheet names are written in German when the interface language is German, and in
                // the default language otherwise.
                return (export: book, bytes: SupportWorkbook.Write(book.Book, Loc.Culture.TwoLetterISOLanguageName == "de"));
            });

            var path = await picker.SaveFileAsync(Loc.T("tickets.export.title"),
                Loc.T("tickets.export.file"), bytes, SaveKind.Xlsx);
            // A cancelled save dialog ends with no message.
            if (path is null) return;

            var count = export.Book;
            Message = Loc.T("tickets.export.done", path, count.Tickets.Count, count.Defects.Count,
                          count.TicketComments.Count + count.DefectComments.Count)
                      + (export.TooLong > 0 ? " " + Loc.T("tickets.export.tooLong", export.TooLong) : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("tickets.export.failed", Failed(ex));
        }
    }

    /// <summary>The cause at the end of the chain, and the chain itself into the log.</summary>
    private static string Failed(Exception error)
    {
        Problems.Log(error);
        var cause = error;
        while (cause.InnerException is { } inner) cause = inner;
        return cause.Message;
    }
}
