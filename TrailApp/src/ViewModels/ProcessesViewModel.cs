using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Plan;
using Trail.Engine.Processes;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Processes: open the programme as a tile map, add or edit one process.</summary>
public partial class ProcessesViewModel : ViewModelBase
{
    public ProcessesViewModel() : this(Services.LinkProbe.Shared) { }
    public ProcessesViewModel(Services.LinkProbe probe)
    {
        _probe = probe;
        Note = new NoteTextViewModel { Space = () => AppServices.Processes, MayEdit = () => CanEdit };
        Note.Saved += OnChanged;
        Import = new ProcessImportViewModel(probe);
        Import.Imported += async () => { OnChanged(); await LoadAsync(); };
    }
    private readonly LinkProbe _probe;
    private CancellationTokenSource? _checking;

    /// <summary>The Excel file has its own form: a path to pick and a target group. It brings its own
    /// progress and message, so the view can put those where they belong and pick the file with
    /// <see cref="Opener"/> the way everything else here does.</summary>
    public ProcessImportViewModel Import { get; }

    /// <summary>The spreadsheet import renders over the map, so the map is the stage that holds it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMapShown), nameof(IsTilesShown), nameof(IsStructureShown), nameof(ShowsQuickOnMap))]
    public partial bool IsImportOpen { get; set; }

    public bool IsMapShown => !IsImportOpen && !IsProcessOpen && !IsGroupOpen;

    /// <summary>A group's note. Text, not a screen, so it reads back onto the page it was written
    /// for. Owns a read-failure's letter by the same route processes and places do.</summary>
    public NoteTextViewModel Note { get; }

    /// <summary>The group whose page is open. Set, not a dialog: a group has no link, nothing to open
    /// or check, and its page holds the same four things either way. Mutually exclusive with the
    /// process page, and reachable from both the group head and the process page that breathes the
    /// group in and out.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGroupOpen), nameof(IsMapShown), nameof(IsTilesShown), nameof(IsStructureShown), nameof(ShowsQuickOnMap))]
    public partial ProcessGroupView? ShownGroup { get; set; }
    public bool IsGroupOpen => ShownGroup is not null;

    partial void OnShownGroupChanged(ProcessGroupView? value) => OnPropertyChanged(nameof(ShownGroupCount));

    /// <summary>How many processes the shown group holds, for the group page's number.</summary>
    public string ShownGroupCount => Loc.T("processes.group.count", ShownGroup?.Count ?? 0);

    /// <summary>Whether the open process's group can be opened from its page.</summary>
    public bool CanOpenProcessGroup => Opened is { } process && !IsEditing && _data.Groups.Any(g => g.Uid == process.Group);

    [RelayCommand]
    private void OpenGroup(ProcessGroupView group)
    {
        // The ungrouped row is not a real group and has no page; nothing opens while editing.
        if (!group.IsReal || IsEditing) return;
        if (Opened is not null) CloseProcess();
        ShowGroup(group);
    }

    [RelayCommand]
    private void OpenProcessGroup()
    {
        if (Opened is not { } process || IsEditing) return;
        CloseProcess();
        // Only a real group is shown; an ungrouped process closes its page and leaves the map.
        var group = Groups.FirstOrDefault(g => g.Uid == process.Group && g.IsReal);
        if (group is not null) ShowGroup(group);
    }

    [RelayCommand]
    private void OpenImport()
    {
        if (!CanEdit) return;
        CloseProcess();
        CloseGroup();
        IsImportOpen = true;
    }

    [RelayCommand] private void CloseImport() => IsImportOpen = false;

    [ObservableProperty]
    public partial bool IsEmpty { get; set; } = true;
    /// <summary>
    /// Whether the current user may change the programme. The list and the processes are open to
    /// everyone with access to the place; the buttons that change it are not. Asked of the holding
    /// once and told to everything that enforces.
    /// </summary>
    [ObservableProperty]
    public partial bool CanEdit { get; set; }

    partial void OnCanEditChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartEditing));
        // Losing edit rights mid-edit leaves editing at once, closing any open sheet.
        if (!value && IsEditing) Done();
    }

    /// <summary>The process whose page is open, or nothing.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProcessOpen), nameof(IsMapShown), nameof(IsTilesShown), nameof(IsStructureShown), nameof(ShowsQuickOnMap), nameof(ShowsQuickOnProcess), nameof(CanOpenProcessGroup))]
    public partial ProcessItem? Opened { get; set; }
    public bool IsProcessOpen => Opened is not null;

    /// <summary>The title of the open process's group.</summary>
    [ObservableProperty] public partial string OpenedGroup { get; set; } = "";

    /// <summary>Raised when the programme or a note has been changed here.</summary>
    public event Action? Changed;
    protected void OnChanged() => Changed?.Invoke();

    /// <summary>Reads the programme of the open space, or clears the page when there is none.</summary>
    public async Task LoadAsync()
    {
        OnPropertyChanged(nameof(CanExport));
        var space = AppServices.Processes;
        // No open space: everything is cleared and editing is refused.
        if (space is null)
        {
            FillQuick(ProcessData.Empty);
            FillLabels(ProcessData.Empty);
            CloseGroup();
            Groups.Clear();
            IsEmpty = true;
            CanEdit = false;
            return;
        }

        CanEdit = space.CanEdit && Licences.MayWrite(Module.Processes);
        ProcessData data;
        await using (var db = space.OpenDb())
            data = await ProcessStore.ReadAsync(db);
        _data = data;
        Fill(data);
        // The open page is redrawn from the new data, or closed when its process is gone.
        if (Opened is { } open)
        {
            var kept = data.Processes.FirstOrDefault(p => p.Uid == open.Uid);
            // Show also replaces the group page, so this runs before the group page is restored
            // below.
            if (kept is not null) Show(kept);
            else if (Opened is not null) CloseProcess();
        }
        // The group page reads off what was just filled, and closes when the group is gone.
        if (ShownGroup is { } shown)
        {
            var kept = Groups.FirstOrDefault(g => g.Uid == shown.Uid && g.IsReal);
            if (kept is not null) ShowGroup(kept);
            else if (ShownGroup is not null) CloseGroup();
        }
    }

    /// <summary>The map's groups, each with its process tiles.</summary>
    public ObservableCollection<ProcessGroupView> Groups { get; } = new();
    private ProcessData _data = ProcessData.Empty;

    /// <summary>What is still being read of the open page's note. It starts complete; each page that
    /// opens replaces it.</summary>
    public Task NoteLoading { get; private set; } = Task.CompletedTask;

    /// <summary>The group page. Set, not a dialog; the note is written where it reads back. The state
    /// of the group and what has changed in it are read here, from the fill.</summary>
    private void ShowGroup(ProcessGroupView group)
    {
        ShownGroup = group;
        // Each page that opens replaces the note load; a failure is logged there, never thrown to
        // the waiter.
        NoteLoading = LoadNoteAsync(group.Uid, Loc.T("processes.note.group", group.Title));
    }

    [RelayCommand] private void CloseGroup() { ShownGroup = null; Note.Clear(); }

    /// <summary>The group's note, written for the page. A failure reaches the letter; the caller
    /// awaits <see cref="NoteLoading"/> first, so the waiter sees the outcome rather than a task
    /// that no one has observed the failure of.</summary>
    private async System.Threading.Tasks.Task LoadNoteAsync(Guid record, string title)
    {
        // Any failure is logged here, so the task kept in NoteLoading always completes without
        // error.
        try { await Note.LoadAsync(NoteText.AboutRecord(record), "", title); }
        catch (Exception e) { Problems.Log(e); }
    }
    public ObservableCollection<StepColumn> Steps { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WideColumns), nameof(RegularColumns), nameof(StepColumns))]
    public partial int StepCount { get; set; } = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MapWideColumns))]
    public partial int MapColumns { get; set; } = 1;

    /// <summary>The side tile and step row share the space with, and with the rest of the title,
    /// so they show up to five; a process with more still shows them all, the list barred
    /// downwards.</summary>
    public int WideColumns => Math.Clamp(StepCount, 1, 5);

    /// <summary>In the flow the address field and the step row share the line, so only two widths
    /// fit there.</summary>
    public int RegularColumns => Math.Clamp(StepCount, 1, 2);
    public int StepColumns => Math.Max(1, StepCount);

    /// <summary>The map's side tile is held beside every row and beside the file note, so it wants
    /// what the rest of the line has; three fit, the space scrolling.</summary>
    public int MapWideColumns => Math.Clamp(MapColumns, 1, 3);

    /// <summary>The check of the open process's links, awaited by whatever looks again.</summary>
    public Task Checking { get; private set; } = Task.CompletedTask;

    /// <summary>Every group and the processes in it, in the order the book holds them; the empty
    /// rows get what there is to drag them onto. An ungrouped process carries the zero pattern.</summary>
    public ObservableCollection<EditGroupRow> Structure { get; } = new();

    /// <summary>How many links of the open process are greyed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GreyedText), nameof(HasGreyed))]
    public partial int Greyed { get; set; }

    public bool HasGreyed => Greyed > 0;
    public string GreyedText => Loc.T("processes.greyed", Greyed);

    /// <summary>The link whose reason is shown, because it could not be opened; cleared whenever the
    /// page is given back and whenever another opens.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsExplaining))]
    public partial LinkItem? Explained { get; set; }

    public bool IsExplaining => Explained is not null;

    /// <summary>Opens the places a link names; the app's own picker unless another is set.</summary>
    public IFolderPicker? Opener
    {
        get => _opener ?? AppServices.Picker;
        set => _opener = value;
    }
    private IFolderPicker? _opener;

    /// <summary>Where folder and file links are handed to an app of this device instead of opened.</summary>
    public IAppTargets? AppTargets { get; set; }

    /// <summary>Where folder and file links are browsed when one is picked.</summary>
    public FolderBrowser Browser { get; set; } = FolderBrowser.Shared;

    /// <summary>One rendering of a link, for both openings the page has: a step's own and the quick
    /// links. The place's base is folded in when the link names one.</summary>
    internal LinkItem ItemOf(ProcessLink link, IReadOnlyDictionary<Guid, StoragePlace> places, IReadOnlyDictionary<Guid, string> own)
    {
        var place = link.Place is { } p ? places.GetValueOrDefault(p) : null;
        if (link.IsApp)
        {
            // An app link never names a place; it reaches only when it parses, maps to a module
            // and this device can open it.
            var to = AppLink.Parse(link.Url.Trim());
            var module = to is not null ? TrailApp.ViewModels.AppTargets.ModuleOf(to) : null;
            var nav = module is { } m ? NavItem.Of(m) : null;
            return new LinkItem(link, null, link.Url)
            {
                AppModule = module,
                AppIcon = nav?.Icon,
                AppAccent = nav?.Accent,
                Reach = to is not null && module is not null && (AppTargets?.Has(to) ?? false)
                    ? LinkReach.Ok
                    : LinkReach.NotHere,
            };
        }
        // File and folder links with a place join the place's folder on this device with the
        // link's path; when the folder is unknown or empty the target is null. Web links and links
        // without a place keep their URL.
        var target = !link.IsWeb && place is not null ? ProcessRules.FolderOf(place, own) is { } f && f.Length > 0 ? ProcessRules.Join(f, link.Path, System.IO.Path.DirectorySeparatorChar) : null : link.Url;
        return new LinkItem(link, place, target);
    }

    /// <summary>
    /// Opens a link into this app in this app instead of degrading it. A link that cannot be opened
    /// here is marked as not reachable on this device.
    /// </summary>
    private async Task<bool> OpenInAppAsync(LinkItem item)
    {
        // An app link that does not parse, or no app targets set, is marked not reachable here
        // without trying.
        if (AppLink.Parse(item.Link.Url.Trim()) is not { } to || AppTargets is not { } targets)
            { item.Reach = LinkReach.NotHere; return false; }
        if (await targets.OpenAsync(to)) return true;
        item.Reach = LinkReach.NotHere;
        return false;
    }

    [RelayCommand]
    private void OpenProcess(ProcessTile tile)
    {
        var process = _data.Processes.FirstOrDefault(p => p.Uid == tile.Uid);
        if (process is not null) Show(process);
    }

    /// <summary>The process page: entered from a tile or any of its steps, shown instead of the map.
    /// Its steps' links are checked just as the map's were; the map is checked again when the page
    /// closes.</summary>
    private void Show(ProcessItem process)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Cancels the check still running for the previous page, so its late results do not paint
        // reach onto items of this new page.
        _checking?.Cancel();
        Explained = null;
        var places = _data.Places.ToDictionary(p => p.Uid);
        var own = PlacesViewModel.OwnFolders();
        var view = ProcessRules.View(_data, process, IsEditing);

        Steps.Clear();
        var number = 0;
        foreach (var step in view.Steps)
            Steps.Add(new StepColumn(++number, step.Step.Title,
                Inputs: [.. step.Inputs.Select(link => ItemOf(link, places, own))],
                Outputs: [.. step.Outputs.Select(link => ItemOf(link, places, own))])
            {
                Uid = step.Step.Uid,
                HeldInputs = _data.Links.Count(l => l.Step == step.Step.Uid && l.Side == LinkSide.Input),
                HeldOutputs = _data.Links.Count(l => l.Step == step.Step.Uid && l.Side == LinkSide.Output),
                MaxInputs = process.MaxInputs,
                MaxOutputs = process.MaxOutputs,
            });
        // Never below one: the column counts derived from it clamp from one, and an empty process
        // still lays out one column.
        StepCount = Math.Max(1, Steps.Count);
        OpenedGroup = _data.Groups.FirstOrDefault(g => g.Uid == process.Group)?.Title ?? Loc.T("processes.ungrouped");
        // A process page and a group page are never open together.
        ShownGroup = null;
        Opened = process;
        NoteLoading = LoadNoteAsync(process.Uid, Loc.T("processes.note.process", process.Title));
        // App links are greyed before any check runs, so they are counted now; file and folder
        // links add to the count as their checks report.
        Greyed = Steps.SelectMany(s => s.Inputs.Concat(s.Outputs)).Count(i => i.IsApp && i.IsGreyed);
        Remember(process.Uid);

        // The page is shown first; its links are checked afterwards.
        var shown = (int)watch.ElapsedMilliseconds;
        // A fresh source per page; the previous one was cancelled above, and the field is what
        // CloseProcess and the next Show cancel.
        var cancel = new CancellationTokenSource();
        _checking = cancel;
        Checking = CheckAsync(process, places, own, shown, watch, cancel.Token);
    }

    private async Task CheckAsync(ProcessItem process, Dictionary<Guid, StoragePlace> places, Dictionary<Guid, string> own, int shown, System.Diagnostics.Stopwatch watch, CancellationToken cancel)
    {
        // Items keyed by link uid; a reported check for a link no longer on the page finds nothing
        // and is dropped.
        var items = Steps.SelectMany(s => s.Inputs.Concat(s.Outputs)).ToDictionary(i => i.Link.Uid);
        try
        {
            await _probe.CheckLinksAsync([.. items.Values.Select(i => i.Link)], places, place => ProcessRules.FolderOf(place, own), check =>
            {
                // A cancelled check may still report; once another page has opened, its answers
                // must not touch the new items or the count.
                if (cancel.IsCancellationRequested) return;
                if (!items.TryGetValue(check.Link, out var item)) return;
                item.Reach = check.Reach;
                // Reports can arrive from more than one thread; the lock keeps the greyed count
                // from losing increments.
                if (item.IsGreyed) lock (Steps) Greyed++;
            }, cancel);
            // The timing is only recorded for a check that ran to its end, so a page left early
            // does not skew the measure.
            if (!cancel.IsCancellationRequested)
                _probe.Measure(process.Title, "opened", (int)watch.ElapsedMilliseconds, shown, Greyed);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Problems.Log(e); }
    }

    [RelayCommand]
    private void CloseProcess()
    {
        ShutSheets();
        _checking?.Cancel();
        Opened = null;
        Note.Clear();
        Explained = null;
        Steps.Clear(); Greyed = 0;
        Fill(_data);
    }

    [RelayCommand]
    private async Task OpenLinkAsync(LinkItem item)
    {
        if (IsEditing) { EditLink(item); return; }
        // A greyed link or one with no target is not tried; its reason is shown instead.
        if (item.IsGreyed || item.Target is null)
        {
            Explained = item;
            return;
        }
        if (item.IsApp)
        {
            if (await OpenInAppAsync(item)) return;
            // The app link was not greyed before but failed now, so it joins the greyed count.
            Greyed++;
            Explained = item;
            return;
        }
        var picker = Opener;
        if (picker is null) return;
        var opened = item.IsWeb
            ? Uri.TryCreate(item.Target, UriKind.Absolute, out var uri) && await picker.OpenUriAsync(uri)
            : item.IsFolder ? await picker.OpenFolderAsync(item.Target)
            : await picker.OpenFileAsync(item.Target);
        if (opened) return;
        // A link that was shown clean but would not open is named here, without painting the whole
        // programme out.
        if (item.IsWeb) return;
        item.Reach = await WhyNotOpenedAsync(item);
        if (item.IsGreyed) Greyed++;
        Explained = item;
    }

    /// <summary>
    /// Why a link that was shown clean could not be opened: the target is gone, or it is only on
    /// the cloud and has to come first. Checked here, one at a time, because the programme showed it
    /// at once and the work over every folder was for that.
    /// </summary>
    internal async Task<LinkReach> WhyNotOpenedAsync(LinkItem item)
    {
        var target = item.Target;
        if (target is null) return LinkReach.Missing;
        // A cloud-only target is asked to be fetched and shown as downloading rather than as
        // missing.
        if (LinkProbe.InCloudOnly(target))
        {
            Services.Platform.Folders?.Fetch(target);
            return LinkReach.Downloading;
        }
        // A target that exists but still would not open is put back to unchecked rather than
        // called missing.
        return await _probe.ThereAsync(target) is true ? LinkReach.Unknown : LinkReach.Missing;
    }

    /// <summary>Closes the explanation without opening anything; the table beneath is untouched.</summary>
    [RelayCommand] private void CloseReason() => Explained = null;

    /// <summary>
    /// Names the most recently consulted place anew and checks again.
    /// </summary>
    [RelayCommand]
    private async Task CheckAgainAsync()
    {
        // Taken before Show, which clears Explained; the same link is looked up again by uid among
        // the freshly built items.
        var explained = Explained;
        if (explained?.Place is { } place)
            _probe.Forget(place.Uid, ProcessRules.FolderOf(place, PlacesViewModel.OwnFolders()));
        if (Opened is { } process)
            { Show(process); await Checking; }
        var item = Steps.SelectMany(s => s.Inputs.Concat(s.Outputs)).FirstOrDefault(i => i.Link.Uid == explained?.Link.Uid);
        // The explanation stays only if the link is still greyed after the new check; otherwise it
        // closes.
        Explained = item is { IsGreyed: true } ? item : null;
    }

    /// <summary>Remembers which process was opened so the next start can offer going straight in.</summary>
    private static void Remember(Guid process)
    {
        // The settings are written only when the remembered process actually changes.
        if (AppSettings.Load().LastProcess == process.ToString()) return;
        AppSettings.Update(s => s.LastProcess = process.ToString());
    }

    private void Fill(ProcessData data)
    {
        // Hidden processes are left off the tile map but kept in the editing structure.
        var map = ProcessRules.Map(data, withHidden: false);
        var steps = data.Steps.GroupBy(s => s.Process).ToDictionary(g => g.Key, g => g.Select(s => s.Uid).ToHashSet());
        var last = AppSettings.Load().LastProcess;
        Groups.Clear();
        foreach (var group in map.Groups)
            Groups.Add(new ProcessGroupView(group.Group.Uid, group.Group.Title, [.. group.Processes.Select(p =>
            {
                var own = steps.GetValueOrDefault(p.Uid) ?? new HashSet<Guid>();
                // A tile counts only links that are not hidden and belong to that process's own
                // steps.
                return new ProcessTile(p.Uid, p.Title, own.Count, data.Links.Count(l => !l.Hidden && own.Contains(l.Step))) with { IsLast = p.Uid.ToString() == last };
            })]));
        // Ungrouped processes get a trailing group with the empty uid, only when there are any.
        if (map.Ungrouped.Count > 0)
            Groups.Add(new ProcessGroupView(Guid.Empty, Loc.T("processes.ungrouped"), [.. map.Ungrouped.Select(p =>
            {
                var own = steps.GetValueOrDefault(p.Uid) ?? new HashSet<Guid>();
                return new ProcessTile(p.Uid, p.Title, own.Count, data.Links.Count(l => !l.Hidden && own.Contains(l.Step))) with { IsLast = p.Uid.ToString() == last };
            })]));

        // At least one column, even with no groups.
        MapColumns = Math.Max(1, Groups.Count);
        IsEmpty = data.Processes.Count == 0;
        FillStructure(data);
        FillQuick(data);
        FillLabels(data);
    }

    /// <summary>Whether the programme is being changed. Open only to those who may; the screen is
    /// the same, with the buttons that change it and nothing else.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTilesShown), nameof(IsStructureShown), nameof(CanStartEditing), nameof(ShowsQuickOnMap), nameof(ShowsQuickOnProcess), nameof(CanOpenProcessGroup), nameof(CanExport))]
    public partial bool IsEditing { get; set; }

    public bool IsTilesShown => IsMapShown && !IsEditing;
    public bool IsStructureShown => IsMapShown && IsEditing;
    public bool CanStartEditing => CanEdit && !IsEditing;

    /// <summary>What went wrong with the last change made from the map.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string Message { get; set; } = "";
    public bool HasMessage => Message.Length > 0;

    /// <summary>Starts changing the programme; an open page is redrawn for editing.</summary>
    [RelayCommand]
    private void Edit()
    {
        if (!CanEdit) return;
        Message = "";
        IsEditing = true;
        // What is shown in edit mode carries each step's links to hand on; the page redraws as its own
        // shows whether it is changing.
        if (Opened is { } process) Show(process);
    }

    /// <summary>Leaves changing and shows the map as it now stands.</summary>
    [RelayCommand]
    private void Done()
    {
        // Open sheets are shut without asking, discarding whatever is typed in them.
        ShutSheets();
        Message = "";
        IsEditing = false;
        if (Opened is { } process) Show(process);
    }

    /// <summary>
    /// The first open sheet in this order; at most one is expected open, and any open sheet counts
    /// as unsaved.
    /// </summary>
    private object? OpenSheet => (object?)GroupSheet ?? (object?)ProcessSheet ?? (object?)StepsSheet ?? LinkSheet;

    public UnsavedChanges Unsaved => _unsaved ??= new(() => OpenSheet, ShutSheets);
    private UnsavedChanges? _unsaved;

    private void SheetChanged()
    {
        if (OpenSheet is null) Unsaved.Closed(); else Unsaved.Opened();
    }

    [RelayCommand]
    private void CloseSheets() => Unsaved.Leave();

    private void ShutSheets()
    {
        GroupSheet = null;
        ProcessSheet = null;
        StepsSheet = null;
        LinkSheet = null;
    }

    /// <summary>One card per group, in the order the book holds them, with its empty rows after them;
    /// an ungrouped process is put back with the empty pattern.</summary>
    private void FillStructure(ProcessData data)
    {
        var map = ProcessRules.Map(data, withHidden: true);
        var steps = data.Steps.GroupBy(s => s.Process).ToDictionary(g => g.Key, g => g.Count());
        IReadOnlyList<EditProcessRow> Rows(IReadOnlyList<ProcessItem> processes) => processes.Select((p, i) =>
            new EditProcessRow(p.Uid, p.Title, steps.GetValueOrDefault(p.Uid), p.Hidden, i == 0, i == processes.Count - 1)).ToList();

        Structure.Clear();
        for (var g = 0; g < map.Groups.Count; g++)
            Structure.Add(new EditGroupRow(map.Groups[g].Group.Uid, map.Groups[g].Group.Title, Rows(map.Groups[g].Processes), g == 0, g == map.Groups.Count - 1));
        if (map.Ungrouped.Count > 0)
            Structure.Add(new EditGroupRow(Guid.Empty, Loc.T("processes.ungrouped"), Rows(map.Ungrouped), IsFirst: true, IsLast: true));
    }

    private async Task<bool> ChangeAsync(Func<ProcessEditor, Task> change, Action<string> say)
    {
        // Refused without edit rights or without an open space; a refused change reports false and
        // shows no message.
        if (!CanEdit || Editor is not { } editor) return false;
        // The sheet's earlier message is cleared before trying again.
        say("");
        try { await change(editor); }
        catch (ProcessEditException e) { say(e.Message); return false; }
        catch (Exception e) when (Problems.FolderAway(e) || PlacesViewModel.IsFolderTrouble(e))
            { Services.Problems.Log(e); say(Loc.T("error.FolderAway")); return false; }
        // Only a change that succeeded raises Changed and rereads, so the map, page and sheets
        // show the stored state.
        OnChanged();
        await LoadAsync();
        return true;
    }

    public ProcessEditor? Editor
    {
        // A set editor wins; otherwise a new one is made for the open space each time.
        get => _editor
               ?? (AppServices.Processes is { } space ? new ProcessEditor(space) : null);
        set => _editor = value;
    }
    private ProcessEditor? _editor;

    /// <summary>The suggestion of a new process's steps, read from the shipped text, one step per
    /// entry.</summary>
    public static IReadOnlyList<string> DefaultSteps =>
        Loc.T("processes.defaultSteps").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGroupSheetOpen))]
    public partial GroupSheetViewModel? GroupSheet { get; set; }
    public bool IsGroupSheetOpen => GroupSheet is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProcessSheetOpen))]
    public partial ProcessSheetViewModel? ProcessSheet { get; set; }
    public bool IsProcessSheetOpen => ProcessSheet is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStepsSheetOpen))]
    public partial StepsSheetViewModel? StepsSheet { get; set; }
    public bool IsStepsSheetOpen => StepsSheet is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLinkSheetOpen))]
    public partial LinkSheetViewModel? LinkSheet { get; set; }
    public bool IsLinkSheetOpen => LinkSheet is not null;

    partial void OnGroupSheetChanged(GroupSheetViewModel? value) => SheetChanged();
    partial void OnProcessSheetChanged(ProcessSheetViewModel? value) => SheetChanged();
    partial void OnStepsSheetChanged(StepsSheetViewModel? value) => SheetChanged();
    partial void OnLinkSheetChanged(LinkSheetViewModel? value) => SheetChanged();

    private static GroupTemplate Defaults => new(DefaultSteps, ProcessRules.DefaultLimit, ProcessRules.DefaultLimit);

    [RelayCommand]
    private void NewGroup() => GroupSheet = new(null, Array.Empty<TemplateSource>(), Defaults);

    [RelayCommand]
    private void EditGroup(EditGroupRow row)
    {
        var group = _data.Groups.FirstOrDefault(g => g.Uid == row.Uid);
        if (group is null) return;
        // The group's own processes, in the order the map shows them, offered as templates.
        var showing = ProcessRules.Map(_data, withHidden: true);
        var sources = showing.Groups.Where(g => g.Group.Uid == group.Uid).SelectMany(g => g.Processes)
            .Select(p => new TemplateSource(p.Title, ProcessRules.TemplateOf(_data, p))).ToList();
        GroupSheet = new(group, sources, Defaults);
    }

    [RelayCommand]
    private async Task SaveGroupAsync()
    {
        if (GroupSheet is not { } sheet) return;
        // Read before the await, so what is saved is what the form held when Save was pressed.
        var (title, template) = (sheet.FormTitle, sheet.Template);
        if (await ChangeAsync(async e =>
        {
            if (sheet.Group is not { } group) await e.AddGroupAsync(title, template);
            else
            {
                // Renames only when the trimmed title differs; the template is set either way.
                if (title.Trim() != group.Title) await e.RenameGroupAsync(group.Uid, title);
                await e.SetGroupTemplateAsync(group.Uid, template);
            }
        }, m => sheet.Message = m))
            GroupSheet = null;
    }

    [RelayCommand]
    private async Task RemoveGroupAsync()
    {
        if (GroupSheet is not { Group: { } group } sheet) return;
        if (await ChangeAsync(e => e.RemoveGroupAsync(group.Uid), m => sheet.Message = m))
            GroupSheet = null;
    }

    [RelayCommand] private Task MoveGroupUpAsync(EditGroupRow row) => ChangeAsync(e => e.MoveGroupAsync(row.Uid, -1), m => Message = m);
    [RelayCommand] private Task MoveGroupDownAsync(EditGroupRow row) => ChangeAsync(e => e.MoveGroupAsync(row.Uid, +1), m => Message = m);

    private IReadOnlyList<ProcessGroup> OrderedGroups => _data.Groups.OrderBy(g => g.Order).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    [RelayCommand]
    private void NewProcess(EditGroupRow row)
    {
        if (OrderedGroups.Count == 0) return;
        ProcessSheet = new(null, OrderedGroups, row.Uid, steps: 0, links: 0, DefaultSteps);
    }

    [RelayCommand]
    private void EditProcess(EditProcessRow row)
    {
        var process = _data.Processes.FirstOrDefault(p => p.Uid == row.Uid);
        if (process is not null) OpenProcessSheet(process);
    }

    /// <summary>Opens the sheet for the process whose page is open, where its title and such are
    /// changed.</summary>
    [RelayCommand]
    private void EditOpenedProcess()
    {
        if (Opened is { } process) OpenProcessSheet(process);
    }

    private void OpenProcessSheet(ProcessItem process)
    {
        var removal = ProcessRules.Removal(_data, process.Uid);
        ProcessSheet = new(process, OrderedGroups, process.Group, removal.Steps.Count, removal.Links.Count);
    }

    [RelayCommand]
    private async Task SaveProcessAsync()
    {
        if (ProcessSheet is not { } sheet) return;
        var (title, group, hidden) = (sheet.FormTitle, sheet.Group, sheet.Hidden);
        // A process must belong to a group; the empty uid stands for ungrouped and is refused.
        if (group == Guid.Empty) { sheet.Message = Loc.T("processes.edit.needsGroup"); return; }
        if (await ChangeAsync(e => sheet.Process is not { } p ? e.AddProcessAsync(group, title, DefaultSteps)
            : e.EditProcessAsync(p.Uid, title, group, hidden), m => sheet.Message = m))
            ProcessSheet = null;
    }

    [RelayCommand]
    private async Task RemoveProcessAsync()
    {
        if (ProcessSheet is not { Process: { } process } sheet) return;
        // First press only asks; the second removes.
        if (!sheet.IsConfirmingRemove) { sheet.IsConfirmingRemove = true; return; }
        if (await ChangeAsync(e => e.RemoveProcessAsync(process.Uid), m => sheet.Message = m))
            ProcessSheet = null;
    }

    [RelayCommand] private Task MoveProcessUpAsync(EditProcessRow row) => ChangeAsync(e => e.MoveProcessAsync(row.Uid, -1), m => Message = m);
    [RelayCommand] private Task MoveProcessDownAsync(EditProcessRow row) => ChangeAsync(e => e.MoveProcessAsync(row.Uid, +1), m => Message = m);

    [RelayCommand]
    private void OpenSteps()
    {
        if (Opened is not { } process) return;
        // The process's steps in their order, each with how many links it holds.
        var steps = _data.Steps.Where(s => s.Process == process.Uid).OrderBy(s => s.Order).ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => (s, links: ProcessRules.LinksOf(_data, s.Uid).Count));
        StepsSheet = new(process, steps);
    }

    [RelayCommand]
    private async Task SaveStepsAsync()
    {
        if (StepsSheet is not { } sheet || Opened is not { } process) return;
        var (inputs, outputs) = (sheet.Inputs, sheet.Outputs);

        // Asking once, the first time the count would remove anything; an answered ask saves.
        if (sheet.RemovedLinks > 0 && !sheet.IsConfirmingRemove)
        {
            sheet.RemoveText = Loc.T("processes.steps.removeAsk", sheet.RemovedLinks);
            sheet.IsConfirmingRemove = true;
            return;
        }
        var drafts = sheet.Drafts;
        if (await ChangeAsync(e => e.SaveStepsAsync(process.Uid, drafts, inputs, outputs), m => sheet.Message = m))
            StepsSheet = null;
        else sheet.IsConfirmingRemove = false;
    }

    // A column's own link row opens the chooser aimed at that column; refusing at the cap is left to
    // the dialog, which reports it in its own words.
    [RelayCommand] private void AddInput(StepColumn step) => OpenLinkSheet(step, LinkSide.Input);
    [RelayCommand] private void AddOutput(StepColumn step) => OpenLinkSheet(step, LinkSide.Output);

    /// <summary>Opening a link for editing is asked of its holding here rather than of the item, which
    /// does not know where it stands.</summary>
    private void EditLink(LinkItem item)
    {
        if (Steps.FirstOrDefault(s => s.Inputs.Contains(item) || s.Outputs.Contains(item)) is { } step)
            OpenLinkSheet(step, item.Link.Side, editing: item);
    }

    private void OpenLinkSheet(StepColumn step, LinkSide side, LinkItem? editing = null)
    {
        if (!CanEdit) return;
        var held = side == LinkSide.Input ? step.HeldInputs : step.HeldOutputs;
        var max = side == LinkSide.Input ? step.MaxInputs : step.MaxOutputs;
        // A new link is refused at the cap; editing an existing one is allowed even when full.
        if (editing is null && held >= max) return;
        LinkSheet = new(Browser, _data, PlacesViewModel.OwnFolders(), step, side, editing, held, max, AppTargets);
    }

    [RelayCommand]
    private async Task SaveLinkAsync()
    {
        if (LinkSheet is not { } sheet) return;
        var draft = sheet.Draft;
        // A sheet with no step is a quick link; one with Editing set changes a link, otherwise one
        // is added.
        if (await ChangeAsync(e => sheet.Editing is not null
                ? sheet.Step is null ? e.EditQuickLinkAsync(sheet.Editing.Link.Uid, draft) : e.EditLinkAsync(sheet.Editing.Link.Uid, draft)
                : sheet.Step is null ? e.AddQuickLinkAsync(draft) : e.AddLinkAsync(sheet.Step.Uid, sheet.Side, draft), m => sheet.Message = m))
        {
            // A link named a place, and a path under it is this device's claim of the cloud until it is
            // asked. The sheet knows no space, so the forgetting happens here, where one is.
            if (draft.Place is { } place && _data.Places.FirstOrDefault(p => p.Uid == place) is { } stored)
                _probe.Forget(place, ProcessRules.FolderOf(stored, PlacesViewModel.OwnFolders()));
            LinkSheet = null;
        }
    }

    [RelayCommand]
    private async Task RemoveLinkAsync()
    {
        if (LinkSheet is not { Editing: { } item } sheet) return;
        if (!sheet.IsConfirmingRemove) { sheet.IsConfirmingRemove = true; return; }
        if (await ChangeAsync(e => !sheet.IsQuick ? e.RemoveLinkAsync(item.Link.Uid) : e.RemoveQuickLinkAsync(item.Link.Uid), m => sheet.Message = m))
            LinkSheet = null;
    }

    [RelayCommand]
    private async Task MoveLinkUpAsync()
    {
        if (LinkSheet is not { Editing: { } item } sheet) return;
        if (!(sheet.IsQuick ? await ChangeAsync(e => e.MoveQuickLinkAsync(item.Link.Uid, -1), m => sheet.Message = m)
                : await ChangeAsync(e => e.MoveLinkAsync(item.Link.Uid, -1), m => sheet.Message = m))) return;
        LinkSheet = null;
    }

    [RelayCommand]
    private async Task MoveLinkDownAsync()
    {
        if (LinkSheet is not { Editing: { } item } sheet) return;
        if (!(sheet.IsQuick ? await ChangeAsync(e => e.MoveQuickLinkAsync(item.Link.Uid, +1), m => sheet.Message = m)
                : await ChangeAsync(e => e.MoveLinkAsync(item.Link.Uid, +1), m => sheet.Message = m))) return;
        LinkSheet = null;
    }

    /// <summary>Reports back from the export: where the workbook went and what it holds; blank while
    /// one runs and after a cancel.</summary>
    [ObservableProperty] public partial string ExportMessage { get; set; } = "";

    /// <summary>Open whenever a space is open and the programme is not being changed.</summary>
    public bool CanExport => AppServices.Processes is not null && !IsEditing;

    /// <summary>Writes every process, with its notes, to a workbook and saves it where the user
    /// picks. German units when the interface is German.</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        ExportMessage = "";
        // Nothing happens with no space or no picker; the message is already blank.
        if (AppServices.Processes is not { } space || Opener is not { } picker) return;
        try
        {
            // Read and render off the page: the note read parses every event on the page and the workbook writer
            // assembles the whole workbook, both long stretches of CPU with no reason to stand inside the render.
            (BookExport export, byte[] bytes) = await Task.Run(async () =>
            {
                await using var db = space.OpenDb();
                var data = await ProcessStore.ReadAsync(db);
                var e = ProcessWorkbook.From(data, await ProcessImportViewModel.NotesAsync(db, data));
                // German units follow the interface language, not the system.
                return (e, ProcessWorkbook.Write(e.Book, germanUnits: Loc.Culture.TwoLetterISOLanguageName == "de"));
            });
            var file = await picker.SaveFileAsync(Loc.T("processes.export.title"), Loc.T("processes.export.file"), bytes, SaveKind.Xlsx);
            // A cancelled save dialog leaves the message blank.
            if (file is null) return;
            // Empty parts are dropped, so only the counts that apply are joined into the message.
            ExportMessage = string.Join(' ', new[]
            {
                Loc.T("processes.export.done", file, export.Book.Groups.Count, export.Book.ProcessCount, export.Book.Links.Count()),
                export.Ungrouped > 0 ? Loc.T("processes.export.ungrouped", export.Ungrouped) : "",
                export.NotesTooLong > 0 ? Loc.T("processes.export.notesTooLong", export.NotesTooLong) : "",
            }.Where(m => m.Length > 0));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        { Problems.Log(e); ExportMessage = Loc.T("processes.export.failed", e.Message); }
    }

    /// <summary>The saved names, which the editing screen offers again afterwards and which back
    /// "process" pieces of text wherever a process is spoken of.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProcessRow), nameof(InputRow), nameof(OutputRow), nameof(InputLabel), nameof(OutputLabel))]
    public partial ProcessLabels Labels { get; set; } = ProcessLabels.Default;

    /// <summary>The caption over the process tiles: its own when named, the fixed word otherwise.</summary>
    public string ProcessRow => Caption(Labels.Process, Loc.T("processes.row"));
    public string InputRow => Caption(Labels.Input, Loc.T("processes.inputRow"));
    public string OutputRow => Caption(Labels.Output, Loc.T("processes.outputRow"));

    /// <summary>What the column heads and the dialogs call the two sides, on the page and in the
    /// editing screen alike.</summary>
    public string InputLabel => Labels.Input.Length > 0 ? Labels.Input : Loc.T("processes.input");
    public string OutputLabel => Labels.Output.Length > 0 ? Labels.Output : Loc.T("processes.output");

    /// <summary>What is typed into the name boxes: the current name, so the form is filled to be kept.</summary>
    [ObservableProperty] public partial string LabelProcess { get; set; } = "";
    [ObservableProperty] public partial string LabelInput { get; set; } = "";
    [ObservableProperty] public partial string LabelOutput { get; set; } = "";
    public string ProcessHint => Loc.T("processes.row");
    public string InputHint => Loc.T("processes.input");
    public string OutputHint => Loc.T("processes.output");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLabelsMessage))]
    public partial string LabelsMessage { get; set; } = "";
    public bool HasLabelsMessage => LabelsMessage.Length > 0;

    [RelayCommand] private Task SaveLabelsAsync() =>
        ChangeAsync(e => e.SaveLabelsAsync(ProcessLabels.Of(LabelProcess, LabelInput, LabelOutput)), m => LabelsMessage = m);

    [RelayCommand]
    private void ResetLabels()
    {
        LabelProcess = LabelInput = LabelOutput = "";
    }

    /// <summary>
    /// A named label is shown in upper case in the interface culture; an empty one falls back to
    /// the fixed word.
    /// </summary>
    private static string Caption(string own, string fallback) => own.Length > 0 ? own.ToUpper(Loc.Culture) : fallback;

    private void FillLabels(ProcessData data)
    {
        Labels = data.Labels;
        (LabelProcess, LabelInput, LabelOutput) = (data.Labels.Process, data.Labels.Input, data.Labels.Output);
    }

    /// <summary>Whether the names tab is the one open in the editing screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStructureTab))]
    public partial bool IsLabelsTab { get; set; }

    [RelayCommand]
    private void ShowLabelsTab()
    {
        IsQuickTab = false;
        IsLabelsTab = true;
    }

    private CancellationTokenSource? _checkingQuick;

    /// <summary>The saved quick link settings.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsQuickOnMap), nameof(ShowsQuickOnProcess), nameof(ShowsQuickOnHome), nameof(QuickCounter), nameof(CanAddQuick))]
    public partial QuickLinkSettings QuickSettings { get; set; } = QuickLinkSettings.Default;

    /// <summary>The links in their saved order, checked and greyed on their own like a step's.</summary>
    public ObservableCollection<LinkItem> QuickLinks { get; } = new();
    /// <summary>What is still being asked of the places; waited on by whatever looks again.</summary>
    public Task CheckingQuick { get; private set; } = Task.CompletedTask;

    public bool HasQuickLinks => QuickLinks.Count > 0;
    public bool ShowsQuickOnMap => HasQuickLinks && QuickSettings.OnMap && IsTilesShown;
    public bool ShowsQuickOnProcess => HasQuickLinks && QuickSettings.OnProcess && IsProcessOpen && !IsEditing;
    public bool ShowsQuickOnHome => HasQuickLinks && QuickSettings.OnHome;
    public bool CanAddQuick => QuickLinks.Count < QuickSettings.Max;
    public string QuickCounter => Loc.T("processes.quick.counter", QuickLinks.Count, QuickSettings.Max);

    /// <summary>Whether this is the tab open in the editing screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStructureTab))]
    public partial bool IsQuickTab { get; set; }

    public bool IsStructureTab => !IsQuickTab && !IsLabelsTab;

    [RelayCommand] private void ShowStructureTab() { IsQuickTab = false; IsLabelsTab = false; }
    [RelayCommand]
    private void ShowQuickTab()
    {
        IsLabelsTab = false;
        IsQuickTab = true;
    }
    /// <summary>What is typed into the maximum field: the current number, so the form is filled to be
    /// kept.</summary>
    [ObservableProperty] public partial int QuickMax { get; set; } = QuickLinkSettings.Default.Max;

    [ObservableProperty] public partial bool QuickOnMap { get; set; }
    [ObservableProperty] public partial bool QuickOnProcess { get; set; }
    [ObservableProperty] public partial bool QuickOnHome { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQuickMessage))]
    public partial string QuickMessage { get; set; } = "";
    public bool HasQuickMessage => QuickMessage.Length > 0;

    /// <summary>
    /// The form keeps the maximum between 1 and 20; at either end a press leaves it as it is.
    /// </summary>
    [RelayCommand] private void FewerQuick() => QuickMax = Math.Max(1, QuickMax - 1);
    [RelayCommand] private void MoreQuick() => QuickMax = Math.Min(QuickLinkSettings.Most, QuickMax + 1);

    [RelayCommand]
    private Task SaveQuickSettingsAsync()
    {
        var settings = new QuickLinkSettings(QuickMax, QuickOnMap, QuickOnProcess, QuickOnHome);
        return ChangeAsync(e => e.SaveQuickSettingsAsync(settings), m => QuickMessage = m);
    }

    [RelayCommand]
    private void NewQuick()
    {
        if (!CanEdit || !CanAddQuick) return;
        // A quick link sheet has no step; the side is fixed to input and the cap is the quick
        // maximum.
        LinkSheet = new(Browser, _data, PlacesViewModel.OwnFolders(), null, LinkSide.Input, null, QuickLinks.Count, QuickSettings.Max, AppTargets);
    }

    [RelayCommand]
    private void EditQuick(LinkItem item)
    {
        if (!CanEdit) return;
        LinkSheet = new(Browser, _data, PlacesViewModel.OwnFolders(), null, LinkSide.Input, item, QuickLinks.Count, QuickSettings.Max, AppTargets);
    }

    [RelayCommand]
    private Task MoveQuickUpAsync(LinkItem item) => ChangeAsync(e => e.MoveQuickLinkAsync(item.Link.Uid, -1), m => QuickMessage = m);
    [RelayCommand]
    private Task MoveQuickDownAsync(LinkItem item) => ChangeAsync(e => e.MoveQuickLinkAsync(item.Link.Uid, +1), m => QuickMessage = m);

    /// <summary>The letter below the list, and whether it is there at all. A quick link can only say
    /// this much: everything else about it is on its row.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQuickNote))]
    public partial string QuickNote { get; set; } = "";

    public bool HasQuickNote => QuickNote.Length > 0;

    [RelayCommand]
    private async Task OpenQuickAsync(LinkItem item)
    {
        QuickNote = "";
        if (item.IsGreyed || item.Target is null)
        {
            // With no reason given, the note says the place is not set, naming the place when
            // there is one.
            QuickNote = Loc.T("processes.quick.note", item.Title, item.Reason.Length > 0 ? item.Reason : Loc.T("processes.reason.notSet", item.Place?.Name ?? ""));
            return;
        }

        if (item.IsApp)
        {
            if (!await OpenInAppAsync(item)) QuickNote = Loc.T("processes.quick.note", item.Title, item.Reason);
            return;
        }

        var picker = Opener;
        if (picker is null) return;
        var opened = item.IsWeb
            ? Uri.TryCreate(item.Target, UriKind.Absolute, out var uri) && await picker.OpenUriAsync(uri)
            : item.IsFolder ? await picker.OpenFolderAsync(item.Target)
            : await picker.OpenFileAsync(item.Target);
        // A web link that fails says nothing further.
        if (opened || item.IsWeb) return;
        // A quick link cannot run to a page to show instead, so what is true of it is said here too.
        item.Reach = await WhyNotOpenedAsync(item);
        QuickNote = Loc.T("processes.quick.note", item.Title, item.Reason);
    }

    private void FillQuick(ProcessData data)
    {
        // Cancels the previous quick check so its results cannot land on the rows rebuilt below.
        _checkingQuick?.Cancel();
        QuickSettings = data.Quick;
        var places = data.Places.ToDictionary(p => p.Uid);
        var own = PlacesViewModel.OwnFolders();
        QuickLinks.Clear();
        foreach (var quick in ProcessRules.Quick(data))
            QuickLinks.Add(ItemOf(ProcessRules.AsLink(quick), places, own));

        // The counts are read from the collection and notify by nothing else, so they are raised
        // by hand after the rebuild.
        OnPropertyChanged(nameof(HasQuickLinks));
        OnPropertyChanged(nameof(ShowsQuickOnMap));
        OnPropertyChanged(nameof(ShowsQuickOnProcess));
        OnPropertyChanged(nameof(ShowsQuickOnHome));
        OnPropertyChanged(nameof(CanAddQuick));
        OnPropertyChanged(nameof(QuickCounter));
        // The form as the data stands, so a sheet that was open and has gone back restarts on what is
        // kept rather than on what was last typed.
        QuickMax = QuickSettings.Max;
        QuickOnMap = QuickSettings.OnMap;
        QuickOnProcess = QuickSettings.OnProcess;
        QuickOnHome = QuickSettings.OnHome;

        // With no quick links there is nothing to check and CheckingQuick keeps its last task.
        if (QuickLinks.Count == 0) return;
        // Checked on their own: a place that has gone greys its row here, not a process's.
        var cancel = new CancellationTokenSource();
        _checkingQuick = cancel;
        var items = QuickLinks.ToDictionary(i => i.Link.Uid);
        CheckingQuick = CheckQuickAsync(items, places, own, cancel.Token);
    }

    /// <summary>Asks each quick link's place once, and telling a cloud place from a local one that is
    /// gone. Only the states are filled in here.</summary>
    private async Task CheckQuickAsync(Dictionary<Guid, LinkItem> items, Dictionary<Guid, StoragePlace> places, Dictionary<Guid, string> own, CancellationToken cancel)
    {
        try
        {
            await _probe.CheckLinksAsync([.. items.Values.Select(i => i.Link)], places, place => ProcessRules.FolderOf(place, own), check =>
            { if (!cancel.IsCancellationRequested && items.TryGetValue(check.Link, out var item)) item.Reach = check.Reach; }, cancel);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Problems.Log(e); }
    }
}
