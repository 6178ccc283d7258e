using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Processes;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class PlacesViewModel : ViewModelBase
{
    readonly LinkProbe _probe;

    ProcessData _data = ProcessData.Empty;

    [ObservableProperty] bool isEmpty = true;
    [ObservableProperty] bool canEdit;
    [ObservableProperty] string message = "";
    [ObservableProperty] bool isChecking;
    [ObservableProperty] bool isFormOpen;
    [ObservableProperty] string formName = "";
    [ObservableProperty] string formFolder = "";
    [ObservableProperty] int formKind;
    UnsavedChanges? unsaved;
    IFolderPicker? picker;

    /// <summary>Done whenever the storage changes, so an open link dialog
    /// can reconsider its picture — the owner knows the dialog and counts.</summary>
    public event Action? Changed;

    public PlacesViewModel() : this(LinkProbe.Shared) { }

    public PlacesViewModel(LinkProbe probe)
    {
        _probe = probe;
        // What a running check saw appears as it is measured — the figure is
        // the whole point of the page.
        _probe.Measured += () => Dispatcher.UIThread.Post(FillMeasurements);
    }

    public ObservableCollection<PlaceRow> Places { get; } = new();

    /// <summary>The rounds that have happened, this device's own words — one
    /// line each.  Empty until a check has run.</summary>
    public ObservableCollection<string> Measurements { get; } = new();

    public string MeasurementsText
    {
        get
        {
            var text = new StringBuilder();
            text.AppendLine(Loc.T("storage.measurementsHeader",
                Platform.DeviceName?.Invoke() ?? Environment.MachineName));
            foreach (var line in Measurements) text.AppendLine(line);
            return text.ToString();
        }
    }

    /// <summary>What the form edits; null while a new place is being made.
    /// Kept beside the fields, not inside them: the row carries numbers and
    /// presentation, the place is what was agreed and is counted before its
    /// row could say it.</summary>
    public PlaceRow? Editing { get; private set; }

    /// <summary>The straits a place is measured against, offered by the form.</summary>
    public IReadOnlyList<string> Kinds { get; } =
        [.. Enum.GetValues<PlaceKind>().Select(k => Loc.T($"storage.kind.{k}"))];

    /// <summary>How a folder gets chosen on a device that allows it — the
    /// window is given, it knows the page; without one the application's
    /// own picker is used.</summary>
    public IFolderPicker? Picker
    {
        get => picker ?? AppServices.Picker;
        set => picker = value;
    }

    static Workspace? Space => AppServices.Processes;

    /// <summary>The folders this device points at, keyed by the places'
    /// agreed keys.  They live in the settings, not in any database: they
    /// are this device's own words, and copying one database to another
    /// must not move them.</summary>
    public static Dictionary<Guid, string> OwnFolders() =>
        AppSettings.Load().PlaceFolders
            .Select(p => (Guid.TryParse(p.Key, out var uid), Uid: uid, p.Value))
            .Where(p => p.Item1)
            .ToDictionary(p => p.Uid, p => p.Value);

    public async Task LoadAsync()
    {
        var space = Space;
        // Without a workspace the page is emptied and made read-only rather than showing the last
        // workspace's places.
        if (space is null)
        {
            _data = ProcessData.Empty;
            Places.Clear();
            IsEmpty = true;
            CanEdit = false;
            return;
        }

        CanEdit = space.CanEdit && Licences.MayWrite(Module.Processes);
        await using (var db = space.OpenDb())
            _data = await ProcessStore.ReadAsync(db);

        Fill();
        FillMeasurements();
    }

    void Fill()
    {
        var own = OwnFolders();
        // Only links that name a place are counted; a link without one belongs to no row.
        var wanted = _data.Links.Where(l => l.Place is not null)
            .GroupBy(l => l.Place!.Value).ToDictionary(g => g.Key, g => g.Count());
        var sections = _data.QuickLinks.Where(l => l.Place is not null)
            .GroupBy(l => l.Place!.Value).ToDictionary(g => g.Key, g => g.Count());

        Places.Clear();
        foreach (var place in _data.Places.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var row = new PlaceRow(
                place,
                own.GetValueOrDefault(place.Uid, "").Trim(),
                wanted.GetValueOrDefault(place.Uid) + sections.GetValueOrDefault(place.Uid));
            var known = _probe.Known(place.Uid);
            // A remembered result is shown only if it was measured against the folder this row now
            // uses; after the own folder changes the old figure would be wrong.
            if (known is not null && known.Folder == row.Used) row.Show(known);
            foreach (var seen in _data.Seen.Where(s => s.Place == place.Uid)
                         .OrderBy(s => s.Device, StringComparer.CurrentCultureIgnoreCase))
            {
                row.Devices.Add(new PlaceDeviceRow(seen.Device, seen.Path, StateText(seen.State, seen.Millis),
                    WhenText(seen.Checked), seen.State != PlaceState.Ok));
            }
            Places.Add(row);
        }
        IsEmpty = Places.Count == 0;
    }

    void FillMeasurements()
    {
        Measurements.Clear();
        foreach (var m in _probe.Measurements)
        {
            Measurements.Add(m.IsProcess
                ? Loc.T("storage.processMeasurement",
                    Formats.Moment(m.At.LocalDateTime), m.What, m.Shown, m.Millis, m.Greyed)
                : Loc.T("storage.measurement",
                    Formats.Moment(m.At.LocalDateTime), m.What, ResultText(m.Result), m.Millis));
        }
        // MeasurementsText is computed, so it has to be announced by hand after the lines change.
        OnPropertyChanged(nameof(MeasurementsText));
    }

    public static string StateText(PlaceCheck check) =>
        check.NotSet ? Loc.T("storage.state.notSet") : StateText(check.State, check.Millis);

    public static string StateText(PlaceState state, int millis) => state switch
    {
        PlaceState.Ok => Loc.T("storage.state.ok", millis),
        PlaceState.Missing => Loc.T("storage.state.missing", millis),
        _ => Loc.T("storage.state.timeout", millis)
    };

    /// <summary>The reading the process made of these measurements — named
    /// where the sentence was spoken.</summary>
    static string ResultText(string word) =>
        Loc.T($"storage.result.{ProcessRules.StateOf(word)}");

    static string WhenText(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
            ? Formats.Moment(when.ToLocalTime())
            : "";

    [RelayCommand]
    async Task CheckAllAsync()
    {
        var space = Space;
        // IsChecking guards against a second run starting while the first is still awaiting, since
        // the command can be invoked again from the page.
        if (space is null || IsChecking) return;
        IsChecking = true;
        try
        {
            var checks = new List<PlaceCheck>();
            // A copy is iterated because the awaits let LoadAsync or the Measured handler run in
            // between, and Fill clears and refills Places.
            foreach (var row in Places.ToList())
            {
                // The cached result is dropped first so CheckAll always measures afresh instead of
                // showing what the probe already knew.
                _probe.Forget(row.Place.Uid, row.Used);
                var check = await _probe.CheckPlaceAsync(row.Place, row.Used);
                row.Show(check);
                checks.Add(check);
            }
            // What was measured is reported for the other devices to read.
            // An unchanged repeat inside the
            // hour is skipped by the report, so checking often does not flood
            // the record.
            var reported = await ReportAsync(space, checks);
            // Reloading after the report brings in the seen-rows just written, so this device's
            // own line appears among the devices.
            await LoadAsync();
            Message = reported ? "" : Loc.T("storage.notShared");
        }
        finally { IsChecking = false; }
    }

    /// <summary>Record what this device saw of the storages.
    /// A repeat inside the hour with the same state and folder is skipped, so
    /// checking often does not flood the record.  A write that could not
    /// happen is logged and answered with false.</summary>
    public static async Task<bool> ReportAsync(Workspace space, IReadOnlyList<PlaceCheck> checks, CancellationToken cancel = default)
    {
        try
        {
            await ReportOrThrowAsync(space, checks, cancel);
            return true;
        }
        catch (Exception error) when (IsFolderTrouble(error))
        {
            Problems.Log(error);
            return false;
        }
    }

    /// <summary>An I/O or permission error is the disk's or the OS's fault,
    /// not the program's — recording it can fail this way.</summary>
    public static bool IsFolderTrouble(Exception error) =>
        error is IOException or UnauthorizedAccessException || Problems.FolderAway(error);

    static async Task ReportOrThrowAsync(Workspace space, IReadOnlyList<PlaceCheck> checks, CancellationToken cancel)
    {
        await using var db = space.OpenDb();
        var writer = space.WriterFor(db);
        // Without a writer or a write licence the report quietly does nothing, and ReportAsync
        // still answers true, so no "not shared" message appears.
        if (writer is null || !Licences.MayWrite(Module.Processes)) return;

        var device = space.Device.Profile.DeviceName;
        var data = await ProcessStore.ReadAsync(db, cancel);
        // Checks for a place with no folder set are never recorded; they carry nothing for other
        // devices to read.
        foreach (var check in checks.Where(c => !c.NotSet))
        {
            // The record key is derived from the place and this device's id, so each device keeps
            // one seen-row per place and later checks edit that row instead of adding new ones.
            var uid = Mapping.StoragePlaceSeenUid(check.Place, space.Device.Profile.DeviceId);
            var last = data.Seen.FirstOrDefault(s => s.Uid == uid);
            // Unchanged state and folder inside the hour are skipped here; a check with no earlier
            // row, a changed state or folder, or an unreadable earlier time is always written.
            if (!ShouldReport(last, check)) continue;
            await writer.EditAsync("storagePlaceSeen", uid, new Dictionary<string, JsonElement>
            {
                ["place"] = JsonSerializer.SerializeToElement(check.Place.ToString()),
                ["device"] = JsonSerializer.SerializeToElement(device),
                ["path"] = JsonSerializer.SerializeToElement(check.Folder),
                ["state"] = JsonSerializer.SerializeToElement(ProcessRules.Word(check.State)),
                ["millis"] = JsonSerializer.SerializeToElement(check.Millis),
                ["checked"] = JsonSerializer.SerializeToElement(
                    check.At.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture))
            }, cancel);
        }
    }

    /// <summary>Whether a check is worth recording: the state or the folder
    /// changed, or enough time has passed that the figure has gone stale.</summary>
    public static bool ShouldReport(StoragePlaceSeen? last, PlaceCheck check) =>
        last is null ||
        last.State != check.State ||
        last.Path != check.Folder ||
        !DateTimeOffset.TryParse(last.Checked, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var previous) ||
        check.At - previous >= TimeSpan.FromHours(1);

    [RelayCommand]
    void NewPlace()
    {
        Editing = null;
        FormName = "";
        FormFolder = "";
        FormKind = 0;
        Message = "";
        IsFormOpen = true;
    }

    [RelayCommand]
    void EditPlace(PlaceRow row)
    {
        Editing = row;
        FormName = row.Place.Name;
        FormFolder = row.Place.Folder;
        FormKind = (int)row.Place.Kind;
        Message = "";
        IsFormOpen = true;
    }

    /// <summary>
    /// Created on first use so the snapshot lambda reads the form fields as they are when the form
    /// opens.
    /// </summary>
    public UnsavedChanges Unsaved => unsaved ??= new UnsavedChanges(
        () => new object[] { FormName, FormFolder, FormKind },
        () => IsFormOpen = false);

    partial void OnIsFormOpenChanged(bool value)
    {
        // Opening takes a snapshot of the fields; closing releases it, so CancelForm can tell
        // whether anything was changed.
        if (value) Unsaved.Opened();
        else Unsaved.Closed();
    }

    [RelayCommand]
    void CancelForm() => Unsaved.Leave();

    [RelayCommand]
    async Task PickFormFolderAsync()
    {
        if (Picker is null) return;
        var folder = await Picker.PickFolderAsync(Loc.T("storage.pickFolder"));
        if (folder is not null) FormFolder = folder;
    }

    [RelayCommand]
    async Task SaveFormAsync()
    {
        var space = Space;
        if (space is null || !CanEdit) return;

        var name = FormName.Trim();
        if (name.Length == 0) { Message = Loc.T("storage.needsName"); return; }
        // The new place is compared against all names; while editing, its own name is excluded so
        // saving unchanged is allowed. The check runs against the last loaded data only.
        if (_data.Places.Any(p => p.Uid != Editing?.Place.Uid &&
                                  string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Message = Loc.T("storage.nameTaken", name);
            return;
        }

        var values = new Dictionary<string, JsonElement>
        {
            ["name"] = JsonSerializer.SerializeToElement(name),
            ["kind"] = JsonSerializer.SerializeToElement(ProcessRules.Word(
                (PlaceKind)Math.Clamp(FormKind, 0, Kinds.Count - 1))),
            ["folder"] = JsonSerializer.SerializeToElement(FormFolder.Trim())
        };
        try
        {
            await using (var db = space.OpenDb())
            {
                var writer = space.WriterFor(db);
                // No writer means the workspace cannot be written now; the form stays open and
                // nothing is reported.
                if (writer is null) return;
                if (Editing is { } row) await writer.EditAsync("storagePlace", row.Place.Uid, values);
                else await writer.AddAsync("storagePlace", values);
            }
        }
        // The save is refused by the refusal list where folders are banned,
        // refused by the OS where folders are allowed.
        catch (Exception error) when (IsFolderTrouble(error))
        {
            Problems.Log(error);
            Message = Loc.T("storage.notSaved");
            return;
        }
        // The cached result for the old folder is dropped only for an edit; a new place has
        // nothing cached.
        if (Editing is { } changed) _probe.Forget(changed.Place.Uid, changed.Used);
        Message = "";
        IsFormOpen = false;
        // Changed fires before the reload so an open link dialog learns of the change even if the
        // reload takes a while.
        Changed?.Invoke();
        await LoadAsync();
    }

    /// <summary>A place no link refers to and no module names — presets and
    /// places a link merely wishes for survive here.</summary>
    [RelayCommand]
    async Task RemovePlaceAsync(PlaceRow row)
    {
        var space = Space;
        if (space is null || !CanEdit) return;
        // A place still in use is never deleted, so links are not left pointing at a missing
        // place.
        if (row.Uses > 0) { Message = Loc.T("storage.inUse", row.Name, row.Uses); return; }
        try
        {
            await using (var db = space.OpenDb())
            {
                var writer = space.WriterFor(db);
                if (writer is null) return;
                await writer.DeleteAsync("storagePlace", row.Place.Uid);
            }
        }
        catch (Exception error) when (IsFolderTrouble(error))
        {
            Problems.Log(error);
            Message = Loc.T("storage.notSaved");
            return;
        }
        Changed?.Invoke();
        await LoadAsync();
    }

    /// <summary>Point this device at a folder for the place:
    /// the place carries its agreed name, this file carries this computer's
    /// address for it.  An empty folder takes the agreed name again.</summary>
    [RelayCommand]
    async Task SetOwnFolderAsync(PlaceRow row)
    {
        if (Picker is null) return;
        var folder = await Picker.PickFolderAsync(Loc.T("storage.pickFolder"));
        if (folder is null) return;
        SetOwnFolder(row.Place.Uid, folder);
        // The old folder's cached result is forgotten using row.Used from before the change, since
        // the row is rebuilt only by the reload below.
        _probe.Forget(row.Place.Uid, row.Used);
        await LoadAsync();
    }

    [RelayCommand]
    async Task ClearOwnFolderAsync(PlaceRow row)
    {
        SetOwnFolder(row.Place.Uid, "");
        _probe.Forget(row.Place.Uid, row.Used);
        await LoadAsync();
    }

    public static void SetOwnFolder(Guid place, string folder)
    {
        AppSettings.Update(settings =>
        {
            // An empty or blank folder removes the entry, so the place falls back to its agreed
            // folder; a kept folder is stored trimmed, matching the Trim in Fill.
            if (folder.Trim().Length == 0) settings.PlaceFolders.Remove(place.ToString());
            else settings.PlaceFolders[place.ToString()] = folder.Trim();
        });
    }
}
