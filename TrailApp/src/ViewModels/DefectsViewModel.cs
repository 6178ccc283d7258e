/*
 * Shows the defects of a business as a filtered, status-grouped list with a detail view of one
 * defect. Show takes a loaded snapshot of defects and tickets, rebuilds the five filter menus, and
 * lets Apply regroup the defects that pass Keeps. Any change to a filter, to Search or to OpenOnly
 * reruns Apply through the generated change hooks, and setting SelectedUid fills the detail
 * collections through ShowSelected. The _loading flag holds Apply off while several filters are
 * set in one go, so Show, ShowOnly and Select call Apply once themselves. Writes go through the
 * business's writer and are followed by ReloadAsync and Changed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Business;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Ui;
using static TrailApp.Localization.Loc;

namespace TrailApp.ViewModels;

/// <summary>
/// The defect-management page: the Defects tab of a business and the linked defects of a project's
/// Tickets tab. A defect is its own record with its own detail sheet; Search filters the list; the
/// Risk/Prio/Occurrence filter lists follow the order of their business lists.
/// </summary>
public partial class DefectsViewModel : ViewModelBase
{
    /// <summary>Whether the page and its sheets are editable.</summary>
    [ObservableProperty] public partial bool CanEdit { get; set; }

    /// <summary>The detail sheet of a defect (Edit.../New...).</summary>
    public DefectSheetViewModel Sheet { get; }

    /// <summary>Content changed.</summary>
    public event Action? Changed;

    /// <summary>A ticket was requested to be opened from the defect sheet's Tickets list.</summary>
    public event Action<Guid>? OpenTicketRequested;

    /// <summary>
    /// Status groups of the defects that pass Keeps; every Apply clears and rebuilds them from
    /// _stored.
    /// </summary>
    public ObservableCollection<DefectGroup> Groups { get; } = [];

    /// <summary>The fields of the open defect sheet (only filled fields appear).</summary>
    public ObservableCollection<ContactField> Fields { get; } = [];

    /// <summary>
    /// Links of the open defect: matched tickets carry their uid, while origins that name no known
    /// ticket carry a null uid, which OpenTicket ignores.
    /// </summary>
    public ObservableCollection<LinkRow> Tickets { get; } = [];

    /// <summary>
    /// Comments of the open defect; a row gets the save callback only if CanEdit was true when
    /// ShowSelected built it.
    /// </summary>
    public ObservableCollection<CommentRow> Comments { get; } = [];

    /// <summary>
    /// Chosen filter entries; an entry whose Value is null is the "All" entry and lets every defect
    /// through Match.
    /// </summary>
    [ObservableProperty] public partial FilterChoice<string>? Risk { get; set; }
    [ObservableProperty] public partial FilterChoice<string>? Prio { get; set; }
    [ObservableProperty] public partial FilterChoice<string>? Occurrence { get; set; }
    [ObservableProperty] public partial FilterChoice<string>? Module { get; set; }
    [ObservableProperty] public partial FilterChoice<string>? Target { get; set; }
    /// <summary>
    /// Menus rebuilt by Fill on each Show; entry 0 is always the "All" entry.
    /// </summary>
    public ObservableCollection<FilterChoice<string>> Risks { get; } = [];
    public ObservableCollection<FilterChoice<string>> Prios { get; } = [];
    public ObservableCollection<FilterChoice<string>> Occurrences { get; } = [];
    public ObservableCollection<FilterChoice<string>> Modules { get; } = [];
    public ObservableCollection<FilterChoice<string>> Targets { get; } = [];
    [ObservableProperty] public partial string Search { get; set; } = "";
    /// <summary>
    /// Starts true, so only defects that _stored.IsOpen accepts are listed until the user unchecks
    /// it.
    /// </summary>
    [ObservableProperty] public partial bool OpenOnly { get; set; } = true;

    /// <summary>
    /// True only when the snapshot holds no defects at all, not when the filters hide every defect.
    /// </summary>
    [ObservableProperty] public partial bool IsEmpty { get; set; } = true;
    [ObservableProperty] public partial string CountText { get; set; } = "";
    [ObservableProperty] public partial string NewComment { get; set; } = "";

    /// <summary>The defect whose sheet is open; null shows the list.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsList))]
    public partial Guid? SelectedUid { get; set; }

    [ObservableProperty] public partial string SelectedTitle { get; set; } = "";
    [ObservableProperty] public partial string SelectedNumber { get; set; } = "";
    [ObservableProperty] public partial bool HasTickets { get; set; }

    public bool ShowsList => SelectedUid == null;

    /// <summary>
    /// Last snapshot passed to Show; Apply, ShowSelected, New, Edit and LinksOf all read from it.
    /// </summary>
    private StoredDefects _stored = StoredDefects.Empty;
    private StoredTickets _tickets = StoredTickets.Empty;

    public DefectsViewModel()
    {
        // After the sheet saves, the list is reloaded; a non-null uid from the sheet then becomes
        // the selection before Changed is raised.
        Sheet = new DefectSheetViewModel(async uid =>
            {
                await ReloadAsync();
                if (uid is { } select) SelectedUid = select;
                Changed?.Invoke();
            });
    }

    /// <summary>Shows the defects; <paramref name="canEdit"/> the effective page permission for this device.</summary>
    public void Show(StoredDefects defects, StoredTickets tickets, bool canEdit)
    {
        _stored = defects;
        _tickets = tickets;
        CanEdit = canEdit;
        IsEmpty = defects.Defects.Count == 0;

        // Fill assigns each filter through its setter, whose hook would run Apply against
        // half-rebuilt menus; _loading holds Apply off until all five menus are done.
        _loading = true;
        List<Defect> all = [.. defects.Defects.Select(d => d.Defect)];
        Fill(Risks, T("defects.allRisks"), all.Select(d => d.BusinessRisk), defects.Lists["business.risks"],
            Risk?.Value, c => Risk = c);
        Fill(Prios, T("defects.allPrios"), all.Select(d => d.Prio), defects.Lists["business.defectPrios"],
            Prio?.Value, c => Prio = c);
        Fill(Occurrences, T("defects.allOccurrences"), all.Select(d => d.Occurrence),
            defects.Lists["business.occurrences"], Occurrence?.Value, c => Occurrence = c);
        Fill(Modules, T("defects.allModules"), all.Select(d => d.Module), null,
            Module?.Value, c => Module = c);
        // Target can name several comma-separated versions, so each version becomes a menu entry
        // of its own.
        Fill(Targets, T("defects.allTargets"), all.SelectMany(d => Versions(d.Target)), null,
            Target?.Value, c => Target = c);
        _loading = false;

        Apply();
        // If the selected defect is gone from the new snapshot, the selection is cleared and the
        // list shows; otherwise SelectedUid is unchanged, its hook won't fire, so ShowSelected is
        // called directly to refresh the details.
        if (SelectedUid is { } keep && defects.Defects.All(d => d.Uid != keep))
            SelectedUid = null;
        else
            ShowSelected();
    }

    /// <summary>
    /// Rereads both stores from the current business and passes them to Show with the current
    /// CanEdit; with no business open it does nothing.
    /// </summary>
    private async Task ReloadAsync()
    {
        var ws = AppServices.Business;
        if (ws == null) return;
        StoredDefects defects;
        StoredTickets tickets;
        await using (var db = ws.OpenDb())
        {
            defects = await DefectStore.DefectsAsync(db);
            tickets = await TicketStore.TicketsAsync(db);
        }
        Show(defects, tickets, CanEdit);
    }

    /// <summary>
    /// Splits a comma list, trimming entries and dropping empty ones, so " 1.2, ,1.3 " gives "1.2"
    /// and "1.3"; null gives no versions.
    /// </summary>
    private static IEnumerable<string> Versions(string? field) =>
        field?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        ?? Array.Empty<string>();

    /// <summary>Fills a filter menu: "All" first, then the words that occur — in their list order when
    /// there is a list, else alphabetically. Keeps the previous selection when it still occurs.</summary>
    private static void Fill(ObservableCollection<FilterChoice<string>> into, string all,
        IEnumerable<string?> words, BusinessList? list, string? keep, Action<FilterChoice<string>> set)
    {
        into.Clear();
        into.Add(new FilterChoice<string>(null, all));
        // Words are trimmed, blanks are dropped, and case-insensitive duplicates collapse to the
        // first spelling, so "High", "high " and " " yield just "High".
        var used = words.OfType<string>().Select(w => w.Trim()).Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With a business list, words follow list.Order and ties are broken alphabetically;
        // without one, the words are plain alphabetical.
        var ordered = list == null
            ? used.Order(StringComparer.OrdinalIgnoreCase)
            : used.OrderBy(list.Order).ThenBy(w => w, StringComparer.OrdinalIgnoreCase);
        foreach (var v in ordered)
            into.Add(new FilterChoice<string>(v, list == null ? v : Label(list, v)));
        set(into.FirstOrDefault(c => string.Equals(c.Value, keep, StringComparison.OrdinalIgnoreCase)) ?? into[0]);
    }

    /// <summary>The identifier's display name — stored values are identifiers.</summary>
    public static string Label(BusinessList list, string? value) =>
        value == null ? "" : list.Find(value)?.Label ?? value;

    /// <summary>
    /// Banner text of a ShowOnly drill-down; an empty text means no drill-down is active, and
    /// HasOnly follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOnly))]
    public partial string OnlyText { get; set; } = "";

    public bool HasOnly => OnlyText.Length > 0;

    /// <summary>
    /// Uids a drill-down limits the list to; null means no limit. ClearOnly and Select reset it.
    /// </summary>
    private HashSet<Guid>? _only;

    /// <summary>Shows exactly these defects — the Statistics page's drill-down from a Risk/Prio/Occurrence
    /// list. The filters settle to "All" so the set shows in full.</summary>
    public void ShowOnly(IEnumerable<Guid> uids, string label)
    {
        _loading = true;
        // Turning OpenOnly off lets the closed defects of the drill-down set show too.
        OpenOnly = false;
        Risk = Risks.FirstOrDefault();
        Prio = Prios.FirstOrDefault();
        Occurrence = Occurrences.FirstOrDefault();
        Module = Modules.FirstOrDefault();
        Target = Targets.FirstOrDefault();
        Search = "";
        // The uids are copied into a set, so a duplicate uid is counted once in the banner.
        _only = [.. uids];
        OnlyText = T("statistics.only", label, _only.Count);
        _loading = false;
        // Clears the selection so the list is visible, then runs the Apply that _loading held
        // back.
        SelectedUid = null;
        Apply();
    }

    [RelayCommand]
    private void ClearOnly()
    {
        _only = null;
        OnlyText = "";
        Apply();
    }

    /// <summary>
    /// Checks run in order: drill-down set, open state, the four single-valued filters, Target,
    /// then the search text.
    /// </summary>
    private bool Keeps(StoredDefect stored)
    {
        if (_only != null && !_only.Contains(stored.Uid)) return false;
        var d = stored.Defect;
        if (OpenOnly && !_stored.IsOpen(d)) return false;
        if (!Match(Risk, d.BusinessRisk) || !Match(Prio, d.Prio) || !Match(Occurrence, d.Occurrence)
            || !Match(Module, d.Module)) return false;
        // Target is list valued: one of its versions matches
        if (Target?.Value is { } target && !Versions(d.Target).Contains(target, StringComparer.OrdinalIgnoreCase))
            return false;
        // The trimmed search text must occur, case-insensitively under the current culture, in any
        // of the five fields; "login" matches a Title of "Login fails". Empty text keeps every
        // defect.
        var search = Search.Trim();
        return search.Length == 0
               || new[] { d.Title, d.Number, d.Origins, d.Module, d.Notes }
                   .Any(text => text?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true);

        // A null filter value accepts all; otherwise the trimmed stored value must equal it
        // ignoring case, so a defect with no value fails any specific filter.
        static bool Match(FilterChoice<string>? filter, string? value) =>
            filter?.Value == null || string.Equals(filter.Value, value?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    partial void OnRiskChanged(FilterChoice<string>? value) => Apply();
    partial void OnPrioChanged(FilterChoice<string>? value) => Apply();
    partial void OnOccurrenceChanged(FilterChoice<string>? value) => Apply();
    partial void OnModuleChanged(FilterChoice<string>? value) => Apply();
    partial void OnTargetChanged(FilterChoice<string>? value) => Apply();
    partial void OnSearchChanged(string value) => Apply();
    partial void OnOpenOnlyChanged(bool value) => Apply();
    /// <summary>
    /// Selecting or closing a defect rebuilds the detail collections.
    /// </summary>
    partial void OnSelectedUidChanged(Guid? value) => ShowSelected();
    private bool _loading;

    /// <summary>
    /// Builds Groups from the defects Keeps accepts: a null status becomes "", groups follow the
    /// order of the status list, and each heading reads "label · count", with "" shown as the
    /// no-status text.
    /// </summary>
    private void Apply()
    {
        if (_loading) return;
        Groups.Clear();
        var statuses = _stored.Lists["business.defectStatuses"];
        var risks = _stored.Lists["business.risks"];
        var shown = 0;
        foreach (var g in _stored.Defects.Where(Keeps)
                     .GroupBy(d => d.Defect.Status ?? "").OrderBy(g => statuses.Order(g.Key)))
        {
            var rows = g.Select(d => new DefectRow(d.Uid, d.Defect, Meta(d.Defect),
                Label(risks, d.Defect.BusinessRisk))).ToList();
            shown += rows.Count;
            var head = g.Key.Length == 0 ? T("defects.noStatus") : Label(statuses, g.Key);
            Groups.Add(new DefectGroup(g.Key, $"{head} · {rows.Count}", rows));
        }
        // The count text receives both the number shown and the total in the snapshot.
        CountText = T("tickets.count", shown, _stored.Defects.Count);
    }

    /// <summary>
    /// Joins module, detected, target and occurrence label with " · ", skipping blank parts; a
    /// defect with only Module "UI" gives just "UI".
    /// </summary>
    private string Meta(Defect d) => string.Join(" · ",
        new[]
        {
            d.Module,
            d.Detected is { } detected ? T("defects.detectedIn", detected) : null,
            d.Target is { } target ? T("defects.targetIn", target) : null,
            d.Occurrence is { } occurrence ? Label(_stored.Lists["business.occurrences"], occurrence) : null,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

    [RelayCommand]
    private void Open(DefectRow? row)
    {
        if (row != null) SelectedUid = row.Uid;
    }

    [RelayCommand]
    private void Close() => SelectedUid = null;

    /// <summary>Selects a defect by id, whatever filter happens to hide it — for the quick select
    /// from the project detail.</summary>
    public void Select(Guid uid)
    {
        // Resets every filter and the drill-down, so the list still shows the defect once its
        // detail is closed; ShowSelected reads _stored, so the selection works whatever the
        // filters were.
        _loading = true;
        OpenOnly = false;
        _only = null;
        OnlyText = "";
        Risk = Risks.FirstOrDefault();
        Prio = Prios.FirstOrDefault();
        Occurrence = Occurrences.FirstOrDefault();
        Module = Modules.FirstOrDefault();
        Target = Targets.FirstOrDefault();
        Search = "";
        _loading = false;
        Apply();
        SelectedUid = uid;
    }

    [RelayCommand]
    private void OpenTicket(LinkRow? row)
    {
        // Rows for unmatched origins have a null uid and raise nothing.
        if (row?.Uid is { } uid) OpenTicketRequested?.Invoke(uid);
    }

    /// <summary>The fields of the open defect, its Tickets (linked tickets or not yet matched origins) and its Comments.</summary>
    private void ShowSelected()
    {
        Fields.Clear();
        Tickets.Clear();
        Comments.Clear();
        // If nothing is selected or the uid is not in the snapshot, the collections stay empty and
        // SelectedTitle and SelectedNumber keep their previous text.
        if (SelectedUid is not { } uid || _stored.Defects.FirstOrDefault(d => d.Uid == uid) is not { } stored)
            return;
        var defect = stored.Defect;
        var lists = _stored.Lists;
        SelectedTitle = defect.Title;
        SelectedNumber = defect.Number ?? "";
        // Adds a field only for non-blank text, which is why empty fields never appear.
        void Field(string label, string? text)
        {
            if (!string.IsNullOrWhiteSpace(text)) Fields.Add(new ContactField(label, text));
        }
        Field(T("defects.status"), Label(lists["business.defectStatuses"], defect.Status));
        Field(T("defects.prio"), Label(lists["business.defectPrios"], defect.Prio));
        Field(T("defects.businessRisk"), Label(lists["business.risks"], defect.BusinessRisk));
        Field(T("defects.productRisk"), Label(lists["business.risks"], defect.ProductRisk));
        Field(T("defects.implementationRisk"), Label(lists["business.risks"], defect.ImplementationRisk));
        Field(T("defects.occurrence"), Label(lists["business.occurrences"], defect.Occurrence));
        Field(T("defects.module"), defect.Module);
        Field(T("tickets.detected"), defect.Detected);
        Field(T("tickets.target"), defect.Target);
        Field(T("defects.notes"), defect.Notes);
        foreach (var ticket in DefectLinks.TicketsOf(defect, _tickets.Tickets, t => t.Ticket))
            Tickets.Add(new LinkRow(ticket.Uid, ticket.Ticket.Number ?? "", ticket.Ticket.Title,
                TicketsViewModel.Stage(ticket.Ticket.Stage, _tickets.Lists), ""));
        // Origins of the defect that match no ticket number are listed with the unknown-ticket
        // title and no uid.
        foreach (var origin in DefectLinks.Unmatched(defect.Origins, _tickets.Tickets.Select(t => t.Ticket.Number)))
            Tickets.Add(new LinkRow(null, origin, T("defects.unknownTicket"), "", ""));
        HasTickets = Tickets.Count > 0;
        foreach (var (commentUid, comment) in _stored.Of(uid))
            Comments.Add(new CommentRow(commentUid, comment.Author ?? "", When(comment.Created), comment.Text,
                CanEdit ? SaveCommentAsync : null));
    }

    /// <summary>
    /// Parses with the invariant culture and shows the date through Formats.Date plus the time as
    /// HH:mm; text that does not parse is returned as it is.
    /// </summary>
    private static string When(string iso)
    {
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, out var t)) return iso;
        return Formats.Date(t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + " "
               + t.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private async Task AddCommentAsync()
    {
        var text = NewComment.Trim();
        // Does nothing for blank text, no open defect or no open business.
        if (text.Length == 0 || SelectedUid is not { } uid || AppServices.Business is not { } ws) return;
        await using (var db = ws.OpenDb())
        {
            // Without a writer nothing is stored and NewComment keeps its text.
            if (ws.WriterFor(db) is not { } writer) return;
            // The author is the trusted member name for this device when the trust data has one,
            // else the device name from the profile.
            var author = ws.Device.Trust?.Trusted.DeviceOf(ws.Device.Key.DeviceId) is ({ } member, _)
                ? member.Name
                : ws.Device.Profile.DeviceName;
            await writer.AddAsync("defectComment", DefectStore.FieldsOf(new DefectComment
            {
                Defect = uid,
                Created = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                Author = author,
                Text = text,
            }));
        }
        // The input is cleared only after the write; the reload then shows the new comment and
        // Changed tells listeners.
        NewComment = "";
        await ReloadAsync();
        Changed?.Invoke();
    }

    private async Task SaveCommentAsync(CommentRow row, string text)
    {
        var ws = AppServices.Business;
        if (ws == null) return;
        await using (var db = ws.OpenDb())
        {
            if (ws.WriterFor(db) is not { } writer) return;
            // Sends only the "text" field, serialized as a JSON string element, for the comment
            // row's uid.
            await writer.EditAsync("defectComment", row.Uid,
                new Dictionary<string, System.Text.Json.JsonElement>
                {
                    ["text"] = System.Text.Json.JsonSerializer.SerializeToElement(text)
                });
        }
        await ReloadAsync();
        Changed?.Invoke();
    }

    [RelayCommand]
    private void New()
    {
        // Opens the sheet with no uid and no defect, only when editing is allowed.
        if (CanEdit) Sheet.Open(null, null, _stored.Lists);
    }

    [RelayCommand]
    private void Edit()
    {
        // Needs editing rights and a selected defect that is present in the snapshot.
        if (CanEdit && SelectedUid is { } uid && _stored.Defects.FirstOrDefault(d => d.Uid == uid) is { } stored)
            Sheet.Open(uid, stored.Defect, _stored.Lists);
    }

    /// <summary>The defects of a ticket (its uid and its Defect), matched from their origin
    /// names; origins that name no defect appear as they are.</summary>
    public IReadOnlyList<LinkRow> LinksOf(Trail.Engine.Tickets.Ticket ticket)
    {
        // Builds the rows of a ticket's linked defects with their status and business-risk labels,
        // then appends origins that name no defect number with a null uid.
        var statuses = _stored.Lists["business.defectStatuses"];
        var risks = _stored.Lists["business.risks"];
        var rows = DefectLinks.DefectsOf(ticket, _stored.Defects, d => d.Defect)
            .Select(d => new LinkRow(d.Uid, d.Defect.Number ?? "", d.Defect.Title,
                Label(statuses, d.Defect.Status), Label(risks, d.Defect.BusinessRisk))).ToList();
        foreach (var origin in DefectLinks.Unmatched(ticket.Defect, _stored.Defects.Select(d => d.Defect.Number)))
            rows.Add(new LinkRow(null, origin, T("defects.unknownDefect"), "", ""));
        return rows;
    }
}
