/*
 * Loads the emergency folder's entries and custom areas from the workspace database and turns them
 * into filter chips and per-area sections for the UI. The shared fields `_custom`, `_areas` and
 * `_entries` are refilled by `ReadAsync`, and `Fill` builds every visible collection from them.
 * Each write opens the database, writes through the workspace writer and then calls
 * `AfterChangeAsync`. That call re-reads the data, rewrites the shared PDF sheet, rebuilds the UI
 * and raises `Changed`, in that order. Files in the attachments folder that no entry refers to can
 * also be found and turned into new entries.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Notfall;
using Trail.Print.Sheets;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// Die Notfallmappe: die Bereiche und ihre Inhalte.
public partial class NotfallViewModel : ViewModelBase
{
    /// Die Bereiche für die Oberfläche.
    public ObservableCollection<NotfallSectionView> Sections { get; } = new();

    /// Die Schnellauswahl über den Bereichen: Alle, dann je genutztem Bereich.
    public ObservableCollection<NotfallFilterChip> Filters { get; } = new();

    /// Die im Ordner gefundenen, noch keinem Eintrag zugeordneten Dateien.
    public ObservableCollection<NotfallFound> Found { get; } = new();

    /// Die eigenen Bereiche dieses Ordners; die festen sind in `NotfallRules.Areas`.
    private IReadOnlyList<NotfallCustomArea> _custom = [];
    /// <summary>
    /// Starts with the fixed areas only, so `AreaOf` and `Fill` have an area list before
    /// `LoadAsync` runs.
    /// </summary>
    private IReadOnlyList<NotfallArea> _areas = NotfallRules.Areas([], NotfallWords.Heading);
    private IReadOnlyList<NotfallEntry> _entries = [];

    public NotfallViewModel()
    {
        // Both editors are given this view model; `SaveAsync` and `SaveAreaAsync` take them back
        // as arguments.
        Editor = new NotfallEditor(this);
        AreaEditor = new NotfallAreaEditor(this);
    }

    /// Der Bearbeiter des einen offenen Eintrags.
    public NotfallEditor Editor { get; }

    public NotfallAreaEditor AreaEditor { get; }

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private bool _canEdit;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _hasFound;

    [ObservableProperty]
    private bool _hasFilters;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _sheetText = "";

    /// Welcher Bereich gezeigt wird; `null` ist alle.
    [ObservableProperty]
    private string? _filterKey = NotfallRules.Key(NotfallSection.First);

    /// Tritt ein, sobald sich der Inhalt geändert hat.
    public event Action? Changed;

    /// <summary>
    /// Read anew on every use, so each method sees the current workspace or null when none is open.
    /// </summary>
    private static Workspace? Space => AppServices.Notfall;

    public async Task LoadAsync()
    {
        var space = Space;
        // Without a workspace, all state is reset to the fixed areas and no entries, and the lists
        // are emptied; `CanEdit` keeps its previous value.
        if (space is null)
        {
            _entries = [];
            _custom = [];
            _areas = NotfallRules.Areas([], NotfallWords.Heading);
            Sections.Clear();
            Filters.Clear();
            HasFilters = false;
            IsEmpty = true;
            return;
        }

        // Editing needs both the workspace's write right and a licence for the emergency module.
        // Clearing `IsEditing` here already triggers a `Fill` with the old data before the new
        // read.
        CanEdit = space.CanEdit && Licences.MayWrite(Module.Notfall);
        if (!CanEdit)
        {
            IsEditing = false;
        }

        // The read must come first, because `Fill` only works from the cached fields.
        await ReadAsync(space);
        Fill(space);
    }

    private async Task ReadAsync(Workspace space)
    {
        await using var db = space.OpenDb();
        _custom = await NotfallStore.AreasAsync(db);
        // The area list is rebuilt before the entries are ordered, because `NotfallRules.Ordered`
        // sorts against these areas.
        _areas = NotfallRules.Areas(_custom, NotfallWords.Heading);
        _entries = NotfallRules.Ordered(await NotfallStore.ReadAsync(db), _areas);
    }

    /// Blendet den ersten Bereich ein, wenn er Einträge hat oder gerade bearbeitet
    /// wird, sonst alle.
    public void ShowFirst()
    {
        // The first area is preselected only if it has entries or the user is editing. Otherwise
        // the filter goes to null (all), so the view does not open on an empty area.
        var first = NotfallRules.Key(NotfallSection.First);
        FilterKey = _entries.Any(e => AreaOf(e).Key == first) || IsEditing ? first : null;
    }
    public string EditButtonText => IsEditing ? Loc.T("notfall.done") : Loc.T("notfall.edit");

    /// <summary>
    /// Editing mode changes which areas appear, since empty areas are shown only while editing, so
    /// the UI is rebuilt.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(EditButtonText));
        if (Space is { } space)
        {
            Fill(space);
        }
    }

    /// <summary>
    /// Resetting `FilterKey` inside `Fill` re-enters `Fill` through this handler; the outer call
    /// then continues with `FilterKey` already null.
    /// </summary>
    partial void OnFilterKeyChanged(string? value)
    {
        if (Space is { } space)
        {
            Fill(space);
        }
    }

    /// Der Bereich zu einem Eintrag.
    internal NotfallArea AreaOf(NotfallEntry entry) => NotfallRules.AreaOf(_areas, entry.Area);

    /// Die Bereiche für die Auswahl im Bearbeiten und für die Ziele des Verschiebens.
    internal IReadOnlyList<NotfallAreaChoice> AreaChoices() =>
        [.. _areas.Select(a => new NotfallAreaChoice(a.Key, a.Title))];

    /// Ob schon ein anderer Bereich diesen Namen trägt.
    internal bool TitleTaken(string title, Guid? self) => _areas.Any(a =>
        !(!a.IsFixed && a.Uid == self)
            && string.Equals(a.Title, title, StringComparison.CurrentCultureIgnoreCase));

    /// Die Oberfläche aus den aktuellen Einträgen.
    private void Fill(Workspace space)
    {
        // Ohne Einträge verschwindet ein Bereich, außer beim Bearbeiten, wo man ihn
        // neu belegen oder umbenennen will oder ihn aufhebt.
        var areas = _areas.Where(a => IsEditing
            || _entries.Any(e => AreaOf(e) == a)).ToList();
        // If the selected area is no longer among the shown ones, for example after its last entry
        // was removed outside editing mode, the filter falls back to all.
        if (FilterKey is not null && areas.All(a => a.Key != FilterKey))
        {
            FilterKey = null;
        }
        Filters.Clear();
        // The "all" chip always comes first and is selected when no area is filtered.
        Filters.Add(new NotfallFilterChip(null, Loc.T("notfall.all"), this)
        {
            IsSelected = FilterKey is null,
        });
        foreach (var area in areas)
        {
            Filters.Add(new NotfallFilterChip(area.Key, area.Title, this)
            {
                IsSelected = area.Key == FilterKey,
            });
        }
        // With one area or none, the chips would add nothing, so they are hidden.
        HasFilters = areas.Count > 1;

        Sections.Clear();
        foreach (var area in areas.Where(a => FilterKey is null || a.Key == FilterKey))
        {
            // Rows can be edited only when the user may edit and editing mode is on. A section's
            // own controls also require a custom area, because fixed areas cannot be renamed or
            // removed.
            var rows = _entries.Where(e => AreaOf(e) == area)
                .Select(e => new NotfallEntryRow(e, space, CanEdit && IsEditing, this)).ToList();
            Sections.Add(new NotfallSectionView(area, rows, CanEdit && IsEditing && !area.IsFixed));
        }
        // Emptiness depends on the entries, not on the visible sections, so a filter that hides
        // everything does not count as empty.
        IsEmpty = _entries.Count == 0;

        // Shows when the shared PDF was last written. The text stays empty if there is no shared
        // folder or the file does not exist yet.
        var file = SheetFile(space);
        SheetText = file is not null && File.Exists(file)
            ? Loc.T("notfall.sheetWritten",
                Formats.Moment(File.GetLastWriteTime(file)))
            : "";
    }

    // MARK: Bearbeiten und Anlegen

    [RelayCommand]
    private void ToggleEditing() => IsEditing = CanEdit && !IsEditing;

    /// <summary>
    /// A new entry goes into the clicked section's area, otherwise into the filtered area,
    /// otherwise into the first fixed area.
    /// </summary>
    [RelayCommand]
    private void NewEntry(NotfallSectionView? section) =>
        Editor.OpenNew(section?.Area.Key ?? FilterKey ?? NotfallRules.Key(NotfallSection.First));

    [RelayCommand]
    private void NewArea() => AreaEditor.OpenNew();

    [RelayCommand]
    private void ChangeArea(NotfallSectionView? section)
    {
        if (section is null || section.Area.IsFixed)
        {
            return;
        }
        // The area's current predecessor is handed to the editor as its position. The first area
        // (index 0) gets null.
        var at = _areas.ToList().IndexOf(section.Area);
        AreaEditor.Open(section.Area, at > 0 ? _areas[at - 1].Key : null);
    }

    /// <summary>
    /// Each value is serialized to a JSON element; the names become the record's field names, so a
    /// name given twice makes `ToDictionary` throw.
    /// </summary>
    private static Dictionary<string, JsonElement> Fields(params (string Name, object? Value)[] fields) =>
        fields.ToDictionary(f => f.Name, f => JsonSerializer.SerializeToElement(f.Value));

    internal async Task SaveAsync(NotfallEditor editor)
    {
        var space = Space;
        // Without a chosen area, nothing is saved.
        if (space is null || editor.Area is null)
        {
            return;
        }
        await using (var db = space.OpenDb())
        {
            var writer = space.WriterFor(db);
            // If the workspace gives no writer, nothing is written and the view is not reloaded.
            if (writer is null)
            {
                return;
            }
            // All text fields are trimmed before saving.
            var fields = Fields(
                ("section", editor.Area.Key),
                ("title", editor.Title.Trim()),
                ("text", editor.Text.Trim()),
                ("phone", editor.Phone.Trim()),
                ("email", editor.Email.Trim()),
                ("location", editor.Location.Trim()));
            if (editor.Uid is { } uid)
            {
                // An existing entry keeps its order number unless it changes area, in which case
                // it is placed after the last entry of the new area.
                if (AreaOf(_entries.First(e => e.Uid == uid)).Key != editor.Area.Key)
                {
                    // Am Ende des neuen Bereichs.
                    fields["order"] = JsonSerializer.SerializeToElement(NextOrder(editor.Area.Key));
                }
                await writer.EditAsync("notfall", uid, fields);
            }
            else
            {
                // Neu: am Ende des Bereichs.
                fields["order"] = JsonSerializer.SerializeToElement(NextOrder(editor.Area.Key));
                // New entries start with an empty document list, so the field always exists.
                fields["documentPaths"] = JsonSerializer.SerializeToElement(Array.Empty<string>());
                await writer.AddAsync("notfall", fields);
            }
        }
        await AfterChangeAsync(space);
    }

    /// Die nächste Nummer am Ende eines Bereichs.
    private int NextOrder(string area) =>
        _entries.Where(e => AreaOf(e).Key == area).Select(e => e.Order).DefaultIfEmpty(0).Max() + 1;

    internal async Task DeleteAsync(Guid uid)
    {
        var space = Space;
        if (space is null)
        {
            return;
        }
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is { } writer)
            {
                await writer.DeleteAsync("notfall", uid);
            }
        }
        await AfterChangeAsync(space);
    }

    /// Legt einen eigenen Bereich an oder ändert seinen Namen oder seine Stelle.
    internal async Task SaveAreaAsync(NotfallAreaEditor editor)
    {
        var space = Space;
        // Without a chosen predecessor, nothing is saved.
        if (space is null || editor.After is null)
        {
            return;
        }
        // The order number is computed from the current area list before the database is opened,
        // from the predecessor's key and the edited area's uid (null for a new area).
        var order = NotfallRules.OrderAfter(_areas, editor.After.Key, editor.Uid);
        var uid = editor.Uid;
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is not { } writer)
            {
                return;
            }
            var fields = Fields(
                ("title", editor.Title.Trim()),
                ("order", order));
            if (uid is { } id)
            {
                await writer.EditAsync("notfallArea", id, fields);
            }
            else
            {
                // `AddAsync` returns the new record's uid, which is then used to select the new
                // area.
                uid = await writer.AddAsync("notfallArea", fields);
            }
        }
        await AfterChangeAsync(space);
        // After the reload, the filter jumps to the saved area. `uid` is set here either from the
        // editor or from `AddAsync`.
        FilterKey = NotfallRules.Key(uid.Value);
    }

    /// Hebt einen eigenen Bereich auf. Nur wenn er keine Einträge mehr hält,
    /// sonst gingen sie verloren.
    internal async Task<bool> DeleteAreaAsync(Guid uid)
    {
        var space = Space;
        if (space is null)
        {
            return false;
        }
        var key = NotfallRules.Key(uid);
        // Compares the raw stored area key of each entry, so even entries whose area could not be
        // resolved block the removal.
        if (_entries.Any(e => e.Area == key))
        {
            return false;
        }
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is { } writer)
            {
                await writer.DeleteAsync("notfallArea", uid);
            }
        }
        // The filter is cleared before the reload so that `Fill` does not look for the removed
        // area.
        if (FilterKey == key)
        {
            FilterKey = null;
        }
        await AfterChangeAsync(space);
        return true;
    }

    /// Vertauscht in der Reihenfolge mit dem Nachbarn hoch (-1) oder runter (1)
    /// und schreibt alle Nummern des Bereichs neu, die sich geändert haben.
    internal async Task MoveAsync(NotfallEntry entry, int step)
    {
        var space = Space;
        if (space is null)
        {
            return;
        }
        // Only entries of the same area take part in the move.
        var area = AreaOf(entry);
        var inArea = _entries.Where(e => AreaOf(e) == area).ToList();
        var at = inArea.FindIndex(e => e.Uid == entry.Uid);
        var to = at + step;
        // Nothing happens if the entry is not in its area list or the step would leave the list.
        if (at < 0 || to < 0 || to >= inArea.Count)
        {
            return;
        }
        (inArea[at], inArea[to]) = (inArea[to], inArea[at]);
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is not { } writer)
            {
                return;
            }
            // Entries are renumbered 1..n after the swap, and only changed numbers are written.
            // Example: orders A=1, B=3, C=4; moving B up gives B,A,C, so B→1, A→2, C→3, and all
            // three are written.
            for (var i = 0; i < inArea.Count; i++)
            {
                if (inArea[i].Order != i + 1)
                {
                    await writer.EditAsync("notfall", inArea[i].Uid,
                        Fields(("order", i + 1)));
                }
            }
        }
        await AfterChangeAsync(space);
    }

    /// Holt Dokumente in die Anlagen und hängt sie an den Eintrag.
    internal async Task AddDocumentsAsync(NotfallEntry entry)
    {
        var space = Space;
        var picker = AppServices.Picker;
        if (space is null || picker is null)
        {
            return;
        }
        var files = await picker.PickFilesAsync(Loc.T("notfall.pick"), "*");
        if (files.Count == 0)
        {
            return;
        }
        // Works on a copy; paths of files copied before an error are still saved below.
        var paths = entry.DocumentPaths.ToList();
        try
        {
            // Documents go into the area's folder plus a subfolder from the cleaned title. The
            // trailing slash is trimmed for when the cleaned title is empty.
            var folder = $"{NotfallRules.Folder(AreaOf(entry))}/{NotfallRules.Clean(entry.Title)}".TrimEnd('/');
            foreach (var file in files)
            {
                // `AddAttachment` copies the file into the attachments and returns the path that
                // is stored on the entry.
                paths.Add(space.AddAttachment(file, folder));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // On an I/O or access error, the remaining files are skipped, the message goes to the
            // status, and saving still proceeds with the paths gathered so far.
            Status = Loc.T("documents.addFailed", error.Message);
        }
        await SetDocumentsAsync(space, entry.Uid, paths);
    }

    /// Nimmt ein Dokument vom Eintrag, die Datei bleibt liegen.
    internal async Task RemoveDocumentAsync(NotfallEntry entry, string path)
    {
        if (Space is not { } space)
        {
            return;
        }
        // Only the reference is removed from the entry; the attachment file is left in place.
        await SetDocumentsAsync(space, entry.Uid, [.. entry.DocumentPaths.Where(p => p != path)]);
    }

    private async Task SetDocumentsAsync(Workspace space, Guid uid, IReadOnlyList<string> paths)
    {
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is { } writer)
            {
                await writer.EditAsync("notfall", uid,
                    Fields(("documentPaths", paths)));
            }
        }
        await AfterChangeAsync(space);
    }

    private async Task AfterChangeAsync(Workspace space)
    {
        // Reading first makes both the PDF and the UI reflect the data just written.
        await ReadAsync(space);
        await WriteSheetAsync(space);
        Fill(space);
        Changed?.Invoke();
    }

    // MARK: Ausgabe und Drucken

    /// Das gedruckte Blatt.
    public byte[] SheetPdf() => NotfallPdf.Pdf(NotfallRules.Sheet(_entries, _areas,
        Loc.T("notfall.sheetTitle"),
        Loc.T("notfall.sheetSubtitle", Formats.Date(AppServices.Today)),
        Loc.T("notfall.sheetFooter"),
        (Phone: Loc.T("notfall.phone"),
            Email: Loc.T("notfall.email"),
            Original: Loc.T("notfall.original"),
            Document: Loc.T("notfall.document"))),
        SheetFrames.Info(Loc.T("notfall.sheetTitle"), false));

    /// Schreibt das Blatt als PDF in den freigegebenen Ordner des Geräts.
    public async Task WriteSheetAsync(Workspace space)
    {
        // Only the owner device writes the shared sheet.
        if (!WritesSheet(space.Device.Status))
        {
            return;
        }
        if (SheetFile(space) is not { } target)
        {
            return;
        }
        try
        {
            // The PDF is built on a worker thread.
            var pdf = await Task.Run(SheetPdf);
            // Writing to a side file and then moving it over the target replaces the sheet in one
            // step instead of leaving a half-written PDF under the final name.
            var partial = target + ".partial";
            await File.WriteAllBytesAsync(partial, pdf);
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status = Loc.T("notfall.sheetFailed", error.Message);
        }
    }

    /// <summary>
    /// No shared folder means no sheet path, which turns off both sheet writing and the sheet text.
    /// </summary>
    private static string? SheetFile(Workspace space) => space.Device.Profile.SharedFolder is { Length: > 0 } folder
        ? Path.Combine(folder, "Notfallmappe.pdf")
        : null;

    /// Ob das eigene Gerät sein Blatt selbst in die Freigabe schreibt.
    public static bool WritesSheet(DeviceStatus status) => status == DeviceStatus.Owner;

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (AppServices.Picker is not { } picker)
        {
            return;
        }
        // The same PDF as the shared sheet is offered through a save dialog. A null result, such
        // as a cancelled dialog, leaves the status unchanged.
        var pdf = await Task.Run(SheetPdf);
        if (await picker.SaveFileAsync(Loc.T("notfall.sheetTitle"),
                "Notfallmappe.pdf", pdf, SaveKind.Pdf) is { } saved)
        {
            Status = Loc.T("notfall.saved", saved);
        }
    }

    // MARK: Suchen

    [RelayCommand]
    private void FindInFolder()
    {
        // Cleared first, so an earlier result never remains.
        Found.Clear();
        if (Space is not { } space)
        {
            return;
        }
        var root = space.AttachmentsRoot;
        // Without an attachments folder there is nothing to offer.
        if (!Directory.Exists(root))
        {
            HasFound = false;
            return;
        }
        var choices = AreaChoices();
        // All files below the root are taken as relative paths, and only those not claimed by an
        // existing entry are offered.
        foreach (var file in NotfallRules.Unclaimed(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Select(f => Path.GetRelativePath(root, f)), _entries))
        {
            var key = NotfallRules.SuggestedArea(file, _areas);
            // Each file comes with a suggested area and title; the user can change both before
            // taking them.
            Found.Add(new NotfallFound(file, choices.First(c => c.Key == key),
                NotfallRules.SuggestedTitle(file, _areas), choices));
        }
        HasFound = Found.Count > 0;
        Status = Found.Count == 0
            ? Loc.T("notfall.foundNone")
            : Loc.T("notfall.found", Found.Count);
    }

    [RelayCommand]
    private async Task TakeFoundAsync()
    {
        if (Space is not { } space)
        {
            return;
        }
        // Only ticked files with a non-blank title are taken. Files with the same area and trimmed
        // title are merged into one entry with several documents.
        var taken = Found.Where(f => f.Take && f.Title.Trim().Length > 0)
            .GroupBy(f => (Area: f.Area.Key, Title: f.Title.Trim())).ToList();
        await using (var db = space.OpenDb())
        {
            if (space.WriterFor(db) is not { } writer)
            {
                return;
            }
            // Im selben Bereich folgen die Nummern aufeinander.
            var orders = new Dictionary<string, int>();
            foreach (var group in taken)
            {
                var area = group.Key.Area;
                // The first new entry of an area continues after its existing entries, and later
                // ones count up. `_entries` is not reread in between, so the dictionary carries
                // the count. Example: highest order 3 gives 4, then 5.
                orders[area] = orders.TryGetValue(area, out var at) ? at + 1 : NextOrder(area);
                await writer.AddAsync("notfall", Fields(
                    ("section", area),
                    ("order", orders[area]),
                    ("title", group.Key.Title),
                    ("text", ""),
                    ("phone", ""),
                    ("email", ""),
                    ("location", ""),
                    ("documentPaths", group.Select(f => f.Path).ToArray())));
            }
        }
        Found.Clear();
        HasFound = false;
        // The count reported is the number of entries created, which can be lower than the number
        // of files.
        Status = Loc.T("notfall.taken", taken.Count);
        await AfterChangeAsync(space);
    }
}
