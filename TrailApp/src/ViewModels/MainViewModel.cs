using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.Views;
using Trail.Engine.Plan;
using Trail.Engine.Search;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Licensing;
using Trail.Sync;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace TrailApp.ViewModels;

public partial class MainViewModel : ViewModelBase, IAppTargets
{
    public HomeViewModel Home { get; } = new();
    public PlanViewModel Plan { get; } = new();
    public ParaViewModel Para { get; } = new();
    public TripsViewModel Trips { get; } = new();
    public FoodViewModel Food { get; } = new();
    public LedgerViewModel Ledger { get; } = new();
    public PeopleViewModel People { get; } = new();
    public DevicesViewModel Devices { get; } = new();
    public TicketsViewModel Tickets { get; } = new();
    public BusinessListsViewModel BusinessListEditor { get; } = new();
    public DevicesViewModel BusinessDevices { get; } = new(() => AppServices.Business, false);
    public DevicesViewModel NotfallDevices { get; } = new(() => AppServices.Notfall, false);
    public NotfallViewModel Notfall { get; } = new();
    public DevicesViewModel ProcessesDevices { get; } = new(() => AppServices.Processes, false);
    public ProcessesViewModel Processes { get; } = new();
    public SearchViewModel Search { get; } = new();
    public DevicesViewModel FamilyDevices { get; } = new(() => AppServices.Family, false);

    /// Trips and people the .ics subscription names are offered.
    IReadOnlyList<AppTarget> IAppTargets.Trips()
    {
        var all = new List<AppTarget>();
        all.AddRange(Trips.TripIds().Select(t => new AppTarget(Trail.Engine.Plan.AppLink.TripUrl(t.Item1), t.Item2)));
        return new List<AppTarget>(all);
    }

    IReadOnlyList<AppTarget> IAppTargets.People()
    {
        var all = new List<AppTarget>();
        all.AddRange(People.All
            .OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new AppTarget(Trail.Engine.Plan.AppLink.ContactUrl(c.Uid), c.Title)));
        return new List<AppTarget>(all);
    }

    /// Checked here, not only on delivery: what is not arriving is not taken, and a
    /// stale feed no longer answers from memory once the module is hidden or gone.
    bool IAppTargets.Has(AppLink link)
    {
        // A link counts only while its module is in the sidebar, so a hidden or removed module
        // answers false even if the data is still on disk. Day links also need a trip behind them.
        // Contact links need a parseable uid that is among the loaded people.
        if (AppTargets.ModuleOf(link) is { } module && Modules.Any(m => m.Module == module))
            return link.Kind switch
            {
                AppLinkKind.Trip => TripPathOf(link) is not null,
                AppLinkKind.Contact => Guid.TryParse(link.Key, out var uid)
                                        && People.All.Any(c => c.Uid == uid),
                _ => true,
            };
        return false;
    }

    /// Synchronous: OpenDay loads in the background.
    Task<bool> IAppTargets.OpenAsync(AppLink link) => Task.FromResult(OpenTarget(link));

    bool OpenTarget(AppLink link)
    {
        if (!((IAppTargets)this).Has(link)) return false;
        switch (link.Kind)
        {
            case AppLinkKind.Trip:
                // Has has already resolved this path to a trip, so Select receives a non-null path
                // here.
                Trips.Select(TripPathOf(link));
                Current = Module.Trips;
                return true;
            case AppLinkKind.Contact:
                // Select reports whether the contact was found; the screen stays where it is when
                // it was not.
                if (!People.Select(Guid.Parse(link.Key))) return false;
                Current = Module.People;
                return true;
            default:
                // The null-forgiving operator holds because Has has already required ModuleOf to
                // return a module for this link.
                Current = AppTargets.ModuleOf(link)!.Value;
                return true;
        }
    }

    string? TripPathOf(AppLink link)
    {
        // A link carrying a trip uid is mapped to that trip's path. Without one, the key itself is
        // taken as the path, but only if a trip by that path exists; otherwise the result is null.
        if (link.TripId is { } uid) return Trips.PathOf(uid);
        return Trips.HasTrip(link.Key) ? link.Key : null;
    }

    #region Unlocked modules

    bool _loaded;
    bool _processesStarted;
    bool _notfallStarted;
    bool _businessStarted;
    bool _familyStarted;
    Workspace? _processesSynced;
    Workspace? _notfallSynced;
    Workspace? _businessSynced;
    Workspace? _familySynced;

    [ObservableProperty] bool _hasBusiness = AppServices.Business is not null;

    [ObservableProperty] bool _hasNotfall = AppServices.Notfall is not null;

    /// <summary>
    /// The rule: Notfall by itself, and only there — with nothing of private use in it,
    /// so the password door has to be the one people are asked for. Anything else of
    /// private use on the device — seeded records, a contact, an account, or a space to
    /// share with — and the screen keeps its full set.
    /// </summary>
    public static bool ShowsNotfallOnly(bool hasNotfall, bool privateEmpty, bool hasFamily,
                                        bool hasBusiness, bool hasProcesses = false)
        => hasNotfall && privateEmpty && !hasFamily && !hasBusiness && !hasProcesses;

    /// What the Notfall screen shows, for the sidebar, the title and the empty door while
    /// the file is still writing: nothing reads its private use until the update lands.
    bool NotfallOnly => _loaded && ShowsNotfallOnly(HasNotfall, IsEmpty, HasFamily, HasBusiness, HasProcesses);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsBrand))]
    bool _hasProcesses = AppServices.Processes is not null;

    /// The device joins the space that publishes the client's own processes, names and
    /// marks.
    [RelayCommand]
    async Task SetUpProcessesAsync()
    {
        if (HasProcesses) return;
        AppServices.SetUpProcesses();
        await StartProcessesAsync();
    }

    async Task StartProcessesAsync()
    {
        if (AppServices.Processes is not { } space) return;
        HasProcesses = true;
        RebuildModules();
        ProcessesDevices.Load();
        await Processes.LoadAsync();
        await Brand.LoadAsync();
        // This wiring runs once for the view model's lifetime. LoadAsync calls StartProcessesAsync
        // every time, and without the flag each call would add another set of handlers and another
        // sync per change.
        if (!_processesStarted)
        {
            _processesStarted = true;
            ProcessesDevices.HouseholdChanged += () => Processes.LoadAsync();
            Processes.Changed += () => AppServices.Processes?.Sync.SyncAsync();
            // The places a process drives name the action, through the bridge.
            Places.Changed += () => AppServices.Processes?.Sync.SyncAsync();
            // The brand colours are made to colour the screen: the second device takes
            // the owner's choice where the first one took the program's.
            Brand.Changed += () => AppServices.Processes?.Sync.SyncAsync();
        }
        // The Synced handler is attached once per space instance. A space that was replaced, for
        // example by a restore or by removing and setting up again, is a new instance and gets its
        // own handler and Start. Calling again with the same instance stops here, so events are
        // not counted twice.
        if (ReferenceEquals(_processesSynced, space)) return;
        _processesSynced = space;
        // The Synced event is posted to the UI thread because the handler sets bound properties.
        space.Sync.Synced += report =>
            Dispatcher.UIThread.Post(() =>
            {
                UpdateSync();
                // Screens are reloaded only when the sync actually applied records. An empty round
                // only refreshes the sync line.
                if (report.Applied > 0)
                {
                    _ = Processes.LoadAsync();
                    _ = Brand.LoadAsync();
                    // Places is reloaded only while its settings section is open. Otherwise it
                    // loads when that section is shown.
                    if (IsPlacesSection) _ = Places.LoadAsync();
                    // The brand writes into every space: shown, places and names move.
                    _ = Plan.LoadAsync();
                    _ = Home.LoadAsync();
                }
            });
        space.Sync.Start();
    }

    /// <summary>A second, catalogue-only device on the client's space: the
    /// source relabelled notfall, the trust point for the attachments.</summary>
    [RelayCommand]
    async Task SetUpNotfallAsync()
    {
        if (HasNotfall) return;
        AppServices.SetUpNotfall();
        await StartNotfallAsync();
    }

    async Task StartNotfallAsync()
    {
        if (AppServices.Notfall is not { } space) return;
        HasNotfall = true;
        RebuildModules();
        NotfallDevices.Load();
        await Notfall.LoadAsync();
        // The module leads the sidebar when the device has come here on purpose.
        if (Current == Module.Notfall && !_notfallStarted) Notfall.ShowFirst();
        // Same once-only rule as the processes wiring: repeated starts from LoadAsync must not
        // stack handlers.
        if (!_notfallStarted)
        {
            _notfallStarted = true;
            NotfallDevices.HouseholdChanged += () => Notfall.LoadAsync();
            Notfall.Changed += () => AppServices.Notfall?.Sync.SyncAsync();
        }
        // As for processes, a new Notfall space instance gets its own Synced handler and Start;
        // the same instance returns here.
        if (ReferenceEquals(_notfallSynced, space)) return;
        _notfallSynced = space;
        space.Sync.Synced += report =>
            Dispatcher.UIThread.Post(() =>
            {
                UpdateSync();
                if (report.Applied > 0) _ = Notfall.LoadAsync();
            });
        space.Sync.Start();
    }

    /// <summary>
    /// Creates the client's space on this device when the work comes onto the same one.
    /// </summary>
    [RelayCommand]
    async Task EnableBusinessAsync()
    {
        AppServices.EnableBusiness();
        await StartBusinessAsync();
    }

    async Task StartBusinessAsync()
    {
        if (AppServices.Business is not { } space) return;
        HasBusiness = true;
        RebuildModules();
        BusinessDevices.Load();
        await Tickets.LoadAsync();
        await BusinessListEditor.LoadAsync();
        // This runs once, so ticket changes trigger exactly one sync and one round of reloads.
        if (!_businessStarted)
        {
            _businessStarted = true;
            BusinessDevices.HouseholdChanged += () =>
            {
                _ = Tickets.LoadAsync();
                _ = BusinessListEditor.LoadAsync();
            };
            Tickets.Changed += () =>
            {
                AppServices.Business?.Sync.SyncAsync();
                // Open tickets count on the home page.
                _ = Home.LoadAsync();
                _ = Search.LoadAsync();
                _ = BusinessListEditor.LoadAsync();
            };
            // The list administration writes through the same pending table; the next
            // sync carries the change.
            BusinessListEditor.Changed += () =>
            {
                AppServices.Business?.Sync.SyncAsync();
                _ = Tickets.LoadAsync();
                _ = Search.LoadAsync();
            };
        }
        // One Synced handler per business space instance. A replaced space is wired afresh.
        if (ReferenceEquals(_businessSynced, space)) return;
        _businessSynced = space;
        space.Sync.Synced += report =>
            Dispatcher.UIThread.Post(() =>
            {
                UpdateSync();
                if (report.Applied > 0)
                {
                    _ = Tickets.LoadAsync();
                    _ = BusinessListEditor.LoadAsync();
                    _ = Home.LoadAsync();
                    _ = Search.LoadAsync();
                }
            });
        space.Sync.Start();
    }

    // --- Family space -------------------------------------------------------

    [ObservableProperty]
    bool _hasFamily = AppServices.Family is not null;

    [ObservableProperty] string _familyStatus = "";

    /// <summary>
    /// Private food, shown only when there is something before the family runs into it,
    /// and counted again after every arrival — a spot check taken once is a falsehood as
    /// soon as the sync writes the next record.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPrivateFood))] int _privateFood;

    public bool HasPrivateFood => HasFamily && PrivateFood > 0;

    /// <summary>
    /// The confirmation asks twice: the records go as quietly as a sync moves them, and
    /// the pictures that were once copied with them are not going anywhere.
    /// </summary>
    [ObservableProperty] bool _isConfirmingFoodDrop;

    /// <summary>
    /// There is something to make a family of only where the module is shown and may be
    /// written to.
    /// </summary>
    public bool CanMakeFamily => ShownModules.IsShown(Module.Food) && Licences.MayWrite(Module.Food);

    /// <summary>
    /// Makes a fresh family of where the client's spaces stand, copies the pictures
    /// along and joins the device to it.
    /// </summary>
    [RelayCommand]
    async Task MakeFamilyAsync()
    {
        // The command does nothing when a family already exists, when this device may not edit, or
        // when Food is hidden or not licensed for writing.
        if (HasFamily || !AppServices.CanEdit || !CanMakeFamily) return;
        try
        {
            // The family is made first and the pictures are copied after it. A failure in either
            // leaves the message in FamilyStatus and skips starting the family.
            var made = await AppServices.MakeFamilyAsync();
            var cuisine = await AppServices.CopyFamilyPicturesAsync();
            FamilyStatus = Loc.T("family.made", made.Records, made.Companies, cuisine.Copied,
                                 cuisine.Missing.Count);
            await StartFamilyAsync();
            await ReloadFoodAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or SqliteException)
        {
            FamilyStatus = Loc.T("family.failed", ex.Message);
        }
    }

    /// <summary>
    /// Joins a family another device made: the first sync brings the food along.
    /// </summary>
    [RelayCommand]
    async Task JoinFamilyAsync()
    {
        if (HasFamily) return;
        AppServices.JoinFamily();
        FamilyStatus = Loc.T("family.joining");
        await StartFamilyAsync();
        // Right after joining, the family space may still be empty. The reload shows whatever this
        // device has, and the first sync's handler reloads again once records arrive.
        await ReloadFoodAsync();
    }

    /// <summary>
    /// Copies the family's pictures into this device's cuisine.
    /// </summary>
    [RelayCommand]
    async Task CopyFamilyPicturesAsync()
    {
        var copy = await AppServices.CopyFamilyPicturesAsync();
        FamilyStatus = Loc.T("family.pictures", copy.Copied, copy.Present, copy.Missing.Count);
    }

    [RelayCommand]
    void AskDropPrivateFood() => IsConfirmingFoodDrop = true;

    [RelayCommand]
    void CancelDropPrivateFood() => IsConfirmingFoodDrop = false;

    /// <summary>
    /// Drops the private food records. The pictures stay where they are.
    /// </summary>
    [RelayCommand]
    async Task DropPrivateFoodAsync()
    {
        IsConfirmingFoodDrop = false;
        var dropped = await AppServices.DropPrivateFoodAsync();
        FamilyStatus = Loc.T("family.dropped", dropped);
        // The private food count is read again from the database rather than lowered by the
        // dropped number, so HasPrivateFood follows what is actually left.
        await CountPrivateFoodAsync();
        await ReloadFoodAsync();
    }

    async Task CountPrivateFoodAsync()
    {
        await using var db = AppServices.OpenDb();
        // Counts private records whose Source is "culitrail". HasPrivateFood shows only while this
        // count is above zero and a family exists.
        PrivateFood = await db.Records.CountAsync(r => r.Source == "culitrail");
    }

    /// <summary>The modules that show what came along, without their own loading.</summary>
    async Task ReloadFoodAsync()
    {
        // The loads run one after another, each named in the stall log with "familySync" as the
        // reason.
        await Named("Food", Food.LoadAsync, "familySync");
        await Named("Home", Home.LoadAsync, "familySync");
        await Named("Ledger", Ledger.LoadAsync, "familySync");
        await Named("People", People.LoadAsync, "familySync");
        await Named("Search", Search.LoadAsync, "familySync");
    }

    /// A load, named for the stall log.
    static async Task Named(string screen, Func<Task> load, string why = "")
    {
        // The stall marker stays open exactly as long as the load, and is disposed even when the
        // load throws.
        using var stall = UiStalls.Busy("load", screen, why);
        await load();
    }

    /// <summary>Whether the family space holds any record.</summary>
    static async Task<bool> FamilyHoldsSomethingAsync()
    {
        // No family space means false, without opening any database.
        if (AppServices.Family is not { } family) return false;
        await using var db = family.OpenDb();
        return await db.Records.AnyAsync();
    }

    /// <summary>
    /// The family space as a device of it: joined from other devices on their next sync.
    /// </summary>
    async Task StartFamilyAsync()
    {
        if (AppServices.Family is not { } space) return;
        HasFamily = true;
        FamilyDevices.Load();
        await CountPrivateFoodAsync();
        // The HouseholdChanged wiring happens once. A household change in the family reloads every
        // screen, since family food feeds Food, Home, Ledger, People and Search.
        if (!_familyStarted)
        {
            _familyStarted = true;
            // Told from elsewhere: another device's food lands here first.
            FamilyDevices.HouseholdChanged += () => LoadAsync();
        }
        // One Synced handler per family space instance, as for the other spaces.
        if (ReferenceEquals(_familySynced, space)) return;
        _familySynced = space;
        space.Sync.Synced += report =>
            Dispatcher.UIThread.Post(() =>
            {
                UpdateSync();
                if (report.Applied > 0) _ = ReloadFoodAsync();
                // Every family sync report, including one that applied nothing, is passed to the
                // calendar publisher.
                CalendarPublisher.Shared.Arrived(report);
            });
        space.Sync.Start();
    }

    #endregion

    readonly NavItem[] _modules =
    [
        NavItem.Of(Module.Home), NavItem.Of(Module.Plan), NavItem.Of(Module.Shopping),
        NavItem.Of(Module.Finance), NavItem.Of(Module.Para), NavItem.Of(Module.Food),
        NavItem.Of(Module.Trips), NavItem.Of(Module.People),
    ];

    /// What the sidebar shows, in order. Modules still in the list but hidden keep
    /// their data — only the screen is away.
    public ObservableCollection<NavItem> Modules { get; } = new();

    /// The modules as the settings list them, shown or hidden.
    public ObservableCollection<ModuleChoice> ModuleChoices { get; } = new();

    /// The client's own names of particular things; an empty row names the function
    /// after the feature it belongs to.
    public ObservableCollection<NameChoice> NameChoices { get; } = new();

    private readonly NavItem _ticketsItem = NavItem.Of(Module.Tickets);
    private readonly NavItem _notfallItem = NavItem.Of(Module.Notfall);
    private readonly NavItem _processesItem = NavItem.Of(Module.Processes);
    public NavItem SettingsItem { get; } = new(Module.Settings, "SettingsIcon", "HomeAccentColor");

    /// <summary>Av programmet: the brand screen.</summary>
    public BrandViewModel Brand { get; } = new();

    /// <summary>Where the client's processes move.</summary>
    public PlacesViewModel Places { get; } = new();

    public LicenceViewModel Licence { get; } = new();

    public BackupViewModel Backup { get; } = new();

    NavItem[] AllModules
    {
        get
        {
            // The private list up front, the separate kinds of cupboard after it: the
            // notfall copy first, then the secrets, and professional work at the end.
            // On a device with nothing else of its own, the notfall copy is the whole.
            if (NotfallOnly) return [_notfallItem];
            // Order is fixed: the private modules, then Notfall, Safe, Health, Processes and
            // Tickets. NavigateToPlace counts positions from this order, so reordering changes the
            // keyboard shortcuts.
            var all = new List<NavItem>();
            all.AddRange(_modules);
            all.AddRange(HasNotfall ? [_notfallItem] : Array.Empty<NavItem>());
            all.AddRange(HasSafe ? [_safeItem] : Array.Empty<NavItem>());
            all.AddRange(HasHealth ? [_healthItem] : Array.Empty<NavItem>());
            all.AddRange(HasProcesses ? [_processesItem] : Array.Empty<NavItem>());
            all.AddRange(HasBusiness ? [_ticketsItem] : Array.Empty<NavItem>());
            return all.ToArray();
        }
    }

    /// The modules the sidebar shows, as the settings and the spaces this device holds
    /// leave them, with their headings; the open module stays marked.
    void RebuildModules()
    {
        var shown = AllModules.Where(m => ShownModules.IsShown(m.Module)).ToList();
        MarkGroups(shown);
        Modules.Clear();
        foreach (var item in shown)
        {
            item.IsSelected = item.Module == Current;
            Modules.Add(item);
        }
    }

    IReadOnlyList<Module> IAppTargets.Modules => Modules.Select(m => m.Module).ToList();

    /// Subsection headings for the modules' places: offered only when there is more
    /// than one place to head.
    static void MarkGroups(List<NavItem> shown)
    {
        // Headings appear only when the shown rows span at least two groups. For example, groups
        // Private, Private, Business give a heading at row 0 and at row 2. Row 2 also gets
        // StartsLaterGroup; row 0 never does.
        bool any = shown.Select(m => m.Group).Distinct().Count() > 1;
        for (int i = 0; i < shown.Count; i++)
        {
            // A heading starts at the first row and wherever the group differs from the previous
            // row. This assumes rows of one group sit next to each other.
            bool head = any && (i == 0 || shown[i - 1].Group != shown[i].Group);
            shown[i].GroupHeader = head ? ModuleNames.Of(shown[i].Group) : null;
            shown[i].StartsLaterGroup = head && i > 0;
        }
    }

    /// <summary>
    /// The names the client has chosen for this device: every name the screen shows is
    /// read at the moment it is asked, so refreshing is enough.
    /// </summary>
    void Renamed()
    {
        // Every nav item is renamed, including ones not currently in the sidebar, so a module that
        // is switched on later already shows the new name.
        foreach (var item in _modules.Concat(new[] { _notfallItem, _safeItem, _healthItem, _processesItem, _ticketsItem, SettingsItem }))
            item.Rename();
        foreach (var choice in ModuleChoices) choice.Rename();
        foreach (var choice in NameChoices) choice.Refresh();
        RebuildModules();
        // The name properties are computed on read, so raising change notifications is enough to
        // refresh them.
        OnPropertyChanged(nameof(Title));
        foreach (var name in new[] { nameof(HomeName), nameof(PlanName), nameof(NotfallName),
                                     nameof(SafeName), nameof(HealthName), nameof(ProcessesName) })
            OnPropertyChanged(name);
        OnPropertyChanged(nameof(PrivateGroupName));
        OnPropertyChanged(nameof(BusinessGroupName));
    }

    public string HomeName => ModuleNames.Of(Module.Home);

    public string PlanName => ModuleNames.Of(Module.Plan);

    public string NotfallName => ModuleNames.Of(Module.Notfall);

    public string SafeName => ModuleNames.Of(Module.Safe);

    public string HealthName => ModuleNames.Of(Module.Health);

    /// <summary>The sidebar heading that leads the programs cupboard.</summary>
    public string ProcessesName => ModuleNames.Of(Module.Processes);

    /// <summary>Heading above the rows that stay with this device.</summary>
    public string PrivateGroupName => ModuleNames.Of(ModuleGroup.Private);

    /// <summary>Heading above the rows that come along with the client's spaces.</summary>
    public string BusinessGroupName => ModuleNames.Of(ModuleGroup.Business);

    /// One of the first nine screens, counting from the top: ⌘1 … ⌘9.
    [RelayCommand]
    void NavigateToPlace(int place)
    {
        // Place is 1-based, so ⌘1 means Modules[0]. A number beyond the shown rows, or below 1, is
        // ignored.
        if (place >= 1 && place <= Modules.Count)
            Current = Modules[place - 1].Module;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHome))]
    [NotifyPropertyChangedFor(nameof(IsPlan))]
    [NotifyPropertyChangedFor(nameof(IsPara))]
    [NotifyPropertyChangedFor(nameof(IsFinance))]
    [NotifyPropertyChangedFor(nameof(IsShopping))]
    [NotifyPropertyChangedFor(nameof(IsLedgerPage))]
    [NotifyPropertyChangedFor(nameof(IsFood))]
    [NotifyPropertyChangedFor(nameof(IsTrips))]
    [NotifyPropertyChangedFor(nameof(IsPeople))]
    [NotifyPropertyChangedFor(nameof(IsTickets))]
    [NotifyPropertyChangedFor(nameof(IsNotfall))]
    [NotifyPropertyChangedFor(nameof(IsSafe))]
    [NotifyPropertyChangedFor(nameof(IsHealth))]
    [NotifyPropertyChangedFor(nameof(IsProcesses))]
    [NotifyPropertyChangedFor(nameof(IsSettings))]
    [NotifyPropertyChangedFor(nameof(Title))]
    Module _current;

    partial void OnCurrentChanged(Module value)
    {
        // The module's first layout is a measure pass, on the frame the screen shows.
        // The measured open hands the frame back to the input, so the stall log shows
        // the heaviness rather than hiding it.
        var opening = UiStalls.Busy("show", value.ToString());
        Dispatcher.UIThread.Post(opening.Dispose, DispatcherPriority.Background);
        foreach (var m in Modules) m.IsSelected = m.Module == value;
        // These items may not be in Modules, for example when the module is hidden, so their
        // selection is set directly as well as through the loop above.
        _ticketsItem.IsSelected = value == Module.Tickets;
        _notfallItem.IsSelected = value == Module.Notfall;
        _safeItem.IsSelected = value == Module.Safe;
        _healthItem.IsSelected = value == Module.Health;
        if (value == Module.Notfall) Notfall.ShowFirst();
        SettingsItem.IsSelected = value == Module.Settings;
        // Finance and Shopping share the Ledger screen. The half shown is chosen here; true means
        // the shopping half.
        if (value is Module.Finance or Module.Shopping) Ledger.ShowHalf(value == Module.Shopping);
        // Any module switch closes the search overlay but keeps its query. CloseSearch clears the
        // query as well.
        Search.IsOpen = false;
        // Read-only standing depends on Current, so it is raised whenever the module changes.
        OnPropertyChanged(nameof(IsCurrentReadOnly));
        OnPropertyChanged(nameof(ReadOnlyText));
    }

    partial void OnDevicesTabChanged(DevicesTab value)
    {
        OnPropertyChanged(nameof(IsSafeTab));
        OnPropertyChanged(nameof(IsHealthTab));
    }

    // Finance and groceries are twin modules: the payment and the book of everything,
    // reached either way.
    public bool IsHome => Current == Module.Home;
    public bool IsPlan => Current == Module.Plan;
    public bool IsPara => Current == Module.Para;
    public bool IsFinance => Current == Module.Finance;
    public bool IsShopping => Current == Module.Shopping;
    public bool IsLedgerPage => Current is Module.Finance or Module.Shopping;
    public bool IsFood => Current == Module.Food;
    public bool IsTrips => Current == Module.Trips;
    public bool IsPeople => Current == Module.People;
    public bool IsTickets => Current == Module.Tickets;
    public bool IsNotfall => Current == Module.Notfall;
    public bool IsSafe => Current == Module.Safe;
    public bool IsHealth => Current == Module.Health;
    public bool IsProcesses => Current == Module.Processes;
    public bool IsSettings => Current == Module.Settings;

    public string Title => ModuleNames.Of(Current);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDevicesSection))]
    [NotifyPropertyChangedFor(nameof(IsBackupSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenceSection))]
    [NotifyPropertyChangedFor(nameof(IsPlacesSection))]
    [NotifyPropertyChangedFor(nameof(IsBrandSection))]
    [NotifyPropertyChangedFor(nameof(IsAboutSection))]
    SettingsSection _section;

    public bool IsDevicesSection => Section == SettingsSection.Devices;

    /// <summary>
    /// There is a licence to buy here only outside the store.
    /// </summary>
    public bool ShowsLicence => !Platform.Store;

    /// <summary>
    /// The brand screen belongs with the processes cupboard: a device that never had
    /// one has nothing to brand.
    /// </summary>
    public bool ShowsBrand => HasProcesses && ShowsLicence && Platform.Support;
    public bool IsBackupSection => Section == SettingsSection.Backup;
    public bool IsLicenceSection => Section == SettingsSection.Licence;
    public bool IsPlacesSection => Section == SettingsSection.Places;
    public bool IsBrandSection => Section == SettingsSection.Brand;
    public bool IsAboutSection => Section == SettingsSection.About;

    [ObservableProperty] AboutInfo _about;

    /// <summary>
    /// Reads the licence standing again and marks the modules it leaves read-only.
    /// </summary>
    public void RefreshLicences()
    {
        Licence.Load(NotfallOnly);
        MarkLocks();
    }

    /// <summary>
    /// The calendars' read days, refreshed after a successful pull.
    /// </summary>
    public void CalendarsRead() { _ = Plan.LoadAsync(); _ = Home.LoadAsync(); }

    /// <summary>A license key went in: the standings and the lock screens go after it.</summary>
    void LicenceAdded()
    {
        Licences.Refresh();
        RefreshLicences();
        // The brand screen shown before the program went in without the button.
        _ = LoadAsync();
        _ = Brand.LoadAsync();
    }

    /// <summary>
    /// Whether the open module is only read: its licence does not allow writing.
    /// </summary>
    public bool IsCurrentReadOnly
        => _modules.Append(_ticketsItem).Append(_notfallItem).Append(_processesItem)
                   .Any(item => item.Module == Current && item.IsUnlicensed);

    /// <summary>Why the open module is only read, or empty.</summary>
    public string ReadOnlyText
        => Licences.FeatureOf(Current) is { } feature
           && Licence.Verdict?.Verdicts.GetValueOrDefault(feature) is { } verdict
           && verdict.Reason != ReadOnlyReason.None
            ? Loc.T($"licence.readOnly.{verdict.Reason}")
            : "";

    [RelayCommand]
    async Task OpenPlacesAsync()
    {
        if (!HasProcesses) return;
        Processes.IsImportOpen = false;
        Current = Module.Settings;
        await ShowPlacesAsync();
    }

    [RelayCommand]
    void OpenLicence()
    {
        Current = Module.Settings;
        ShowLicence();
    }

    /// <summary>Marks every module the licence does not let write to.</summary>
    internal void MarkLocks()
    {
        foreach (var item in _modules.Append(_ticketsItem).Append(_notfallItem).Append(_processesItem))
            item.IsUnlicensed = Licences.Enforcing && Licence.NeedsLicence
                                && Licences.FeatureOf(item.Module) is { } feature
                                && Licence.Verdict is { } verdict
                                && !verdict.MayWrite(feature);
        OnPropertyChanged(nameof(IsCurrentReadOnly));
        OnPropertyChanged(nameof(ReadOnlyText));
        // CanMakeFamily depends on the Food licence, so it is raised with the locks.
        OnPropertyChanged(nameof(CanMakeFamily));
    }

    [ObservableProperty]
    string _syncText = "";

    [ObservableProperty] string _searchShortcut = "Ctrl+F";

    [ObservableProperty]
    bool _syncTrouble;

    /// <summary>What the sync line reads: every space of this device. The words are
    /// built from the readout, which has a test of its own.</summary>
    public void UpdateSync()
    {
        static SyncState StateOf(Workspace space)
        {
            var service = space.Sync;
            return new SyncState(space.Device.Status,
                                 service.LastError is not null,
                                 service.LastError is not null || service.LastReport?.Refused > 0
                                     || service.LastReport?.Conflicts > 0,
                                 service.LastSync);
        }
        // Spaces that are not set up are null, and OfType drops them.
        var spaces = new[] { AppServices.Business, AppServices.Family, AppServices.Processes, AppServices.Notfall }
            .OfType<Workspace>().Select(StateOf);
        var shown = SyncShown(StateOf(AppServices.Private), spaces);
        SyncTrouble = shown.Any(space => space.Trouble);
        SyncText = SyncWords(shown);
    }

    /// <summary>
    /// The spaces the line reads: the private one by itself where it syncs, otherwise
    /// the other spaces that sync.
    /// </summary>
    public static IReadOnlyList<SyncState> SyncShown(SyncState privateSpace, IEnumerable<SyncState> others)
        => privateSpace.Status == DeviceStatus.Alone
            ? [.. others.Where(space => space.Status != DeviceStatus.Alone)]
            : [privateSpace];

    /// <summary>
    /// The per-space words: nothing to read is alone, a failure speaks, otherwise the
    /// newest dealing, or never dealt. The space parts are <see cref="SyncShown"/>.
    /// </summary>
    public static string SyncWords(IReadOnlyList<SyncState> shown)
    {
        if (shown.Count == 0) return Loc.T("sync.alone");
        if (shown.Any(space => space.Failed)) return Loc.T("sync.error");
        // Max over nullable times skips nulls, so one space that has synced is enough for "last".
        // A list where nothing has ever synced falls through to "never".
        if (shown.Max(space => space.Last) is { } last)
            return Loc.T("sync.last", last.ToString("t", Loc.Culture));
        return Loc.T("sync.never");
    }

    /// <summary>
    /// One space's standing for the line: the type, whether its last dealing did not go,
    /// whether something needs the owner's eye (refused batches or withheld conflicts),
    /// and when it last dealt.
    /// </summary>
    public readonly record struct SyncState(DeviceStatus Status, bool Failed, bool Trouble, DateTimeOffset? Last);

    #region Switching modules

    [RelayCommand]
    void Navigate(Module module) => Current = module;

    [RelayCommand]
    void ShowDevices() => Section = SettingsSection.Devices;

    [RelayCommand]
    void ShowBackup()
    {
        Section = SettingsSection.Backup;
        Backup.Load();
    }

    [RelayCommand]
    void ShowLicence()
    {
        // No licence section in store builds, even if asked for directly.
        if (!ShowsLicence) return;
        Section = SettingsSection.Licence;
        RefreshLicences();
    }

    [RelayCommand]
    async Task ShowPlacesAsync()
    {
        if (!HasProcesses) return;
        Section = SettingsSection.Places;
        await Places.LoadAsync();
    }

    [RelayCommand]
    void ShowAbout()
    {
        About = new AboutInfo();
        Section = SettingsSection.About;
    }

    /// <summary>Shown only where there is a processes space to screen the picture in.</summary>
    [RelayCommand]
    async Task ShowBrandAsync()
    {
        if (!ShowsBrand) return;
        Section = SettingsSection.Brand;
        await Brand.LoadAsync();
    }

    #endregion

    #region Search

    [RelayCommand]
    void OpenSearch() => Search.IsOpen = true;

    [RelayCommand]
    void CloseSearch()
    {
        Search.IsOpen = false;
        Search.Query = "";
    }

    [RelayCommand]
    async Task OpenResultAsync(SearchResult? result)
    {
        if (result is null) return;
        var item = result.Item;
        switch (item.Target)
        {
            case SearchTarget.Today:
                await Plan.GoToAsync(item.Key);
                Current = Module.Plan;
                break;
            case SearchTarget.Note:
            case SearchTarget.Project:
                Para.Highlight(item.Key);
                Current = Module.Para;
                break;
            case SearchTarget.Account:
                // Money keys are integers written with the invariant culture, so they parse the
                // same under any UI culture.
                Ledger.Select(int.Parse(item.Key, System.Globalization.CultureInfo.InvariantCulture));
                Current = Module.Finance;
                break;
            case SearchTarget.Trip:
                Trips.Select(item.Key);
                Current = Module.Trips;
                break;
            case SearchTarget.Person:
                People.Select(item.Key);
                Current = Module.People;
                break;
            case SearchTarget.Food:
                Food.Open(item.Key);
                Current = Module.Food;
                break;
            case SearchTarget.Ticket:
                // An unreadable uid still opens: the tickets screen with everything on it.
                Tickets.ShowTicketsTabCommand.Execute(null);
                if (Guid.TryParse(item.Key, out var ticketUid))
                    Tickets.Select(ticketUid);
                Current = Module.Tickets;
                break;
        }
        // Search is closed and its query cleared after every opened result, whichever module took
        // it.
        CloseSearch();
    }

    [RelayCommand]
    async Task OpenWikilinkAsync(string? target)
    {
        // A note being edited has the client's text in hand — switching away would drop
        // it: the operator decides between saving and carrying on editing.
        if (string.IsNullOrWhiteSpace(target) || EditingNote is not null) return;
        // Close a note overlay or markdown sheet that intercepted the click before
        // navigating to the wikilink target.
        Para.Sheet.IsOpen = false;
        var result = Search.Resolve(target);
        if (result is not null) await OpenResultAsync(result);
        else
        {
            // When nothing resolves, the search opens on the bare name: the part before "#" and
            // then before "^", trimmed. For example, "Trip plan#Day 2" searches "Trip plan".
            Search.Query = target.Split('#')[0].Split('^')[0].Trim();
            Search.IsOpen = true;
        }
    }

    /// <summary>Opens the next trip in its own place.</summary>
    [RelayCommand]
    void OpenNextTrip()
    {
        if (Home.NextTripPath is not { } path) return;
        Trips.Select(path);
        Current = Module.Trips;
    }

    #endregion

    #region App links

    /// <summary>
    /// An app link given by the operator or the system hook, run on the module the
    /// link names.
    /// </summary>
    public async Task<bool> OpenLinkAsync(string url)
    {
        var link = AppLink.Parse(url);
        if (link is null) return false;
        // Module links and links carrying a trip uid go through OpenTarget. That returns
        // false for a module that is hidden or a trip that cannot be found.
        if (link.Kind is AppLinkKind.Module || link.TripId is not null)
            return OpenTarget(link);
        if (link.Kind == AppLinkKind.Trip)
        {
            Trips.Select(link.Key);
            Current = Module.Trips;
            return true;
        }
        if (!Guid.TryParse(link.Key, out var uid)) return false;
        if (link.Kind == AppLinkKind.Contact)
        {
            // A link that arrived with a sync finds what it names only after the
            // people have been read again.
            await People.LoadAsync();
            if (!People.Select(uid)) return false;
            Current = Module.People;
            return true;
        }
        // Spaces are searched in the order AppServices.Spaces gives them. The first space holding
        // the uid, as a task or as a period entry, wins.
        foreach (var space in AppServices.Spaces)
        {
            await using var db = space.OpenDb();
            if (link.Kind == AppLinkKind.Task)
            {
                if ((await Stores.TasksAsync(db)).FirstOrDefault(t => t.Uid == uid) is not { } task)
                    continue;
                await ShowTaskAsync(task, space);
                return true;
            }
            // The day comes first, so the week opens on the row itself.
            if (await db.PeriodEntries.AsNoTracking()
                    .Where(e => e.Uid == uid).Select(e => e.Day).FirstOrDefaultAsync() is { } day)
            {
                await ShowEntryAsync(uid, day);
                return true;
            }
        }
        return false;
    }

    async Task ShowEntryAsync(Guid uid, string day)
    {
        Current = Module.Plan;
        await Plan.GoToAsync(day);
        // The editor opens only where the plan may be edited. Otherwise the link just shows the
        // day.
        if (Plan.CanEdit)
        {
            var item = Plan.Schedule.Concat(Plan.Thoughts).FirstOrDefault(i => i.Entry.Uid == uid);
            if (item is not null) await Plan.EditCommand.ExecuteAsync(item);
        }
    }

    /// <summary>
    /// Opens a scheduled entry on its day in the week.
    /// </summary>
    [RelayCommand]
    async Task OpenScheduleEntryAsync(EntryView? view)
    {
        // An empty uid can never match a stored entry, so the search is skipped.
        if (view is null || view.Uid == Guid.Empty) return;
        foreach (var space in AppServices.Spaces)
        {
            await using var db = space.OpenDb();
            if (await db.PeriodEntries.AsNoTracking()
                    .Where(e => e.Uid == view.Uid).Select(e => e.Day).FirstOrDefaultAsync() is not { } day)
                continue;
            await ShowEntryAsync(view.Uid, day);
            return;
        }
    }

    [RelayCommand]
    void OpenDueBill(BillView? view)
    {
        // An empty path names no bill, so nothing opens.
        if (view is null || view.Path.Length == 0) return;
        Ledger.ShowTabCommand.Execute(LedgerTab.Bills);
        Current = Module.Finance;
        Ledger.Money.Open(SpendKind.Bill, view.Path, false);
    }

    /// <summary>The shopping half takes over, selected on the list the entry came from.</summary>
    [RelayCommand]
    void OpenHomeShopping(HomeShoppingView? view)
    {
        if (view is null) return;
        Ledger.ShoppingLists.Select(view.List);
        Current = Module.Shopping;
        // The list is selected before the switch and the tab is set after it.
        Ledger.ShowTabCommand.Execute(LedgerTab.ShoppingLists);
    }

    /// <summary>A ticket row on the home screen opens the tickets, on its own sheet.</summary>
    [RelayCommand]
    void OpenHomeTicket(HomeTicketView? view)
    {
        if (view is null) return;
        Tickets.ShowTicketsTabCommand.Execute(null);
        Tickets.Select(view.Uid);
        Current = Module.Tickets;
    }

    /// <summary>
    /// The home panel counts what is open; the link leaves with the tickets screen
    /// showing the open ones.
    /// </summary>
    [RelayCommand]
    void OpenOpenTickets()
    {
        Tickets.ShowTicketsTabCommand.Execute(null);
        // Any open ticket is closed and earlier filters are cleared before OpenOnly is set, so the
        // screen shows exactly the open tickets.
        Tickets.CloseCommand.Execute(null);
        Tickets.ClearOnlyCommand.Execute(null);
        Tickets.OpenOnly = true;
        Current = Module.Tickets;
    }

    /// <summary>A to-do opens in its tab, the way it was placed.</summary>
    [RelayCommand]
    async Task OpenTaskAsync(TaskView? view)
    {
        if (view is null) return;
        foreach (var space in AppServices.Spaces)
        {
            await using var db = space.OpenDb();
            if ((await Stores.TasksAsync(db)).FirstOrDefault(t => t.Uid == view.Uid) is not { } task)
                continue;
            await ShowTaskAsync(task, space);
            return;
        }
    }

    async Task ShowTaskAsync(TaskLine task, Workspace space)
    {
        Current = Module.Plan;
        // A task without a placed day opens without moving the week.
        if (PlanViewModel.PlacedOn(task) is { } day)
            await Plan.GoToAsync(day);
        if (Plan.CanEdit)
            await Plan.Editor.OpenTaskAsync(task, space);
    }

    /// <summary>
    /// Meals for today from Food.
    /// </summary>
    [RelayCommand]
    void OpenTodayMeals()
    {
        Food.ShowToday();
        Current = Module.Food;
    }

    #endregion

    /// <summary>
    /// The note under the cursor, while its text is being edited — between EnterEdit
    /// and Save or Cancel, exposed so the main window can save it by the keyboard.
    /// </summary>
    [ObservableProperty] NoteTextViewModel? _editingNote;

    /// <summary>
    /// Saves the note being edited.
    /// </summary>
    [RelayCommand]
    Task SaveNote() => EditingNote?.SaveCommand.ExecuteAsync(null) ?? Task.CompletedTask;

    /// <summary>
    /// What Escape does: answers the quit question first, then cancels the note being
    /// edited, then closes the search box.
    /// </summary>
    [RelayCommand]
    void Escape()
    {
        // Escape handles one thing per press, in order: the quit question first, then the note
        // edit, then the search.
        if (IsAskingToQuit) { Stay(); return; }
        if (EditingNote is { } note) { note.CancelCommand.Execute(null); return; }
        CloseSearchCommand.Execute(null);
    }

    /// <summary>
    /// Whether any screen holds changes no device has a copy of yet.
    /// </summary>
    public bool HasUnsavedChanges
        => UnsavedChanges.Within(this).Any(u => u.HasChanges);

    /// <summary>
    /// From the main window's close: answers whether the quit was put off, remembering
    /// what to quit on once the client says. A quit already confirmed goes on.
    /// </summary>
    public bool HoldsQuit(Action quit)
    {
        // Once the client has chosen to quit anyway, the next close request passes straight
        // through. Otherwise the window would ask again when _quit runs.
        if (_quitting) return false;
        // Nothing unsaved means the close goes ahead without a question.
        if (!HasUnsavedChanges) return false;
        _quit = quit;
        IsAskingToQuit = true;
        return true;
    }

    Action? _quit;
    bool _quitting;

    [ObservableProperty] bool _isAskingToQuit;

    [RelayCommand]
    void QuitAnyway()
    {
        IsAskingToQuit = false;
        // The flag is set before _quit runs, because _quit closes the window and calls HoldsQuit
        // again.
        _quitting = true;
        _quit?.Invoke();
    }

    [RelayCommand]
    void Stay() => IsAskingToQuit = false;

    /// <summary>The last message the reporting hook saw — shown until dismissed.</summary>
    [ObservableProperty] string _problem = Problems.Last;

    [RelayCommand]
    void DismissProblem() => Problem = "";

    /// <summary>The calendar cleanup screen; after its write the week, home and search
    /// are read again.</summary>
    public CalendarCleanupViewModel CalendarCleanup { get; }

    public MainViewModel()
    {
        Processes.AppTargets = this;
        CalendarCleanup = new CalendarCleanupViewModel(async () =>
        {
            // What the write changed, read back.
            await Plan.LoadAsync();
            await Home.LoadAsync();
            await Search.LoadAsync();
        });
        Problems.Reported += message =>
            Dispatcher.UIThread.Post(() => Problem = message);
        // What was just put in switches every dashed module on, and the open screens
        // pick up the new standing.
        Licence.Added = LicenceAdded;
        RebuildModules();
        // The first row of the sidebar starts out selected, matching the default Home.
        Modules[0].IsSelected = true;
        // The settings' rows: every module that may be hidden, every name and heading that may be changed.
        foreach (var module in ShownModules.Hideable) ModuleChoices.Add(new ModuleChoice(module));
        foreach (var module in ModuleNames.Renamable) NameChoices.Add(new NameChoice(module));
        foreach (var group in Enum.GetValues<ModuleGroup>()) NameChoices.Add(new NameChoice(group));
        ShownModules.Changed += () =>
        {
            RebuildModules();
            foreach (var choice in ModuleChoices) choice.Refresh();
            // Home reads the modules' places, so its numbers follow the setting.
            _ = Home.LoadAsync();
            _ = Plan.LoadAsync();
            // Search results are filtered again, so results from a module that was just hidden
            // disappear.
            Search.Refilter();
        };
        ModuleNames.Changed += Renamed;
        NoteTextViewModel.EditorChanged += note => EditingNote = note;
        NoteTextViewModel.AnySaved += () => Search.LoadAsync();
        // A wikilink in a card opens what it names.
        MarkdownView.WikilinkClicked += target =>
            _ = OpenWikilinkAsync(target);

        SyncService.Instance.Synced += report =>
            Dispatcher.UIThread.Post(() =>
            {
                UpdateSync();
                // A private sync that applied records reloads every screen. Every report,
                // including an empty one, goes to the calendar publisher.
                if (report.Applied > 0)
                    _ = LoadAsync();
                CalendarPublisher.Shared.Arrived(report);
            });
        SyncService.Instance.Start();
        Ledger.ShoppingLists.Changed += () => { _ = Home.LoadAsync(); };
        // A device checked an item: read again, where the tick was set.
        CalendarPublisher.Shared.ShoppingTicked += () => Dispatcher.UIThread.Post(() =>
        {
            _ = Ledger.ShoppingLists.ReloadAsync();
            _ = Home.LoadAsync();
        });
        // A device ticked a to-do: the plan and today's overview read it again.
        CalendarPublisher.Shared.TasksTicked += () => Dispatcher.UIThread.Post(() =>
        {
            _ = Plan.LoadAsync();
            _ = Home.LoadAsync();
        });

        // A household dealing changed the device table: everything is read again.
        Devices.HouseholdChanged += () => _ = LoadAsync();
        // A space restored from a backup: its devices and screens are read again.
        Backup.SpaceReplaced += async kind =>
        {
            if (AppServices.Business is not null) BusinessDevices.Load();
            if (AppServices.Family is not null) FamilyDevices.Load();
            if (AppServices.Processes is not null) ProcessesDevices.Load();
            if (AppServices.Notfall is not null) NotfallDevices.Load();
            // The space's own follow-up runs after its devices are reloaded. Notfall and Tickets
            // are then read once more, because SpaceChangedAsync only starts a space that still
            // exists.
            await SpaceChangedAsync(kind);
            if (kind == SpaceKind.Notfall) await Notfall.LoadAsync();
            if (kind == SpaceKind.Business) await Tickets.LoadAsync();
        };
        Backup.DatabaseReplaced += async () =>
        {
            Devices.Load();
            await LoadAsync();
        };
        Plan.Changed += () =>
        {
            // The first record on an empty device: everything is read again.
            if (IsEmpty) { _ = LoadAsync(); return; }
            _ = Home.LoadAsync();
            CalendarPublisher.Shared.Soon();
            _ = Trips.LoadAsync();
            _ = Para.LoadAsync();
            _ = Search.LoadAsync();
        };
        Plan.OpenContact += async uid =>
        {
            await People.LoadAsync();
            if (People.Select(uid)) Current = Module.People;
        };
        Plan.OpenTrip += path =>
        {
            Trips.Select(path);
            Current = Module.Trips;
        };
        // Trips turns a day clicked in a period to the week of its file.
        Trips.OpenDay += day =>
        {
            _ = Plan.GoToAsync(day);
            Current = Module.Plan;
        };
        // A click takes the client to the line — in the screen the row actually lives in.
        Plan.OpenMoney += (row, markPaid) =>
        {
            // The row kind picks both the tab and the half: purchases open in Shopping; bills and
            // everything else open in Finance, with other kinds going to Recurring.
            Ledger.ShowTabCommand.Execute(row.Kind == SpendKind.Purchase ? LedgerTab.Purchases
                                          : row.Kind == SpendKind.Bill ? LedgerTab.Bills
                                          : LedgerTab.Recurring);
            Current = row.Kind == SpendKind.Purchase ? Module.Shopping : Module.Finance;
            Ledger.Money.Open(row.Kind, row.Path, markPaid);
        };
        Para.Changed += () =>
        {
            if (IsEmpty) { _ = LoadAsync(); return; }
            _ = Home.LoadAsync();
            _ = Plan.LoadAsync();
            _ = Search.LoadAsync();
            CalendarPublisher.Shared.Soon();
            _ = Ledger.LoadAsync();
        };
        Trips.Changed += () =>
        {
            _ = Home.LoadAsync();
            _ = Plan.LoadAsync();   // The trip crossing in the shown week.
            CalendarPublisher.Shared.Soon();
            _ = Search.LoadAsync();
            _ = Ledger.LoadAsync();
        };
        Ledger.OpenTrip += path =>
        {
            Trips.Select(path);
            Current = Module.Trips;
        };
        Ledger.Changed += () =>
        {
            // The first record on an empty device: everything is read again.
            if (IsEmpty) { _ = LoadAsync(); return; }
            _ = Home.LoadAsync();
            _ = Search.LoadAsync();
            Food.Orders.RefreshBills();
        };
        Food.Changed += () =>
        {
            _ = Home.LoadAsync();
            _ = Ledger.LoadAsync();
            _ = People.LoadAsync();
            _ = Search.LoadAsync();
        };
        Ledger.Money.OpenMealOrder += path =>
        {
            // Food holds the order's editor.
            Food.OpenOrder(path);
            Current = Module.Food;
        };
        People.OpenMealOrder += path =>
        {
            Food.OpenOrder(path);
            Current = Module.Food;
        };
        // The order's bills live in the Money screen; a paid order's bill opens there.
        Food.Orders.BillsOf = Ledger.Money.BillsForMealOrder;
        // Bills for an order can be made only while Finance is shown and the Money screen can
        // edit.
        Food.Orders.CanBill = () => ShownModules.IsShown(Module.Finance) && Ledger.Money.CanEdit;
        Food.Orders.BillWanted += path =>
        {
            // The screen switches only when the bill was actually made or found.
            if (!Ledger.Money.BillForMealOrder(path)) return;
            Ledger.ShowTabCommand.Execute(LedgerTab.Bills);
            Current = Module.Finance;
        };
        Food.Orders.BillOpened += bill =>
        {
            if (!Ledger.Money.OpenBill(bill)) return;
            Ledger.ShowTabCommand.Execute(LedgerTab.Bills);
            Current = Module.Finance;
        };
        People.Changed += () =>
        {
            ContactPublisher.Shared.Soon();
            CalendarPublisher.Shared.Soon();
            _ = Plan.LoadAsync();   // The week's listing cell is marked with the people present.
            _ = Ledger.LoadAsync();
            _ = Search.LoadAsync();
            _ = Trips.LoadAsync();  // The trip sheets' people,
            _ = Food.LoadAsync();   // and the meal plan's.
        };
    }

    /// <summary>The folder picker the view hands in.</summary>
    public IFolderPicker? FolderPicker { get; set; }

    /// <summary>
    /// The household has no data of its own yet, and the file comes down with the first
    /// sync.
    /// </summary>
    public bool WaitsForImport => WaitsForImportOn(IsEmpty, Platform.Store);

    /// One reading apart from its overall module list, testable without the platform's
    /// switch.
    public static bool WaitsForImportOn(bool isEmpty, bool store)
        => isEmpty && !store;

    /// <summary>
    /// True while nothing is here at all: no private records, nothing in the family
    /// space, no processes space.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WaitsForImport))]
    bool _isEmpty = true;

    /// <summary>
    /// True while nothing of the client's own use is here: no notes and no account.
    /// </summary>
    [ObservableProperty]
    bool _privateIsEmpty = true;

    /// <summary>Whether the device is empty, and whether its private part is.</summary>
    public static (bool empty, bool privateEmpty) Emptiness(bool privateHasNotes, bool familyHoldsSomething, bool holdsProcesses = false)
        // Processes count as belonging.
        => (!privateHasNotes && !familyHoldsSomething && !holdsProcesses, !privateHasNotes);

    /// <summary>A per-file pass is under way; the screen keeps the files closed while it is.</summary>
    [ObservableProperty]
    bool _isBusy;

    /// <summary>What the last move of the attachments did.</summary>
    [ObservableProperty] string _attachmentsStatus = "";

    /// <summary>Where the device keeps the files the screens link to.</summary>
    public string AttachmentsText
        => Loc.T("attachments.where", AppServices.AttachmentsRoot);

    /// <summary>Whether the older attachments folder is still there.</summary>
    public bool HasLegacyFiles => AppServices.AttachmentsLegacy is { } root && Directory.Exists(root);

    [RelayCommand]
    async Task MoveFilesUpAsync()
    {
        if (AppServices.AttachmentsLegacy is not { } legacy) return;
        IsBusy = true;
        try
        {
            var root = AppServices.AttachmentsRoot;
            var done = await Task.Run(() => Attachments.MoveUp(root, legacy));
            AttachmentsStatus = Loc.T("attachments.moved", done.Moved, done.Same, done.Kept.Count)
                              + (done.Kept.Count > 0 ? "\n" + string.Join("\n", done.Kept.Take(10)) : "");
        }
        // MoveUp throws — disk full, a name the file system refuses, a permission.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AttachmentsStatus = Loc.T("attachments.failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(HasLegacyFiles));
        }
    }

    /// <summary>
    /// The screen comes up on the processes only on the first load of a device that
    /// holds processes and nothing private, while still on the home screen.
    /// </summary>
    public static bool OpensOnProcesses(bool loadedBefore, bool holdsProcesses, bool privateEmpty, Module current)
        => !loadedBefore && holdsProcesses && privateEmpty && current == Module.Home;

    /// <summary>Loads every screen.</summary>
    public async Task LoadAsync()
    {
        await using var db = AppServices.OpenDb();
        // Accounts count toward private use too.
        var privateHasNotes = await db.Notes.AnyAsync();
        // The accounts query runs only when there are no notes.
        if (!privateHasNotes) privateHasNotes = await db.Accounts.AnyAsync();
        // The private space's own records, days, contacts and to-dos count too: a project, an entry, a person or a to-do made here.
        if (!privateHasNotes) privateHasNotes = await db.Records.AnyAsync() || await db.Periods.AnyAsync() || await db.Contacts.AnyAsync() || await db.Tasks.AnyAsync();
        // Example: no notes or accounts, an empty family space and a processes space give empty
        // false and privateEmpty true.
        var (empty, privateEmpty) = Emptiness(privateHasNotes, await FamilyHoldsSomethingAsync(), !(AppServices.Processes is null));
        IsEmpty = empty;
        PrivateIsEmpty = privateEmpty;
        // While the device waits for its first import, only the Ledger loads further down; the
        // other screens stay unread.
        if (!WaitsForImport)
        {
            await Named("Home", Home.LoadAsync);
            await Named("Plan", Plan.LoadAsync);
            await Named("Para", Para.LoadAsync);
            await Named("Trips", Trips.LoadAsync);
            await Named("Food", Food.LoadAsync);
            await Named("Ledger", Ledger.LoadAsync);
            await Named("People", People.LoadAsync);
            // Cached notes are dropped before Search reloads, so deleted notes do not linger in
            // results.
            Search.ForgetNotes();
            await Named("Search", Search.LoadAsync);
        }
        // A device with only the notfall copy opens on it.
        if (ShowsNotfallOnly(!(AppServices.Notfall is null), empty, !(AppServices.Family is null), !(AppServices.Business is null), !(AppServices.Processes is null)))
        {
            HasNotfall = true;
            RebuildModules();
            Current = Module.Notfall;
        }
        if (WaitsForImport) await Ledger.LoadAsync();
        // The spaces start after the screens load. Each start method returns early when its space
        // is absent, and wires its handlers only once.
        Devices.Load();
        await StartBusinessAsync();
        await StartFamilyAsync();
        await StartNotfallAsync();
        StartSafe();
        StartHealth();
        WatchTheDay();
        await StartProcessesAsync();
        // OpensOnProcesses guards re-entry so a later LoadAsync does not steal a screen
        // the client navigated away to.
        if (OpensOnProcesses(_loaded, HasProcesses, PrivateIsEmpty, Current))
        {
            Current = Module.Processes;
            DevicesTab = DevicesTab.Processes;
        }
        // _loaded is set before RebuildModules, so NotfallOnly can take effect from this rebuild
        // on.
        _loaded = true;
        RebuildModules();
        RefreshLicences();
        UpdateSync();
    }

    #region Health

    bool _healthStarted;
    DispatcherTimer? _healthIdle;
    HealthData.Opened? _healthRecovered;

    private readonly NavItem _healthItem = NavItem.Of(Module.Health);

    public HealthViewModel Health { get; } = new();

    public DevicesViewModel HealthDevices { get; } = new(() => HealthSpace.Current, SealedKind.Health);

    /// <summary>Whether the health module is offered on this device.</summary>
    public bool HealthOffered => HealthSpace.IsOffered;

    /// <summary>The module is on the screen: the space is there, set up. What is on it
    /// waits for the password (<see cref="IsHealthUnlocked"/>).</summary>
    [ObservableProperty] bool _hasHealth = HealthSpace.IsOffered && HealthSpace.IsSetUp;

    /// <summary>The module's private part is in memory.</summary>
    [ObservableProperty] bool _isHealthUnlocked;

    /// <summary>Whether the health space's tab is the open one.</summary>
    public bool IsHealthTab => DevicesTab == DevicesTab.Health;

    /// <summary>Set up or unlocked here, until the next screen switch.</summary>
    [ObservableProperty] string _healthMessage = "";

    /// <summary>Sets up the module on this device.</summary>
    [RelayCommand]
    async Task SetUpHealthAsync()
    {
        HealthMessage = "";
        try
        {
            await HealthSpace.Space.SetUpAsync();
        }
        catch (SecretRefusedException ex)
        {
            Problems.Log(ex);
            // The refusal status is appended in brackets only when the exception carries one.
            HealthMessage = Loc.T("health.refused") + (ex.Status is { } status ? $" ({status})" : "");
            return;
        }
        HasHealth = true;
        StartHealth();
        RebuildModules();
    }

    /// <summary>Presents the module's data and screen, if the space has already been set up.</summary>
    void StartHealth()
    {
        // The flags are read again on every call, so a space set up or removed elsewhere is
        // reflected. Timers and handlers below are created only once.
        HasHealth = HealthSpace.IsOffered && HealthSpace.IsSetUp;
        IsHealthUnlocked = HealthSpace.IsUnlocked;
        if (IsHealthUnlocked) HealthDevices.Load();
        if (_healthStarted) return;
        _healthStarted = true;
        HealthSpace.Space.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            IsHealthUnlocked = HealthSpace.IsUnlocked;
            if (IsHealthUnlocked) HealthDevices.Load();
        });
        HealthDevices.HouseholdChanged += () => _ = Health.LoadAsync();
        HealthDevices.Made += () => _ = WriteHealthRecoveredAsync();
        // Sync after each save.
        Health.Changed += () => HealthSpace.Current?.Sync.SyncAsync();
        // Every 30 s the module is asked whether it has sat idle long enough to lock.
        _healthIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The timer only asks; Health decides whether enough idle time has passed.
        _healthIdle.Tick += (_, _) => _ = Health.LockIfIdleAsync();
        _healthIdle.Start();
        // The program going to the background locks the module at once.
        if (Avalonia.Application.Current?.TryGetFeature(typeof(IActivatableLifetime))
            is IActivatableLifetime activatable)
            activatable.Deactivated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Background)
                    _ = Health.LockCommand.ExecuteAsync(null);
            };
    }

    [ObservableProperty]
    bool _isConfirmingHealthRemoval;

    /// <summary>
    /// What the removal question asks, spelled with the space's standing. Refreshed
    /// where the question is asked.
    /// </summary>
    [ObservableProperty]
    string _healthRemovalText = "";

    [RelayCommand]
    void AskRemoveHealth()
    {
        HealthMessage = "";
        var text = Loc.T("health.remove.confirm");
        // The last-owner warning is added only while this device is the space's last owner.
        if (HealthSpace.Current is { } space && SpaceRemoval.IsLastOwner(space))
            text += " " + Loc.T("spaces.removeLastOwner");
        HealthRemovalText = text;
        IsConfirmingHealthRemoval = true;
    }

    [RelayCommand]
    void CancelRemoveHealth() => IsConfirmingHealthRemoval = false;

    /// <summary>
    /// Takes the module off this device, together with its reminders.
    /// </summary>
    [RelayCommand]
    async Task RemoveHealthAsync()
    {
        IsConfirmingHealthRemoval = false;
        try
        {
            // Reminders are removed only after the space was removed. A failure in either step
            // keeps HasHealth as it was.
            await HealthSpace.Space.RemoveAsync(DateTime.Now);
            await HealthReminders.RemoveAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or SecretRefusedException or SqliteException)
        {
            Problems.Log(ex);
            HealthMessage = Loc.T("spaces.removeFailed", ex.Message);
            return;
        }
        HasHealth = false;
        IsHealthUnlocked = false;
        await Health.LoadAsync();
        RebuildModules();
        HealthMessage = Loc.T("health.removed");
    }

    /// <summary>
    /// The folder a recovery reads from — typed or picked.
    /// </summary>
    [ObservableProperty] string _recoverHealthFolder = "";

    [ObservableProperty] string _recoverHealthCode = "";

    [ObservableProperty] bool _hasHealthRecovered;

    [RelayCommand]
    async Task ChooseRecoverHealthFolderAsync()
    {
        if (AppServices.Picker is not { } picker) return;
        if (await picker.PickFolderAsync(Loc.T("health.recover.folder")) is { } folder)
            RecoverHealthFolder = folder;
    }

    /// <summary>
    /// Reads the remaining copy with the typed code and keeps it until the space is
    /// made on this device.
    /// </summary>
    [RelayCommand]
    async Task CheckHealthRecoveryAsync()
    {
        HealthMessage = "";
        var folder = RecoverHealthFolder.Trim();
        var code = RecoverHealthCode;
        // An empty or blank folder skips the recovery read and counts as not found.
        var found = folder.Length == 0
            ? null
            : await Task.Run(() => HealthData.Recover(folder, code));
        _healthRecovered = found;
        HasHealthRecovered = found is not null;
        HealthMessage = found is null
            ? Loc.T("health.recover.failed")
            : Loc.T("health.recover.found", found.Readings.Count);
        // The code is cleared after every attempt, whether or not it worked.
        RecoverHealthCode = "";
    }

    /// <summary>
    /// Writes what <see cref="CheckHealthRecoveryAsync"/> found into this device's space
    /// and syncs it.
    /// </summary>
    async Task WriteHealthRecoveredAsync()
    {
        // Nothing is written unless a recovery was found and the health space exists. Made
        // triggers this, so the space is usually fresh.
        if (_healthRecovered is not { } found || HealthSpace.Current is not { } space) return;
        try
        {
            await HealthData.WriteRecoveredAsync(space, found);
            HealthMessage = Loc.T("health.recover.written", found.Readings.Count);
        }
        catch (HouseholdException ex)
        {
            Problems.Log(ex);
            HealthMessage = Loc.T($"error.{ex.Error}");
            return;
        }
        // The found copy is dropped only after a successful write, so a failed write can be tried
        // again on the next Made.
        _healthRecovered = null;
        HasHealthRecovered = false;
        await Health.LoadAsync();
        space.Sync.SyncAsync();
    }

    #endregion

    #region Safe

    bool _safeStarted;
    DispatcherTimer? _safeIdle;
    DispatcherTimer? _safeTotp;
    IReadOnlyList<SafeNote>? _recovered;

    private readonly NavItem _safeItem = NavItem.Of(Module.Safe);

    public SafeViewModel Safe { get; } = new();

    public DevicesViewModel SafeDevices { get; } = new(() => SafeSpace.Current, true);

    /// <summary>Whether the secrets module is offered on this device.</summary>
    public bool SafeOffered => SafeSpace.IsOffered;

    /// <summary>The module is on the screen: the space is there, set up.</summary>
    [ObservableProperty] bool _hasSafe = SafeSpace.IsOffered && SafeSpace.IsSetUp;

    /// <summary>The module's content is in memory.</summary>
    [ObservableProperty] bool _isSafeUnlocked;

    /// <summary>Whether the safe space's tab is the open one.</summary>
    public bool IsSafeTab => DevicesTab == DevicesTab.Safe;

    /// <summary>Sets up the module on this device.</summary>
    [RelayCommand]
    async Task SetUpSafeAsync()
    {
        SafeMessage = "";
        try
        {
            await SafeSpace.SetUpAsync();
        }
        catch (SecretRefusedException ex)
        {
            Problems.Log(ex);
            SafeMessage = ex.Shown;
            return;
        }
        HasSafe = true;
        StartSafe();
        RebuildModules();
    }

    /// <summary>Set up or unlocked here, until the next screen switch.</summary>
    [ObservableProperty] string _safeMessage = "";

    /// <summary>Presents the module's data and screen, if the space has already been set up.</summary>
    void StartSafe()
    {
        HasSafe = SafeSpace.IsOffered && SafeSpace.IsSetUp;
        IsSafeUnlocked = SafeSpace.IsUnlocked;
        if (IsSafeUnlocked) SafeDevices.Load();
        if (_safeStarted) return;
        _safeStarted = true;
        SafeSpace.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            IsSafeUnlocked = SafeSpace.IsUnlocked;
            if (IsSafeUnlocked) SafeDevices.Load();
        });
        SafeDevices.HouseholdChanged += () => _ = Safe.LoadAsync();
        SafeDevices.Made += () => _ = WriteRecoveredAsync();
        Safe.Changed += () => SafeSpace.Current?.Sync.SyncAsync();
        // Every 30 s the module is asked whether it has sat idle long enough to lock.
        _safeIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _safeIdle.Tick += (_, _) => _ = Safe.LockIfIdleAsync();
        _safeIdle.Start();
        // One-time codes tick every second while any is shown.
        _safeTotp = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _safeTotp.Tick += (_, _) =>
        {
            // The one-time codes are refreshed only while at least one is shown.
            if (Safe.HasTotp) Safe.Tick();
        };
        _safeTotp.Start();
        // The program going to the background locks the module at once.
        if (Avalonia.Application.Current?.TryGetFeature(typeof(IActivatableLifetime))
            is IActivatableLifetime activatable)
            activatable.Deactivated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Background)
                    _ = Safe.LockCommand.ExecuteAsync(null);
            };
    }

    [ObservableProperty]
    bool _isConfirmingSafeRemoval;

    /// <summary>What the removal question asks, spelled with the space's standing.</summary>
    [ObservableProperty]
    string _safeRemovalText = "";

    [RelayCommand]
    void AskRemoveSafe()
    {
        SafeMessage = "";
        var text = Loc.T("safe.remove.confirm");
        if (SafeSpace.Current is { } space && SpaceRemoval.IsLastOwner(space))
            text += " " + Loc.T("spaces.removeLastOwner");
        SafeRemovalText = text;
        IsConfirmingSafeRemoval = true;
    }

    [RelayCommand]
    void CancelRemoveSafe() => IsConfirmingSafeRemoval = false;

    /// <summary>Takes the module off this device.</summary>
    [RelayCommand]
    async Task RemoveSafeAsync()
    {
        IsConfirmingSafeRemoval = false;
        try
        {
            // A failed removal keeps HasSafe and the unlocked state unchanged.
            await SafeSpace.RemoveAsync(DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or SecretRefusedException or SqliteException)
        {
            Problems.Log(ex);
            SafeMessage = Loc.T("spaces.removeFailed", ex.Message);
            return;
        }
        HasSafe = false;
        IsSafeUnlocked = false;
        await Safe.LoadAsync();
        RebuildModules();
        SafeMessage = Loc.T("safe.removed");
    }

    /// <summary>The folder a recovery reads from — typed or picked.</summary>
    [ObservableProperty] string _recoverFolder = "";

    [ObservableProperty] string _recoverCode = "";

    [ObservableProperty] bool _hasRecovered;

    [RelayCommand]
    async Task ChooseRecoverFolderAsync()
    {
        if (AppServices.Picker is not { } picker) return;
        if (await picker.PickFolderAsync(Loc.T("safe.recover.folder")) is { } folder)
            RecoverFolder = folder;
    }

    /// <summary>
    /// Reads the remaining copy with the typed code and keeps it until the space is
    /// made on this device.
    /// </summary>
    [RelayCommand]
    async Task CheckRecoveryAsync()
    {
        SafeMessage = "";
        var folder = RecoverFolder.Trim();
        var code = RecoverCode;
        // As for health, an empty folder means no recovery read at all.
        var found = folder.Length == 0
            ? null
            : await Task.Run(() => SafeSpace.Recover(folder, code));
        _recovered = found;
        HasRecovered = found is not null;
        SafeMessage = found is null
            ? Loc.T("safe.recover.failed")
            : Loc.T("safe.recover.found", found.Count);
        RecoverCode = "";
    }

    /// <summary>
    /// Writes what <see cref="CheckRecoveryAsync"/> found into this device's space and
    /// syncs it.
    /// </summary>
    async Task WriteRecoveredAsync()
    {
        if (_recovered is not { } notes || SafeSpace.Current is not { } space) return;
        try
        {
            await SafeSpace.WriteRecoveredAsync(space, notes);
            SafeMessage = Loc.T("safe.recover.written", notes.Count);
        }
        catch (HouseholdException ex)
        {
            Problems.Log(ex);
            SafeMessage = Loc.T($"error.{ex.Error}");
            return;
        }
        // Cleared only after success; a failed write keeps the notes for another try.
        _recovered = null;
        HasRecovered = false;
        await Safe.LoadAsync();
        space.Sync.SyncAsync();
    }

    #endregion

    #region Switching space between the two devices of the family

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrivateTab))]
    [NotifyPropertyChangedFor(nameof(IsBusinessTab))]
    [NotifyPropertyChangedFor(nameof(IsFamilyTab))]
    [NotifyPropertyChangedFor(nameof(IsProcessesTab))]
    [NotifyPropertyChangedFor(nameof(IsNotfallTab))]
    [NotifyPropertyChangedFor(nameof(IsShownTab))]
    [NotifyPropertyChangedFor(nameof(IsFoldersTab))]
    DevicesTab _devicesTab;

    /// <summary>Whether the personal device list is the open tab.</summary>
    public bool IsPrivateTab => DevicesTab == DevicesTab.Private;

    /// <summary>The business space's tab.</summary>
    public bool IsBusinessTab => DevicesTab == DevicesTab.Business;

    /// <summary>Whether the support line sits on this device.</summary>
    public bool SupportOffered => Platform.Support;

    /// <summary>The shared space with the other of the family's adult devices.</summary>
    public bool IsFamilyTab => DevicesTab == DevicesTab.Family;
    public bool IsProcessesTab => DevicesTab == DevicesTab.Processes;

    /// <summary>The notfall space's tab.</summary>
    public bool IsNotfallTab => DevicesTab == DevicesTab.Notfall;

    /// <summary>The share screen.</summary>
    public bool IsShownTab => DevicesTab == DevicesTab.Shown;

    /// <summary>The folder doors — only on the operating systems that have them.</summary>
    public bool IsFoldersTab => DevicesTab == DevicesTab.Folders;

    public bool FoldersOffered => Platform.Folders is not null;

    /// <summary>The device's folders; loaded where the tab opens.</summary>
    public DeviceFoldersViewModel DeviceFolders { get; } = new(null);

    /// <summary>
    /// Switching the settings overlay to another space's tab: a pending removal question
    /// and its message give way.
    /// </summary>
    [RelayCommand]
    void ShowDevicesTab(DevicesTab tab)
    {
        DevicesTab = tab;
        // Changing tabs drops any pending removal question and the last removal message.
        RemovingSpace = null;
        SpaceMessage = "";
        // The folders are read only when their tab opens.
        if (tab == DevicesTab.Folders) DeviceFolders.LoadAsync();
    }

    /// <summary>
    /// Which space's tab the removal question stands on — only one question at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemovalText))]
    SpaceKind? _removingSpace;

    [ObservableProperty] string _removalText = "";

    /// <summary>
    /// A result of the last removal, on whichever tab is open now.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpaceMessage))]
    string _spaceMessage = "";

    public bool HasSpaceMessage => SpaceMessage.Length > 0;

    /// <summary>Asks whether the open space shall be taken off this device, words chosen by
    /// its standing, and says when this device is the space's last owner.</summary>
    [RelayCommand]
    void AskRemoveSpace(SpaceKind kind)
    {
        // A space that is not on this device cannot be asked about, so the question is never
        // raised.
        if (SpaceRemoval.SpaceOf(kind) is not { } space) return;
        SpaceMessage = "";
        var text = kind == SpaceKind.Family ? Loc.T("spaces.removeFamily") : Loc.T("spaces.removeAsk");
        if (SpaceRemoval.IsLastOwner(space))
            text += " " + Loc.T("spaces.removeLastOwner");
        RemovalText = text;
        RemovingSpace = kind;
    }

    [RelayCommand]
    void CancelRemoveSpace() => RemovingSpace = null;

    /// <summary>
    /// Takes the open space off this device and sets its module down.
    /// </summary>
    [RelayCommand]
    async Task RemoveSpaceAsync()
    {
        if (RemovingSpace is not { } kind) return;
        // The question closes before the removal awaits, so a second click cannot run it twice.
        RemovingSpace = null;
        try
        {
            await SpaceRemoval.RemoveAsync(kind, DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidOperationException)
        {
            Problems.Log(ex);
            SpaceMessage = Loc.T("spaces.removeFailed", ex.Message);
            return;
        }
        // The modules follow only after a successful removal. On failure, everything stays as it
        // was and only the message shows.
        await SpaceChangedAsync(kind);
        SpaceMessage = Loc.T("spaces.removed");
    }

    /// <summary>
    /// After a space came off or onto this device: the modules follow and the screens
    /// that read it are loaded again.
    /// </summary>
    public async Task SpaceChangedAsync(SpaceKind kind)
    {
        switch (kind)
        {
            case SpaceKind.Business:
                HasBusiness = AppServices.Business is not null;
                if (HasBusiness) await StartBusinessAsync();
                else await Tickets.LoadAsync();
                break;
            case SpaceKind.Family:
                HasFamily = AppServices.Family is not null;
                if (HasFamily) await StartFamilyAsync();
                // Family content feeds many screens and the emptiness flags, so a full load
                // follows either way.
                await LoadAsync();
                break;
            case SpaceKind.Processes:
                HasProcesses = AppServices.Processes is not null;
                if (HasProcesses) await StartProcessesAsync();
                else
                {
                    await Processes.LoadAsync();
                    await Brand.LoadAsync();
                    // A section of a device no longer screening: back to the devices.
                    if (IsPlacesSection || IsBrandSection) Section = SettingsSection.Devices;
                }
                break;
            case SpaceKind.Notfall:
                HasNotfall = AppServices.Notfall is not null;
                if (HasNotfall) await StartNotfallAsync();
                break;
        }
        RebuildModules();
        _ = Plan.LoadAsync();
        _ = Home.LoadAsync();
        _ = Search.LoadAsync();
        // The backup list is rebuilt, so it includes a new space and leaves out a removed one.
        Backup.Load();   // A new or missing space belongs in the copy.
    }

    #endregion

    #region The day turning over by itself

    DayWatch? _dayWatch;
    DispatcherTimer? _dayTimer;

    /// <summary>
    /// Asks after the day whenever the program comes forward and once a minute in
    /// between, so a screen left open over midnight moves on by itself.
    /// </summary>
    void WatchTheDay()
    {
        // Only one watch and one timer are ever made; later loads return here.
        if (_dayWatch is not null) return;
        _dayWatch = new DayWatch(() => AppServices.Today);
        _dayTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _dayTimer.Tick += (_, _) => CheckTheDay();
        _dayTimer.Start();
        if (Avalonia.Application.Current?.TryGetFeature(typeof(IActivatableLifetime))
            is IActivatableLifetime activatable)
            activatable.Activated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Background)
                    Dispatcher.UIThread.Post(CheckTheDay);
            };
    }

    /// <summary>
    /// One reading of the clock, from the minute's tick and from the program coming
    /// forward.
    /// </summary>
    public void CheckTheDay()
    {
        if (_dayWatch is null) return;
        // The time zone is read again before comparing, so a zone change can turn the day without
        // a minute passing.
        DayWatch.ReadTimeZoneAgain();
        // Check reports a turn only once per new day, giving the day before it in previous.
        if (_dayWatch.Check(out var previous))
            _ = DayTurnedAsync(previous, _dayWatch.Seen);
    }

    public async Task DayTurnedAsync(string previous, string today)
    {
        try
        {
            // The plans move on before the reload, so LoadAsync reads the new today.
            Plan.FollowToday(previous, today);
            Food.Plan.FollowToday(previous, today);
            await LoadAsync();
            await Health.LoadAsync();   // With the space unlocked; leaves empty otherwise.
        }
        catch (Exception ex)
        {
            Problems.Report(ex);
        }
    }

    #endregion
}
