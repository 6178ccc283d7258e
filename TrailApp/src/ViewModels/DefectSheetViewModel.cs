/*
 * Loads a Defect into bindable fields for editing and writes it back through the workspace writer.
 * Open must run first: it sets the uid, fills the four choice lists, copies the record's columns
 * into the properties and, for an existing defect, snapshots its stored fields. SaveAsync rebuilds
 * the record from the properties and either sends the fields that differ from that snapshot or
 * adds the full set. It then closes the sheet and passes the uid to the saved callback;
 * DeleteAsync passes null instead.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Business;

namespace TrailApp.ViewModels;

/// <summary>
/// The edit sheet for a defect, opened on a tapped row and on a new ticket. It lifts the
/// columns straight off <see cref="Defect"/>.
/// </summary>
public partial class DefectSheetViewModel : EditSheet
{
    /// <summary>
    /// Awaited after a save with the defect's uid and after a delete with null, so the caller can
    /// refresh or reselect.
    /// </summary>
    private readonly Func<Guid?, Task> _saved;
    private Guid? _uid;
    /// <summary>
    /// Stored fields as they were at Open, compared against on save; it is null only for a new
    /// defect, which takes the add path instead.
    /// </summary>
    private Dictionary<string, JsonElement>? _before;
    private Defect _defect;

    public DefectSheetViewModel(Func<Guid?, Task> saved)
    {
        _saved = saved;
        _defect = new Defect { Title = "" };
    }

    public ObservableCollection<string> Statuses { get; } = [];
    public ObservableCollection<string> Prios { get; } = [];
    public ObservableCollection<string> Risks { get; } = [];
    public ObservableCollection<string> Occurrences { get; } = [];

    [ObservableProperty] public partial bool IsNew { get; set; }
    [ObservableProperty] public partial string TitleText { get; set; } = "";
    [ObservableProperty] public partial string Number { get; set; } = "";
    [ObservableProperty] public partial string Origins { get; set; } = "";
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial string? Prio { get; set; }
    [ObservableProperty] public partial string? ProductRisk { get; set; }
    [ObservableProperty] public partial string? BusinessRisk { get; set; }
    [ObservableProperty] public partial string? ImplementationRisk { get; set; }
    [ObservableProperty] public partial string? Occurrence { get; set; }
    [ObservableProperty] public partial string Module { get; set; } = "";
    [ObservableProperty] public partial string Detected { get; set; } = "";
    [ObservableProperty] public partial string Target { get; set; } = "";
    [ObservableProperty] public partial string Notes { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";

    public void Open(Guid? uid, Defect? defect, BusinessListSet lists)
    {
        _uid = uid;
        IsNew = uid is null;
        // A new defect starts with the first status entry's value, or with a null status when that
        // list is empty.
        _defect = defect ?? new Defect { Title = "", Status = lists["business.defectStatuses"].Entries.FirstOrDefault()?.Value };

        // Each list is filled before the properties are set, so ids the record already holds are
        // present as choices.
        IdsInto(Statuses, lists["business.defectStatuses"], _defect.Status);
        IdsInto(Prios, lists["business.defectPrios"], _defect.Prio);
        IdsInto(Risks, lists["business.risks"], _defect.ProductRisk, _defect.BusinessRisk, _defect.ImplementationRisk);
        IdsInto(Occurrences, lists["business.occurrences"], _defect.Occurrence);

        TitleText = _defect.Title;
        Number = _defect.Number ?? "";
        Origins = _defect.Origins ?? "";
        Status = _defect.Status;
        Prio = _defect.Prio;
        ProductRisk = _defect.ProductRisk;
        BusinessRisk = _defect.BusinessRisk;
        ImplementationRisk = _defect.ImplementationRisk;
        Occurrence = _defect.Occurrence;
        Module = _defect.Module ?? "";
        Detected = _defect.Detected ?? "";
        Target = _defect.Target ?? "";
        Notes = _defect.Notes ?? "";
        Message = "";

        // Taken from the unedited record, this is the baseline that decides which fields an edit
        // sends.
        _before = uid is null ? null : DefectStore.FieldsOf(_defect);
        IsOpen = true;
    }

    [RelayCommand] private void Cancel() => Unsaved.Leave();

    [RelayCommand] private void ClearPrio() => Prio = null;

    // --- save and delete ---

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank or whitespace-only title shows a message and leaves the sheet open with nothing
        // written.
        var title = TitleText.Trim();
        if (title.Length is 0)
        {
            Message = Loc.T("tickets.needsTitle");
            return;
        }

        var workspace = AppServices.Business;
        // With no workspace, or no writer at the later check, nothing is saved and the sheet stays
        // open.
        if (workspace is null) return;

        // The `with` copy keeps any Defect columns the sheet doesn't show; Blank stores empty text
        // as null rather than "".
        var recorded = DefectStore.FieldsOf(_defect with
        {
            Title = title,
            Number = Blank(Number),
            Origins = Blank(Origins),
            Status = Status,
            Prio = Prio,
            ProductRisk = ProductRisk,
            BusinessRisk = BusinessRisk,
            ImplementationRisk = ImplementationRisk,
            Occurrence = Occurrence,
            Module = Blank(Module),
            Detected = Blank(Detected),
            Target = Blank(Target),
            Notes = Blank(Notes),
        });

        await using var db = workspace.OpenDb();
        if (workspace.WriterFor(db) is not { } writer) return;

        if (_uid is not null)
        {
            // Only what the user actually changed, so another Worker's edit to a field
            // left untouched is never stomped.
            var changed = recorded.Where(field =>
                    _before is null || !_before.TryGetValue(field.Key, out var old) || old.GetRawText() != field.Value.GetRawText())
                .ToDictionary(field => field.Key, field => field.Value);

            // When no field differs, no edit is sent, but the sheet still closes and the callback
            // still runs.
            if (changed.Count > 0)
                await writer.EditAsync("defect", _uid.Value, changed);
        }
        else
        {
            // The id from the add is kept in _uid so the callback receives it.
            _uid = await writer.AddAsync("defect", recorded);
        }

        IsOpen = false;
        await _saved(_uid);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a defect opened with a uid can be deleted; on a new sheet this does nothing.
        if (_uid is not { } uid) return;
        if (AppServices.Business is not { } workspace) return;

        await using var db = workspace.OpenDb();
        if (workspace.WriterFor(db) is not { } writer) return;

        await writer.DeleteAsync("defect", uid);
        IsOpen = false;
        await _saved(null);
    }

    // --- helpers ---

    private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // A purged list entry keeps its id here until the Worker resolves it.
    internal static void IdsInto(ObservableCollection<string> into, BusinessList list, params string?[] held)
    {
        into.Clear();
        // List values come first, then held ids not already present; nulls are dropped and
        // matching ignores case, so values "Open","Closed" with held "closed", null and "Old" give
        // Open, Closed, Old.
        foreach (var id in list.Values.Concat(held.OfType<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            into.Add(id);
    }
}
