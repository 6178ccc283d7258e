/*
 * Backs an edit sheet for a single ticket. Open loads a stored ticket or builds a default one,
 * fills the choice lists from the desk's business lists and its existing tickets, copies the
 * ticket into bindable properties, and snapshots the stored fields. Stage changes then keep the
 * done and closed dates in step. SaveAsync checks the title and dates, rebuilds the ticket from
 * the properties, and either adds it or sends only the fields that differ from the snapshot. After
 * a save or delete the sheet closes and the saved callback receives the ticket's id, or null after
 * a delete.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Business;
using Trail.Engine.Tickets;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One ticket sheet for a desk. It opens a stored ticket or starts a new one, and
/// offers the desk's stages, types, priorities, owners and countries. The codified parts
/// reassemble into the saved ticket. The plain ones edit in place and are written on Save,
/// where only the changed fields go out.</summary>
public partial class TicketSheetViewModel : EditSheet
{
    /// <summary>
    /// Awaited after a save with the ticket's id (a new one for an added ticket) and after a delete
    /// with null.
    /// </summary>
    private readonly Func<Guid?, Task> saved;
    private Guid? _uid;
    /// <summary>
    /// Field map of the ticket as it was opened; null for a new ticket. SaveAsync compares against
    /// it so that an edit sends only the changed keys.
    /// </summary>
    private Dictionary<string, JsonElement>? _before;
    private BusinessListSet _lists = BusinessListSet.Defaults;

    public TicketSheetViewModel(Func<Guid?, Task> saved) { this.saved = saved; }

    public ObservableCollection<FilterChoice<string>> Stages { get; } = new();
    public ObservableCollection<FilterChoice<string>> Types { get; } = new();
    public ObservableCollection<string> Prios { get; } = new();
    public ObservableCollection<string> Owners { get; } = new();
    /// <summary>Distinct countries the desk's tickets already carry.</summary>
    public ObservableCollection<string> Countries { get; } = new();
    /// <summary>The impacts and outcomes the business suggests; their lists are open, so any other may be typed.</summary>
    public ObservableCollection<string> ImpactChoices { get; } = new();
    public ObservableCollection<string> OutcomeChoices { get; } = new();

    [ObservableProperty] private string titleText = "";
    [ObservableProperty] private string number = "";
    [ObservableProperty] private string owner = "";
    [ObservableProperty] private string country = "";
    [ObservableProperty] private string detected = "";
    [ObservableProperty] private string target = "";
    [ObservableProperty] private string defect = "";
    [ObservableProperty] private string escalated = "";
    [ObservableProperty] private string impact = "";
    [ObservableProperty] private string outcome = "";
    [ObservableProperty] private string message = "";

    private Ticket _ticket = new() { Title = "" };
    /// <summary>
    /// True while Open assigns properties, so that setting Stage from stored data does not run the
    /// date rules in OnStageChanged and overwrite the stored dates.
    /// </summary>
    private bool _opening;

    [ObservableProperty] private bool isNew;
    [ObservableProperty] private FilterChoice<string>? stage;
    [ObservableProperty] private FilterChoice<string>? type;
    [ObservableProperty] private string? prio;
    [ObservableProperty] private DateTime? deadline;
    [ObservableProperty] private DateTime? created;
    [ObservableProperty] private DateTime? done;
    [ObservableProperty] private DateTime? closed;
    [ObservableProperty] private bool ir;

    public void Open(Guid? uid, Ticket? ticket, StoredTickets all)
    {
        _uid = uid;
        IsNew = uid is null;
        _lists = all.Lists;
        // A new ticket starts today, at the first listed stage (or "Ongoing" if the list is
        // empty), with the first type not marked Skip, which may be null.
        _ticket = ticket ?? new Ticket
        {
            Title = "",
            Created = AppServices.Today,
            Stage = _lists.TicketStages.Entries.FirstOrDefault()?.Value ?? "Ongoing",
            Type = _lists.TicketTypes.Entries.FirstOrDefault(e => !e.Skip)?.Value,
        };

        Choices(Stages, _lists.TicketStages, _ticket.Stage, v => TicketsViewModel.Stage(v, _lists));
        Choices(Types, _lists.TicketTypes, _ticket.Type, v => TicketsViewModel.TypeLabel(v, _lists));

        Prios.Clear();
        // The ticket's own priority is appended so an unlisted value still shows, and OfType drops
        // it when null. The case-insensitive Distinct keeps the first spelling, so "high" on the
        // ticket is absorbed by a listed "High".
        foreach (var v in _lists.TicketPrios.Values.Append(_ticket.Prio).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)) Prios.Add(v);

        Owners.Clear();
        // Owners and countries are collected from every ticket on the desk, merged
        // case-insensitively and sorted, to serve as suggestions.
        foreach (var o in all.Tickets.Select(t => t.Ticket.Owner).OfType<string>().Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(s => s)) Owners.Add(o);

        Countries.Clear();
        foreach (var c in all.Tickets.Select(t => t.Ticket.Country).OfType<string>().Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(s => s)) Countries.Add(c);

        DefectSheetViewModel.IdsInto(ImpactChoices, _lists[BusinessLists.Impacts]);
        DefectSheetViewModel.IdsInto(OutcomeChoices, _lists[BusinessLists.Outcomes]);

        var t = _ticket;

        _opening = true;
        TitleText = t.Title;
        Number = t.Number ?? "";
        // Choices has already added a held stage that the list does not know, so this match
        // normally succeeds. The fallback to the first row covers an empty held stage.
        Stage = Stages.FirstOrDefault(s => string.Equals(s.Value, t.Stage, StringComparison.OrdinalIgnoreCase))
            ?? Stages.FirstOrDefault();
        // Type and Prio have no fallback and stay null when nothing matches.
        Type = Types.FirstOrDefault(s => string.Equals(s.Value, t.Type, StringComparison.OrdinalIgnoreCase));
        Prio = Prios.FirstOrDefault(p => string.Equals(p, t.Prio, StringComparison.OrdinalIgnoreCase));
        Owner = t.Owner ?? "";
        Country = t.Country ?? "";
        // Day yields null for any stored text not exactly in yyyy-MM-dd form, so such a date loads
        // as empty.
        Deadline = Day(t.Deadline);
        Created = Day(t.Created);
        Done = Day(t.Done);
        Closed = Day(t.Closed);
        Detected = t.Detected ?? "";
        Target = t.Target ?? "";
        Defect = t.Defect ?? "";
        Escalated = t.Escalated ?? "";
        Ir = t.Ir;
        Impact = t.Impact ?? "";
        Outcome = t.Outcome ?? "";
        Message = "";
        // The snapshot comes from the stored ticket, not from the trimmed or defaulted sheet
        // values. A key whose JSON matches the snapshot is therefore left out of the edit.
        _before = uid is null ? null : TicketStore.FieldsOf(t);
        _opening = false;
        // Set last, once every bound property holds the opened ticket.
        IsOpen = true;
    }

    /// <summary>Fills the choices from the list. A held value that the list no longer knows
    /// is kept as its own row.</summary>
    private static void Choices(ObservableCollection<FilterChoice<string>> into, BusinessList list, string? held, Func<string, string> label)
    {
        into.Clear();
        foreach (var v in list.Values) into.Add(new FilterChoice<string>(v, label(v)));
        // Null or empty held values are never added as a row.
        if (held is { Length: > 0 } && !list.Knows(held))
            into.Add(new FilterChoice<string>(held, label(held)));
    }

    /// <summary>Keeps the dates in step with the stage. Done and any other finished stage put
    /// today into an empty Done and clear Closed. Closed puts today into an empty Closed.
    /// Review clears Closed. Any other stage clears both dates. Nothing changes while the
    /// sheet is opening.</summary>
    partial void OnStageChanged(FilterChoice<string>? value)
    {
        if (_opening || value is null) return;
        var date = Day(AppServices.Today);
        switch (value.Value)
        {
            // The literal names are matched before IsFinished is consulted, so a "Closed" stage
            // keeps whatever Done holds even if the list marks it finished.
            case "Done":
                Done ??= date;
                Closed = null;
                break;
            case "Closed":
                Closed ??= date;
                break;
            case "Review":
                Closed = null;
                break;
            default:
                // IsFinished returning null for an unknown stage counts as not finished, so both
                // dates are cleared.
                if (_lists.TicketStages.IsFinished(value.Value) is true)
                {
                    Done ??= date;
                    Closed = null;
                }
                else { Done = null; Closed = null; }
                break;
        }
    }

    private static DateTime? Day(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day) ? day : null;

    private static string? Iso(DateTime? day) => day?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private void ClearPrio() => Prio = null;

    /// <summary>
    /// Whitespace-only input becomes null, so the field is stored as absent rather than empty;
    /// other text is trimmed.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    [RelayCommand]
    private async Task SaveAsync()
    {
        var title = TitleText.Trim();
        if (title.Length == 0)
        {
            Message = Loc.T("tickets.needsTitle");
            return;
        }
        var ws = AppServices.Business;
        // Without an open business the save returns silently and the sheet stays open.
        if (ws is null) return;
        var stage = Stage?.Value ?? _lists.TicketStages.Entries.FirstOrDefault()?.Value ?? "Ongoing";
        // Since && binds tighter than ||, either check alone rejects the save: Done before
        // Created, or Closed before Created. A date equal to Created passes, and any missing date
        // skips its check.
        if (Done is { } d && Created is { } cr && d < cr || Closed is { } cl && Created is { } c && cl < c)
        {
            Message = Loc.T("tickets.beforeCreated");
            return;
        }
        // The `with` copy carries every ticket field that the sheet does not edit unchanged into
        // the saved field map.
        var fields = TicketStore.FieldsOf(_ticket with
        {
            Title = title,
            Number = Blank(Number),
            Stage = stage,
            Type = Type?.Value,
            Prio = Prio,
            Owner = Blank(Owner),
            Country = Blank(Country),
            Deadline = Iso(Deadline),
            Detected = Blank(Detected),
            Target = Blank(Target),
            Defect = Blank(Defect),
            Escalated = Blank(Escalated),
            Ir = Ir,
            Impact = Blank(Impact),
            Outcome = Blank(Outcome),
            Created = Iso(Created),
            Done = Iso(Done),
            Closed = Iso(Closed),
        });
        await using (var db = ws.OpenDb())
        {
            var writer = ws.WriterFor(db);
            // With no writer the method returns before IsOpen is cleared, so the sheet and its
            // edits remain.
            if (writer is null) return;
            if (_uid is { } uid)
            {
                // Values are compared by their raw JSON text, and a key absent from the snapshot
                // counts as changed. A key present in the snapshot but missing from the new map is
                // not sent.
                var changed = fields
                    .Where(f => _before is null || !_before.TryGetValue(f.Key, out var was) || was.GetRawText() != f.Value.GetRawText())
                    .ToDictionary(f => f.Key, f => f.Value);
                // An edit with nothing changed skips the write but still closes the sheet and
                // calls back.
                if (changed.Count > 0) await writer.EditAsync("ticket", uid, changed);
            }
            else
            {
                var uidNew = await writer.AddAsync("ticket", fields);
                // Keeping the new id lets the callback receive it.
                _uid = uidNew;
            }
        }
        IsOpen = false;
        await saved(_uid);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A ticket that was never saved has nothing to delete, and the sheet stays open.
        if (_uid is not { } uid) return;
        var ws = AppServices.Business;
        if (ws is null) return;
        await using (var db = ws.OpenDb())
        {
            var writer = ws.WriterFor(db);
            if (writer is null) return;
            await writer.DeleteAsync("ticket", uid);
        }
        IsOpen = false;
        await saved(null);
    }
}
