using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.Views;
using Trail.Data;
using Trail.Engine.Business;
using Trail.Engine.Tickets;

namespace TrailApp.ViewModels;

/// <summary>The business's own lists — ticket stages, types, priorities, escalations,
/// outcomes, impacts, countries, and the defect statuses, priorities, risks and
/// occurrences. The team's vocabulary, editable without touching code: every list a
/// business keeps is editable here, and one it has not touched yet falls back to the
/// recommended defaults.
///
/// One list is open at a time. An entry the list still uses cannot be taken
/// out without being asked about first — a ticket already standing on it would
/// otherwise quietly leave its pipeline.</summary>
public partial class BusinessListsViewModel : ViewModelBase
{
    /// <summary>The stored lists, already settled — a list the business has not kept
    /// answers with its recommended defaults. Captured on load so the working copies
    /// are filled with everything the list holds, not just what is drawn.</summary>
    BusinessListSet _lists = BusinessListSet.Defaults;

    /// <summary>The stored tickets, counted when an entry is checked for use.</summary>
    IReadOnlyList<Ticket> _tickets = [];

    /// <summary>The same for the defects, whose lists answer to risk, occurrence,
    /// priority and status alike.</summary>
    IReadOnlyList<Defect> _defects = [];

    public ObservableCollection<BusinessListChoice> Lists { get; } = [];
    public ObservableCollection<ListEntryRow> Entries { get; } = [];

    /// <summary>Fires after a save, so the screens drawing the lists
    /// redraw them.</summary>
    public event Action? Changed;

    /// <summary>The colours an entry can keep — the named palette, or none.</summary>
    public IReadOnlyList<ListColorChoice> Colors { get; } =
        new[] { new ListColorChoice("", Loc.T("businessLists.noColor")) }
            .Concat(BusinessLists.Colors.Select(c => new ListColorChoice(c, ColorLabel(c))))
            .ToList();

    /// <summary>Whether the lists may be edited — the workspace allows it and the
    /// licence lets tickets be written.</summary>
    [ObservableProperty] public partial bool CanEdit { get; set; }

    /// <summary>The list being edited, or none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing)),
     NotifyPropertyChangedFor(nameof(EditingTitle)), NotifyPropertyChangedFor(nameof(EditingExplain))]
    public partial string? Editing { get; set; }

    public bool IsEditing => Editing is not null;

    public string EditingTitle => Editing is null ? "" : ListName(Editing);

    /// <summary>What the open list allows — an open list may be saved empty, any
    /// other needs at least one entry.</summary>
    public string EditingExplain => Editing is null ? ""
        : BusinessLists.IsOpenList(Editing) ? Loc.T("businessLists.openExplain")
        : Loc.T("businessLists.closedExplain");

    /// <summary>What is being typed into the add box.</summary>
    [ObservableProperty] public partial string NewValue { get; set; } = "";

    [ObservableProperty] public partial string? Message { get; set; } = "";

    /// <summary>An entry a ticket still held when it was first asked about, waiting
    /// on a second click — none while nothing is waiting.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfirmingRemove)),
     NotifyPropertyChangedFor(nameof(RemoveText))]
    public partial ListEntryRow? Removing { get; set; }

    public bool IsConfirmingRemove => Removing is not null;

    public string RemoveText => Removing is null ? "" : Removing.OfDefects
        ? Loc.T("businessLists.removeInUseDefects", Removing.Value, Removing.InUse)
        : Loc.T("businessLists.removeInUse", Removing.Value, Removing.InUse);

    public async Task LoadAsync()
    {
        var business = AppServices.Business;
        // With no business open there is nothing to show, so the choices are cleared and any open
        // list is closed.
        if (business is null) { Lists.Clear(); Editing = null; return; }

        StoredTickets stored;
        StoredDefects defects;
        await using (var db = business.OpenDb())
        {
            stored = await TicketStore.TicketsAsync(db);
            defects = await DefectStore.DefectsAsync(db);
        }
        _lists = stored.Lists;
        _tickets = [.. stored.Tickets.Select(t => t.Ticket)];
        _defects = [.. defects.Defects.Select(d => d.Defect)];
        // Editing needs both the workspace's permission and a licence to write tickets; every
        // editing command checks this again.
        CanEdit = business.CanEdit && Licences.MayWrite(Module.Tickets);

        Lists.Clear();
        foreach (var name in BusinessLists.All)
        {
            var list = _lists[name];
            // The sample shows at most six entries, with an ellipsis after when there are more; a
            // stored label wins over the shown value.
            var sample = list.Entries.Count == 0
                ? Loc.T("businessLists.empty")
                : string.Join(", ", list.Entries.Take(6).Select(e => e.Label ?? Shown(name, e.Value)))
                  + (list.Entries.Count > 6 ? ", …" : "");
            Lists.Add(new BusinessListChoice(name, ListName(name), sample));
        }

        // A list left open across a reload is refilled from the freshly stored lists, so its
        // working copy drops any unsaved changes and its use counts are recounted.
        var reopen = Editing;
        if (reopen is not null) Fill(reopen);
    }

    [RelayCommand]
    void Edit(BusinessListChoice? choice)
    {
        if (choice is null) return;
        Editing = choice.Name;
        Message = "";
        NewValue = "";
        // Opening another list drops any removal still waiting, so a confirm cannot land on a row
        // of the previous list.
        Removing = null;
        Fill(choice.Name);
    }

    void Fill(string name)
    {
        Entries.Clear();
        var list = _lists[name];
        // Only stages and defect statuses carry a colour, and only ticket types carry a due
        // setting; Add repeats the same rule and must stay in step with this one.
        var hasColor = name == "business.ticketStages" || name == "business.defectStatuses";
        var hasDue = name == "business.ticketTypes";
        foreach (var entry in list.Entries)
            Entries.Add(new ListEntryRow(entry, InUse(name, entry.Value), hasColor, hasDue, Colors, OfDefects(name)));
    }

    /// <summary>Whether a list answers to the defect side — its entries rank and
    /// colour a defect rather than a ticket, and a ticket stands on none of them.</summary>
    public static bool OfDefects(string list) => list is
        "business.defectStatuses" or "business.defectPrios" or "business.risks" or "business.occurrences";

    /// <summary>How many held tickets or defects stand on the value — compared
    /// trimmed and without regard to case.</summary>
    public int InUse(string list, string value)
    {
        // The held value is trimmed but the list value is not, so a value typed with spaces never
        // matches. Compared without case, " high " held counts against "High".
        bool Matches(string? held) => string.Equals(held?.Trim(), value, StringComparison.OrdinalIgnoreCase);

        return list switch
        {
            "business.ticketStages" => _tickets.Count(t => Matches(t.Stage)),
            "business.ticketTypes" => _tickets.Count(t => Matches(t.Type)),
            "business.ticketPrios" => _tickets.Count(t => Matches(t.Prio)),
            "business.escalations" => _tickets.Count(t => Matches(t.Escalated)),
            "business.outcomes" => _tickets.Count(t => Matches(t.Outcome)),
            "business.impacts" => _tickets.Count(t => t.Impact is { } held
                                && held.Split(',').Any(Matches)),
            "business.countries" => _tickets.Count(t => Matches(t.Country)),
            "business.defectStatuses" => _defects.Count(d => Matches(d.Status)),
            "business.defectPrios" => _defects.Count(d => Matches(d.Prio)),
            // A risk is one list the three risks of a defect share — an entry gone matters on all of them.
            "business.risks" => _defects.Count(d => Matches(d.ProductRisk) || Matches(d.BusinessRisk) || Matches(d.ImplementationRisk)),
            "business.occurrences" => _defects.Count(d => Matches(d.Occurrence)),
            _ => 0,
        };
    }

    [RelayCommand]
    void Up(ListEntryRow? row) => Move(row, -1);

    [RelayCommand]
    void Down(ListEntryRow? row) => Move(row, 1);

    void Move(ListEntryRow? row, int by)
    {
        if (row is null || !CanEdit) return;
        var a = Entries.IndexOf(row);
        var b = a + by;
        // A move past either end, or of a row no longer in the list, is ignored.
        if (a < 0 || b < 0 || b >= Entries.Count) return;
        Entries.Move(a, b);
    }

    [RelayCommand]
    void Add()
    {
        if (!CanEdit || Editing is null) return;
        var value = NewValue.Trim();
        if (value.Length == 0) return;
        // Duplicates are refused without regard to case, so "High" cannot sit beside "high".
        if (Entries.Any(e => string.Equals(e.Value, value, StringComparison.OrdinalIgnoreCase)))
        {
            Message = Loc.T("businessLists.exists", value);
            return;
        }
        var hasColor = Editing == "business.ticketStages" || Editing == "business.defectStatuses";
        // A newly added value may already be held by tickets, for instance one removed and added
        // back, so its use count is taken now.
        Entries.Add(new ListEntryRow(new ListEntry(value, null, null, false, false), InUse(Editing, value),
            hasColor, Editing == "business.ticketTypes", Colors, OfDefects(Editing)));
        NewValue = "";
        Message = "";
    }

    [RelayCommand]
    void Remove(ListEntryRow? row)
    {
        if (row is null || !CanEdit) return;
        // The first click on an entry still in use only marks it for confirming; a second click on
        // the same row, or ConfirmRemove, removes it. An entry nothing uses goes at once.
        if (row.InUse > 0 && !ReferenceEquals(Removing, row)) { Removing = row; return; }
        Entries.Remove(row);
        Removing = null;
    }

    [RelayCommand]
    void ConfirmRemove() => Remove(Removing);

    [RelayCommand]
    void CancelRemove() => Removing = null;

    [RelayCommand]
    async Task CancelAsync()
    {
        // Cancelling closes the list before reloading, so the working copy is thrown away rather
        // than refilled.
        Editing = null;
        Removing = null;
        await LoadAsync();
    }

    /// <summary>
    /// Entries are taken in their shown order, so the order set with Up and Down is the order
    /// saved.
    /// </summary>
    public BusinessList Current() => new(Editing ?? "", Entries.Select(e => e.ToEntry()).ToList());

    [RelayCommand]
    async Task SaveAsync()
    {
        if (!CanEdit || Editing is not { } name) return;
        var business = AppServices.Business;
        if (business is null) return;

        var list = Current();
        // Only an open list may be saved with no entries; every other list needs at least one, and
        // nothing is written otherwise.
        if (list.Entries.Count == 0 && !BusinessLists.IsOpenList(name))
        {
            Message = Loc.T("businessLists.needsOne");
            return;
        }

        await using (var db = business.OpenDb())
        {
            var writer = business.WriterFor(db);
            // With no writer nothing is saved and the list stays open with its working copy
            // intact.
            if (writer is null) return;
            await writer.EditAsync("setting", Mapping.SettingUid(name), BusinessListStore.FieldsOf(list));
        }
        // Closing the list before reloading keeps LoadAsync from refilling the entries it just
        // saved; the reload then reads the stored lists back, and Changed fires only after that,
        // so listeners see the saved state.
        Editing = null;
        Removing = null;
        Message = Loc.T("businessLists.saved", ListName(name));
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>How the form shows an entry — the stages and types the catalogue
    /// keeps defaults for go through their translation keys; the rest are the
    /// business's own words and show as they are typed.</summary>
    static string Shown(string list, string value) => list switch
    {
        "business.ticketStages" => TicketsViewModel.Stage(value),
        "business.ticketTypes" => TicketsViewModel.TypeLabel(value),
        _ => value,
    };

    /// <summary>
    /// An unknown list name shows as the name itself.
    /// </summary>
    public static string ListName(string list) => list switch
    {
        "business.ticketStages" => Loc.T("tickets.list.stages"),
        "business.ticketTypes" => Loc.T("tickets.list.types"),
        "business.ticketPrios" => Loc.T("tickets.list.prios"),
        "business.defectStatuses" => Loc.T("businessLists.defectStatuses"),
        "business.defectPrios" => Loc.T("businessLists.defectPrios"),
        "business.risks" => Loc.T("businessLists.risks"),
        "business.occurrences" => Loc.T("businessLists.occurrences"),
        "business.escalations" => Loc.T("businessLists.escalations"),
        "business.outcomes" => Loc.T("businessLists.outcomes"),
        "business.impacts" => Loc.T("businessLists.impacts"),
        "business.countries" => Loc.T("businessLists.countries"),
        _ => list,
    };

    /// <summary>
    /// Any colour not named here shows as grey.
    /// </summary>
    static string ColorLabel(string color) => color switch
    {
        "cyan" => Loc.T("calendars.color.cyan"),
        "blue" => Loc.T("calendars.color.blue"),
        "violet" => Loc.T("calendars.color.violet"),
        "green" => Loc.T("calendars.color.green"),
        "orange" => Loc.T("calendars.color.orange"),
        "red" => Loc.T("calendars.color.red"),
        "pink" => Loc.T("calendars.color.pink"),
        _ => Loc.T("calendars.color.grey"),
    };
}
