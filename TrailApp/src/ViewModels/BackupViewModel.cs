using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>
/// The backup screen. Backing up is automatic and invisible; Trail only needs the
/// promise kept. This page shows that the promise is kept, and offers the two sure
/// buttons a person must have — take one before something drastic, go back to one —
/// and a file of their own to keep.
/// </summary>
public sealed partial class BackupViewModel : ViewModelBase
{
    /// <summary>Reloads the page, on the UI thread, whenever a backup has been taken.</summary>
    public BackupViewModel() =>
        BackupService.Instance.Taken += () => Dispatcher.UIThread.Post(Load);

    public IFolderPicker? Picker { get => field ?? AppServices.Picker; set; }

    /// <summary>
    /// Raised after the private journal is replaced — by a restore of a private backup or by
    /// Start over. Restoring a space's backup raises <see cref="SpaceReplaced"/> instead.
    /// </summary>
    public event Func<Task>? DatabaseReplaced;

    /// <summary>
    /// Raised after a space's file is replaced by a restore, or after a moved-off space is
    /// brought back, with the space that changed — so whatever shows that space can refresh.
    /// </summary>
    public event Func<SpaceKind, Task>? SpaceReplaced;

    // ------------------------------------------------------ which tab

    /// <summary>
    /// The space whose backups this tab shows: <see cref="BackupTab.Private"/> the
    /// one that is always here, or a shared-space kind, which may not be — a tab then
    /// says so, and a device where the person shared it away shows no space's shelf.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPrivateTab), nameof(IsSpaceTab), nameof(SpaceTitle),
        nameof(SpaceExplain), nameof(IsBusinessTab), nameof(IsFamilyTab), nameof(IsProcessesTab), nameof(IsNotfallTab))]
    public partial BackupTab Tab { get; set; }

    public bool IsPrivateTab => Tab == BackupTab.Private;
    public bool IsBusinessTab => Tab == BackupTab.Business;
    public bool IsFamilyTab => Tab == BackupTab.Family;
    public bool IsProcessesTab => Tab == BackupTab.Processes;
    public bool IsNotfallTab => Tab == BackupTab.Notfall;
    public bool IsSpaceTab => Tab != BackupTab.Private;

    /// <summary>The shared space this tab shows; <c>null</c> on the private tab.</summary>
    public SpaceKind? TabSpace => Tab switch
    {
        BackupTab.Business => SpaceKind.Business,
        BackupTab.Family => SpaceKind.Family,
        BackupTab.Processes => SpaceKind.Processes,
        BackupTab.Notfall => SpaceKind.Notfall,
        _ => null,
    };

    public string SpaceTitle => Tab switch
    {
        BackupTab.Business => Loc.T("business.title"),
        BackupTab.Family => Loc.T("family.title"),
        BackupTab.Processes => Loc.T("nav.Processes"),
        BackupTab.Notfall => Loc.T("nav.Notfall"),
        _ => Loc.T("space.private"),
    };

    public string SpaceExplain => Loc.T("backup.spaceExplain", SpaceTitle);

    // ------------------------------------------------------ whether the page has spaces at all

    [ObservableProperty] public partial bool ShowsBusinessTab { get; set; }
    [ObservableProperty] public partial bool ShowsFamilyTab { get; set; }
    [ObservableProperty] public partial bool ShowsProcessesTab { get; set; }
    [ObservableProperty] public partial bool ShowsNotfallTab { get; set; }

    /// <summary>Whether the page shows space tabs at all — for "Choose folder", whose one folder every space shares.</summary>
    public bool HasSpaceTabs => ShowsBusinessTab || ShowsFamilyTab || ShowsProcessesTab || ShowsNotfallTab;

    /// <summary>
    /// Whether the business tab shows at all — for <c>BackupBusinessGroup</c>: its
    /// separator rides this rather than its own tab's visibility, which would double the
    /// rule and let the two drift apart.
    /// </summary>
    public bool ShowsBusinessGroup => ShowsBusinessTab;
    /// <summary>
    /// Recomputed by hand after Load refills SpaceCopies, because collection changes do not raise
    /// notifications for computed properties.
    /// </summary>
    public bool HasNoSpaceCopies => SpaceCopies.Count == 0;
    [ObservableProperty] public partial bool HoldsSpace { get; set; }
    public bool HasRemoved => Removed.Count > 0;

    [RelayCommand]
    private void ShowTab(BackupTab tab)
    {
        Tab = tab;
        // Switching tabs drops any open restore question, since it names a backup from the old tab
        // and SpaceTitle would now describe the wrong space.
        Restoring = null;
        Message = "";
        Load();
    }

    [ObservableProperty] public partial string Folder { get; set; } = "";
    [ObservableProperty] public partial string LastText { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>The file the person chose to restore; asked about before Trail does it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfirmingRestore), nameof(ConfirmRestoreText),
        nameof(IsConfirmingPrivateRestore), nameof(IsConfirmingSpaceRestore))]
    public partial BackupLine? Restoring { get; set; }

    public bool IsConfirmingRestore => Restoring is not null;

    /// <summary>A private backup is the whole journal; a space backup is one space's file.</summary>
    public bool IsConfirmingPrivateRestore => Restoring is { Space: null };

    public bool IsConfirmingSpaceRestore => Restoring is { Space: not null };

    /// <summary>The question, in the page's own words, with who — and when — behind it.</summary>
    public string ConfirmRestoreText => Restoring is null
        ? ""
        : Restoring.Space is null
            ? Loc.T("backup.confirmRestore", Restoring.When)
            : Loc.T("backup.confirmRestoreSpace", Restoring.When, SpaceTitle);

    [ObservableProperty] public partial bool IsConfirmingStartOver { get; set; }

    public bool HasNoCopies => Copies.Count == 0;

    public ObservableCollection<BackupLine> Copies { get; } = new();

    /// <summary>The space's own backups, kept in the space's own backup folder.</summary>
    public ObservableCollection<BackupLine> SpaceCopies { get; } = new();

    /// <summary>
    /// The space's backups Trail set aside when that space was moved off this device —
    /// each of which the page can put back. Empty whenever the space is held
    /// (<see cref="HoldsSpace"/>): a held space presents its own backups instead.
    /// </summary>
    public ObservableCollection<RemovedLine> Removed { get; } = new();

    /// <summary>
    /// Loads the tab on show: its folder, the backups in it, and the last
    /// backup's time — or the sentence that there are none yet. A shared tab whose
    /// space this device does not hold lists the backups set aside when it was moved off.
    /// </summary>
    public void Load()
    {
        // A space's tab shows while this device holds the space, keeps backups set
        // aside when it was moved off, or has backups of it in its folder.
        static bool Shows(SpaceKind kind) => SpaceRemoval.SpaceOf(kind) is not null
            || SpaceRemoval.List(kind).Count > 0 || Backups.List(BackupService.FolderOf(kind)).Count > 0;

        Folder = BackupService.Folder;
        if (OffersFinanceFolder)
        {
            LoadFinance();
        }

        var copies = Backups.List(Folder);
        Copies.Clear();
        foreach (var file in copies)
        {
            Copies.Add(new BackupLine(file, Formats.Moment(file.Taken), Size(file.Bytes)));
        }
        // Names the newest backup, with the count: copies[0] is taken to be the latest, so the
        // order Backups.List returns is relied on here.
        LastText = copies.Count == 0
            ? Loc.T("backup.none")
            : Loc.T("backup.last", Formats.Moment(copies[0].Taken), copies.Count);
        // Noted after "last", which unconditionally spoke of when the last backup worked
        // — a backup that keeps failing must not say so in a sentence of its own and,
        // underneath it, that everything is fine.
        if (BackupService.Instance.LastError is { } failure)
        {
            // Replaces the sentence above outright rather than appending to it, so a failing
            // backup never shows its error beside a line reading as success.
            LastText = Loc.T("backup.failed", failure.Message);
        }
        OnPropertyChanged(nameof(HasNoCopies));

        // Business also needs platform support; the other kinds show only by Shows().
        ShowsBusinessTab = Platform.Support && Shows(SpaceKind.Business);
        ShowsFamilyTab = Shows(SpaceKind.Family);
        ShowsProcessesTab = Shows(SpaceKind.Processes);
        ShowsNotfallTab = Shows(SpaceKind.Notfall);
        OnPropertyChanged(nameof(HasSpaceTabs));
        OnPropertyChanged(nameof(ShowsBusinessGroup));

        SpaceCopies.Clear();
        Removed.Clear();
        if (TabSpace is { } kind)
        {
            // Set before Removed is filled: a held space lists its own backups and never the
            // set-aside ones, so Removed stays empty for it.
            HoldsSpace = SpaceRemoval.SpaceOf(kind) is not null;
            foreach (var file in Backups.List(BackupService.FolderOf(kind)))
            {
                SpaceCopies.Add(new BackupLine(file, Formats.Moment(file.Taken), Size(file.Bytes), kind));
            }
            // Only a space this device does not hold can be brought back.
            if (!HoldsSpace)
            {
                foreach (var space in SpaceRemoval.List(kind))
                {
                    Removed.Add(new RemovedLine(space, Formats.Moment(space.Removed)));
                }
            }
        }
        OnPropertyChanged(nameof(HasNoSpaceCopies));
        OnPropertyChanged(nameof(HasRemoved));
    }

    /// <summary>A backup's size, as a person reads it — whole kilobytes below a megabyte, megabytes above.</summary>
    private static string Size(long bytes) => bytes < 1024L * 1024
        ? Loc.T("backup.kilobytes", Math.Max(1, bytes / 1024))
        : Loc.T("backup.megabytes", bytes / 1024.0 / 1024.0);

    [RelayCommand]
    private async Task TakeNowAsync()
    {
        IsBusy = true;
        try
        {
            await BackupService.Instance.TakeNowAsync();
            Load();
            // Load has already run, so a failure that TakeNowAsync records (and does not throw)
            // shows in LastText, and this message stays empty rather than claiming a backup was
            // taken.
            Message = BackupService.Instance.LastError is null ? Loc.T("backup.taken") : "";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lets the person choose the folder Trail keeps its copies in — and thereby the
    /// place to back up to: a folder in a cloud drive puts the copies on every device
    /// signed in to it, on its own. Trail keeps no account of its own, so the sharing
    /// is the drive that already does it.
    /// </summary>
    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        if (Picker is null) return;
        var picked = await Picker.PickFolderAsync(Loc.T("backup.pickerTitle"));
        if (picked is null) return;

        AppSettings.Update(settings => settings.BackupFolder = picked);
        Load();
    }

    /// <summary>Puts the backups back next to the journal, and forgets the chosen folder.</summary>
    [RelayCommand]
    private void UseAppFolder()
    {
        AppSettings.Update(settings => settings.BackupFolder = "");
        Load();
    }

    // ------------------------------------------------------ finance documents: own folder

    /// <summary>
    /// Where finance documents go: this device's own folder, or the private journal's
    /// attachments folder, described for the page.
    /// </summary>
    [ObservableProperty] public partial string FinanceFolderText { get; set; } = "";

    /// <summary>Whether the device has its own finance-document folder.</summary>
    [ObservableProperty] public partial bool HasFinanceFolder { get; set; }

    /// <summary>Whether the journal records that finance documents are kept outside its attachments.</summary>
    [ObservableProperty] public partial bool FinanceOutside { get; set; }

    /// <summary>Whether this device may change that setting.</summary>
    [ObservableProperty] public partial bool CanSetFinanceOutside { get; set; }

    /// <summary>Offered only when there is both somewhere to move from and to.</summary>
    [ObservableProperty] public partial bool CanMoveFinanceOut { get; set; }
    [ObservableProperty] public partial string FinanceMessage { get; set; } = "";

    /// <summary>
    /// Phones and tablets keep picked files as copies, so there is no folder far off to keep
    /// finance documents in and nothing to move — the files already live by the app.
    /// </summary>
    public static bool OffersFinanceFolder => !Platform.CopyPickedFiles;

    /// <summary>Where picked files come from — a copy inside the app's own store, or a file kept wherever it is.</summary>
    public static bool OffersMoveChosenFiles => !Platform.CopyPickedFiles;

    /// <summary>
    /// Whether importing a letter moves the chosen file rather than leaving the original and
    /// keeping an extra copy. Read at import time, so a toggle takes from the next file.
    /// </summary>
    public bool MoveChosenFiles
    {
        get => AppSettings.Load().MoveChosenFiles;
        set
        {
            // Skips the write and the notification when nothing changed, so a two-way binding that
            // echoes the value back does not rewrite the settings.
            if (value == MoveChosenFiles) return;
            AppSettings.Update(settings => settings.MoveChosenFiles = value);
            OnPropertyChanged();
        }
    }

    /// <summary>Loads this device's own folder and whether documents already sit out of the shared store.</summary>
    public void LoadFinance()
    {
        var folder = Workspace.FinanceFolder;
        var personal = AppServices.Private;
        HasFinanceFolder = folder is not null;
        try
        {
            using var db = personal.OpenDb();
            FinanceOutside = Stores.FinanceDocumentsOutside(db);
        }
        catch (Exception e) when (e is IOException or SqliteException or InvalidOperationException)
        {
            // An unreadable or unopenable journal counts as documents inside, so the page still
            // loads; the folder text then describes the shared store.
            FinanceOutside = false;
        }
        CanSetFinanceOutside = personal.CanEdit;
        // Offered only when a target folder is set and at least one file lies under a Finanzen
        // folder, in the current attachments root or the legacy one, at any depth.
        CanMoveFinanceOut = folder is not null && HasFinanceFiles(personal.AttachmentsRoot, personal.AttachmentsLegacy);
        FinanceFolderText = folder is not null
            ? Loc.T("financeDocs.ownFolder", folder)
            : FinanceOutside
                ? Loc.T("financeDocs.noFolder")
                : Loc.T("financeDocs.inShared", personal.AttachmentsRoot);
    }

    private static bool HasFinanceFiles(string root, string? legacy) =>
        new[] { root, legacy }
            .OfType<string>()
            .Select(folder => Path.Combine(folder, "Finanzen"))
            .Any(folder => Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any());

    /// <summary>
    /// Chooses the device's own folder for finance documents — refused inside a shared
    /// folder, where the documents would travel through the cloud they promise not to.
    /// </summary>
    [RelayCommand]
    private async Task ChooseFinanceFolderAsync()
    {
        if (Picker is null) return;
        if (await Picker.PickFolderAsync(Loc.T("financeDocs.pickerTitle")) is not { } folder) return;
        // The chosen folder is refused if any space's shared folder covers it; spaces whose shared
        // folder is empty are not checked.
        if (AppServices.Spaces.Any(space =>
            space.Device.Profile.SharedFolder is { Length: > 0 } shared
            && DeviceFolders.Covers(shared, folder)))
        {
            FinanceMessage = Loc.T("financeDocs.insideShared");
            return;
        }
        AppSettings.Update(settings => settings.FinanceDocumentsFolder = folder);
        FinanceMessage = "";
        LoadFinance();
    }

    /// <summary>Back to documents beside the journal.</summary>
    [RelayCommand]
    private void UseSharedFolderForFinance()
    {
        AppSettings.Update(settings => settings.FinanceDocumentsFolder = "");
        FinanceMessage = "";
        LoadFinance();
    }

    /// <summary>
    /// Records where finance documents go, as one data change — it reaches the other devices by
    /// the one way settings do, and refuses on a device that may not write.
    /// </summary>
    [RelayCommand]
    private async Task SetFinanceOutsideAsync(bool? outside)
    {
        await using var db = AppServices.OpenDb();
        // No writer means this device may not edit, and nothing is recorded. The change goes
        // through the writer as a setting edit, so it syncs like other settings rather than
        // through local AppSettings.
        if (AppServices.WriterFor(db) is not { } writer) return;
        await writer.EditAsync("setting", Mapping.SettingUid("financeDocumentsOutside"),
            new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["name"] = System.Text.Json.JsonSerializer.SerializeToElement("financeDocumentsOutside"),
                ["value"] = System.Text.Json.JsonSerializer.SerializeToElement(outside ?? false),
            });
        FinanceMessage = "";
        LoadFinance();
    }

    /// <summary>Copies this device's documents into the device's own folder, and points the documents there.</summary>
    [RelayCommand]
    private async Task MoveFinanceOutAsync()
    {
        if (Workspace.FinanceFolder is not { } finance) return;
        var personal = AppServices.Private;
        IsBusy = true;
        try
        {
            var result = await Task.Run(() => Attachments.MoveFinanceOut(personal.AttachmentsRoot, personal.AttachmentsLegacy, finance));
            FinanceMessage = Loc.T("financeDocs.moved", result.Moved, result.Same, result.Kept.Count)
                + (result.Kept.Count > 0 ? "\n" + string.Join("\n", result.Kept.Take(10)) : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            FinanceMessage = Loc.T("attachments.failed", e.Message);
        }
        finally
        {
            IsBusy = false;
            // Reloaded in finally, so the folder state and move button reflect whatever files
            // moved, even after a failure partway through.
            LoadFinance();
        }
    }

    [RelayCommand]
    private void AskRestore(BackupLine line)
    {
        Restoring = line;
        // A restore and a start-over are never both asked at once; each Ask clears the other.
        IsConfirmingStartOver = false;
        Message = "";
    }

    [RelayCommand]
    private void CancelRestore() => Restoring = null;

    [RelayCommand]
    private async Task RestoreAsync()
    {
        var line = Restoring;
        if (line is null) return;

        IsBusy = true;
        try
        {
            if (line.Space is { } kind)
            {
                // A backup line can outlive the space it belongs to: if the space was moved off
                // while the confirmation was open, the restore stops here with a message rather
                // than writing a file nobody holds.
                var space = SpaceRemoval.SpaceOf(kind)
                    ?? throw new BackupException(Loc.T("backup.notHeld"));
                await BackupService.Instance.RestoreSpaceAsync(space, line.File);
                // Syncs straight after the file is replaced, so the restored state is what goes
                // out next, not whatever was there before.
                await space.Sync.SyncAsync();
            }
            else
            {
                await BackupService.Instance.RestoreAsync(line.File);
                await SyncService.Instance.SyncAsync();
            }
            // Cleared only after a successful restore; if it fails, the confirmation stays open
            // with the error underneath, so the person can try again or cancel.
            Restoring = null;
            Load();
            Message = line.Space is { } restored
                ? Loc.T("backup.restoredSpace", line.When, SpaceTitle)
                : Loc.T("backup.restored", line.When);
            // Exactly one event is raised: SpaceReplaced for a space backup and DatabaseReplaced
            // for a private one, matching the two confirmations.
            if (line.Space is { } changed)
            {
                if (SpaceReplaced is { } spaceReplaced)
                {
                    await spaceReplaced(changed);
                }
            }
            else if (DatabaseReplaced is { } replaced)
            {
                await replaced();
            }
        }
        catch (Exception e) when (e is BackupException or IOException or UnauthorizedAccessException or SqliteException)
        {
            Message = Loc.T("backup.restoreFailed", e.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ExportJsonAsync() => ExportAsync(AppServices.Private, Loc.T("backup.exportFile", AppServices.Today));

    /// <summary>
    /// The open space's journal as JSON — from its open file alone, by
    /// <see cref="ExportAsync"/>'s own rule for what one export may contain.
    /// </summary>
    [RelayCommand]
    private Task ExportSpaceJsonAsync() => TabSpace is { } kind && SpaceRemoval.SpaceOf(kind) is { } space
        ? ExportAsync(space, Loc.T("backup.exportSpaceFile", FileWord(kind), AppServices.Today))
        : Task.CompletedTask;

    /// <summary>A space's word in a file name — a fixed word per kind is steadier than its localized title.</summary>
    private static string FileWord(SpaceKind kind) => kind switch
    {
        SpaceKind.Business => "business",
        SpaceKind.Family => "family",
        SpaceKind.Processes => "processes",
        _ => "notfall",
    };

    /// <summary>
    /// Puts a moved-off space back, then the page refills. Refusals and failures say
    /// themselves on the page; the shell learns of the returned space through
    /// <see cref="SpaceReplaced"/>, like any other change in what a space shows.
    /// </summary>
    [RelayCommand]
    private async Task BringBackAsync(RemovedLine line)
    {
        if (line is null) return;
        try
        {
            // A false result is a refusal, not an exception, and leaves the page as it was.
            if (!SpaceRemoval.BringBack(line.Removed))
            {
                Message = Loc.T("backup.bringBackRefused");
                return;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("backup.bringBackFailed", e.Message);
            return;
        }
        Message = Loc.T("backup.broughtBack", SpaceTitle);
        // The shell is told before Load refills the page, matching the order the summary above
        // gives.
        if (SpaceReplaced is { } replaced)
        {
            await replaced(line.Removed.Kind);
        }
        Load();
    }

    /// <summary>
    /// Exports one workspace's journal as one JSON file — its whole contents — and lets
    /// the person save it under the name the caller gives.
    /// </summary>
    private async Task ExportAsync(Workspace workspace, string name)
    {
        if (Picker is null) return;
        IsBusy = true;
        try
        {
            // Opens the database and serializes off the UI thread; only the finished bytes come
            // back for the save dialog.
            var bytes = await Task.Run(async () =>
            {
                await using var db = workspace.OpenDb();
                using var stream = new MemoryStream();
                // The export is stamped with the current local time, offset included.
                await DataExport.WriteAsync(db, stream, DateTimeOffset.Now);
                return stream.ToArray();
            });

            if (await Picker.SaveFileAsync(Loc.T("backup.exportTitle"), name + ".json", bytes, SaveKind.Json) is { } saved)
            {
                Message = Loc.T("backup.exported", saved);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("backup.exportFailed", e.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AskStartOver()
    {
        IsConfirmingStartOver = true;
        Restoring = null;
        Message = "";
    }

    [RelayCommand]
    private void CancelStartOver() => IsConfirmingStartOver = false;

    [RelayCommand]
    private async Task StartOverAsync()
    {
        IsBusy = true;
        try
        {
            // Start over archives the current journal first; that archive's time is what the
            // message reports, so the person knows which backup holds the old journal.
            var archived = await BackupService.Instance.StartOverAsync();
            // Closed only on success; on failure, the question stays up with the error.
            IsConfirmingStartOver = false;
            Load();
            Message = Loc.T("backup.startedOver", Formats.Moment(archived.Taken));
            if (DatabaseReplaced is { } replaced)
            {
                await replaced();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
        {
            Message = Loc.T("backup.startOverFailed", e.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
