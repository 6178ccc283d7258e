using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Sync;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
/// Where Trail keeps its own data, and the database and hybrid clock it uses there.
///
/// Besides the private space there may be a business, a shared, a Notfall and a processes
/// space, each a folder with a database of its own. A module can be assigned to another
/// space for as long as the program runs.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Lazy, so the private space is only built on first use, after AppFolder and DatabaseFile have
    /// their values.
    /// </summary>
    private static readonly Lazy<Workspace> _private = new(() => new Workspace(AppFolder, DatabaseFile));
    private static Workspace? _business;
    private static readonly object _businessLock = new();
    private static Workspace? _family;
    private static Workspace? _notfall;
    private static Workspace? _processes;
    private static readonly Dictionary<Module, Workspace> _assigned = new();

    public static string AppFolder { get; } = Folder();
    /// <summary>
    /// TRAILAPP_DB takes the place of the database file only when it is set and not empty; an empty
    /// value falls back to the one in the data folder.
    /// </summary>
    public static string DatabaseFile { get; } = Environment.GetEnvironmentVariable("TRAILAPP_DB")
                 is { Length: > 0 } env ? env : DataFolder.Database(AppFolder);

    /// <summary>
    /// Where Trail keeps its data: the folder named in TRAILAPP_HOME, else the one the
    /// platform names, along with a note for the user, else one under the local
    /// application data.
    ///
    /// The folder is created where it is missing, and databases kept there under older
    /// names are renamed.
    /// </summary>
    private static string Folder()
    {
        string folder;
        if (Environment.GetEnvironmentVariable("TRAILAPP_HOME") is { Length: > 0 } env)
        {
            folder = env;
        }
        else if (Platform.AppFolder is { } platform)
        {
            (folder, FolderNote) = platform();
        }
        else
        {
            folder = DataFolder.Under(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        // Created before the rename, so the databases are always renamed in a folder that exists,
        // even when it was named by TRAILAPP_HOME.
        Directory.CreateDirectory(folder);
        DataFolder.RenameDatabases(folder);
        return folder;
    }

    public static string? FolderNote { get; private set; }

    /// <summary>The space Trail is in unless asked otherwise: the private one.</summary>
    public static Workspace Private => _private.Value;

    // ───────────────────────────────────────────────────────── spaces of its own

    public static string BusinessFolder => Path.Combine(AppFolder, "business");

    /// <summary>
    /// The business space, if there is one: the second database, or none while it has not
    /// been created or where this build does not support it.
    /// </summary>
    public static Workspace? Business
    {
        get
        {
            // This check comes before the lock, so on a build without support the business space
            // is always null, even where its folder exists.
            if (!Platform.Support) return null;
            lock (_businessLock)
            {
                // The folder is looked at on every read, so deleting it drops the cached space at
                // once and re-creating it builds a new one.
                if (!Directory.Exists(BusinessFolder))
                {
                    _business = null;
                }
                else
                {
                    _business ??= new Workspace(BusinessFolder, null);
                }
                return _business;
            }
        }
    }

    /// <summary>
    /// Create the business space: a folder of its own with its own database in it.
    /// </summary>
    public static Workspace EnableBusiness()
    {
        if (!Platform.Support)
        {
            throw new InvalidOperationException("This build has no Support.");
        }
        Directory.CreateDirectory(BusinessFolder);
        // The getter sees the folder made just above, so it is not null here while the build has
        // support.
        var space = Business!;
        // Opened and disposed once only so that the database file is created in the new folder.
        using (space.OpenDb()) { }
        return space;
    }

    // ─────────────────────────────────────────────────── space shared with others

    public static string FamilyFolder => Path.Combine(AppFolder, "family");

    /// <summary>
    /// The shared space if this device has joined one: it is there as long as its
    /// database file is.
    /// </summary>
    public static Workspace? Family
    {
        get
        {
            // The shared, Notfall and processes spaces take the same lock as the business one, so
            // one lock guards all four cached fields.
            lock (_businessLock)
            {
                // The shared space counts as there only while its database file exists, unlike the
                // business space, whose folder is enough.
                if (!File.Exists(DataFolder.Database(FamilyFolder)))
                {
                    _family = null;
                }
                else
                {
                    _family ??= new Workspace(FamilyFolder, null);
                }
                return _family;
            }
        }
    }

    /// <summary>
    /// Make the shared space's database from the food in the private database.
    /// </summary>
    public static Task<Trail.Data.FoodSpaceCopy> MakeFamilyAsync() =>
        Trail.Data.FoodSpace.MakeAsync(DatabaseFile, DataFolder.Database(FamilyFolder));

    /// <summary>
    /// Put a copy of every picture that the shared space's meals refer to into the
    /// shared space's attachments, where the screens look for it.
    ///
    /// What is there already is kept, what the private space holds is copied over, and
    /// what neither has is listed as missing in what this returns.
    /// </summary>
    public static async Task<Trail.Data.AttachmentCopy> CopyFamilyPicturesAsync()
    {
        var shared = Family;
        // With no shared space there is nothing to copy into, and the result is all zeros with an
        // empty list.
        if (shared is null) return new(0, 0, System.Array.Empty<string>());
        Trail.Data.TrailDb db = shared.OpenDb();
        Trail.Data.StoredFood food;
        // The database is disposed as soon as the food is read, before any file is touched, so no
        // connection stays open during the copying.
        try { food = await Trail.Data.Stores.FoodAsync(db); }
        finally { await db.DisposeAsync(); }
        // What a meal's image refers to can be an emoji, which is not a path and is
        // not copied.
        var wanted = food.Board.Meals.Select(m => ViewModels.ParaCard.PictureOf(m.Image)?.Path)
            .OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        // The files are looked at and copied off the calling thread.
        return await Task.Run(() =>
        {
            var sent = 0; var kept = 0;
            var missing = new List<string>();
            foreach (var path in wanted)
            {
                // A path that does not resolve under the shared attachments is skipped and counted
                // nowhere: it is neither kept, sent nor missing.
                var target = Attachments.Resolve(shared.AttachmentsRoot, path);
                if (target is null) continue;
                // An existing file is never overwritten, so running this again only fills in what
                // is still absent. For example, with five pictures of which two are already there
                // and one is nowhere, the result is sent 2, kept 2, missing 1.
                if (File.Exists(target)) { kept++; continue; }
                var found = Attachments.Locate(Private.AttachmentsRoot, Private.AttachmentsLegacy, path);
                if (found is null) { missing.Add(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Without overwrite, this throws if the file appears between the check above and
                // here, and the whole task fails with it.
                File.Copy(found, target);
                sent++;
            }
            return new Trail.Data.AttachmentCopy(sent, kept, missing);
        });
    }

    /// <summary>
    /// Remove the food records from the private space's database, recorded as deletions,
    /// and say how many.
    ///
    /// Nothing is removed while there is no shared space or it holds no food yet, so the
    /// private food is never the only copy that goes.
    /// </summary>
    public static async Task<int> DropPrivateFoodAsync()
    {
        var shared = Family;
        if (shared is null) return 0;
        // The shared connection is disposed before the private one is opened, so the two databases
        // are never held open together here.
        await using (var sharedDb = shared.OpenDb())
        {
            // Food in the shared space is recognised by the same source the private rows are
            // selected by below. Where the shared database holds none of it, the private rows
            // stay, so dropping them can never leave the food with no copy at all.
            if (!await sharedDb.Records.AnyAsync(r => r.Source == "culitrail")) return 0;
        }
        await using var db = OpenDb();
        var writer = WriterFor(db);
        // Without a writer nothing can be recorded as a deletion, and then nothing is removed and
        // zero is reported.
        if (writer is null) return 0;
        // The keys are read untracked and into a list first, so each delete goes through the
        // writer rather than through this context, and the query is finished before the first
        // delete starts.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "culitrail").Select(r => new { r.Family, r.Uid }).ToListAsync();
        // Each row is deleted on its own and awaited in turn, so a failure part way leaves the
        // earlier deletions recorded and the rest in place.
        foreach (var row in rows) await writer.DeleteAsync(row.Family, row.Uid);
        return rows.Count;
    }

    public static string NotfallFolder => Path.Combine(AppFolder, "notfall");

    /// <summary>The Notfall space, if this device actually has one made of it.</summary>
    public static Workspace? Notfall
    {
        get
        {
            lock (_businessLock)
            {
                if (!File.Exists(DataFolder.Database(NotfallFolder)))
                {
                    _notfall = null;
                }
                else
                {
                    _notfall ??= new Workspace(NotfallFolder, null);
                }
                return _notfall;
            }
        }
    }

    /// <summary>
    /// Make the Notfall space a device has not had: its folder and its database, opened
    /// once so that it exists.
    /// </summary>
    public static Workspace SetUpNotfall()
    {
        Directory.CreateDirectory(NotfallFolder);
        using (Trail.Data.TrailDb.Open(DataFolder.Database(NotfallFolder))) { }
        // The database was just created above, so the getter finds its file and the result is not
        // null.
        return Notfall!;
    }

    /// <summary>Join the shared space if it is not there yet: make its folder and open its database once.</summary>
    public static Workspace JoinFamily()
    {
        Directory.CreateDirectory(FamilyFolder);
        using (Trail.Data.TrailDb.Open(DataFolder.Database(FamilyFolder))) { }
        // The database file made above is what makes the getter return the shared space.
        return Family!;
    }

    public static string ProcessesFolder => Path.Combine(AppFolder, "processes");

    /// <summary>The Processes space, if this device actually has one made of it.</summary>
    public static Workspace? Processes
    {
        get
        {
            lock (_businessLock)
            {
                if (!File.Exists(DataFolder.Database(ProcessesFolder)))
                {
                    _processes = null;
                }
                else
                {
                    _processes ??= new Workspace(ProcessesFolder, null);
                }
                return _processes;
            }
        }
    }

    /// <summary>
    /// Make the Processes space this device has not had: its folder and its database,
    /// opened once so that it exists.
    /// </summary>
    public static Workspace SetUpProcesses()
    {
        Directory.CreateDirectory(ProcessesFolder);
        using (Trail.Data.TrailDb.Open(DataFolder.Database(ProcessesFolder))) { }
        // The database file made above is what makes the getter return the processes space.
        return Processes!;
    }

    /// <summary>
    /// The spaces there are, the private one first, then the business, shared and
    /// processes spaces and any other a module is assigned to.
    ///
    /// For what has to look in all of them, such as the attachments.
    /// </summary>
    public static IReadOnlyList<Workspace> Spaces
    {
        get
        {
            // The private space is always first, so anything looking through this list finds a
            // private copy before any other. The Notfall space is not added here.
            var spaces = new List<Workspace> { Private };
            if (Business is { } business) spaces.Add(business);
            if (Family is { } family) spaces.Add(family);
            if (Processes is { } processes) spaces.Add(processes);
            // An assigned space is added only when it is not already in the list, by reference, so
            // no space appears twice.
            lock (_assigned)
                foreach (var space in _assigned.Values)
                    if (!spaces.Contains(space))
                        spaces.Add(space);
            return spaces;
        }
    }

    // ─────────────────────────────────────────────────────────── assignment

    /// <summary>
    /// The modules a move can address: only food.
    /// </summary>
    public static IReadOnlyList<Module> Movable { get; } = [.. new[]
    {
        Module.Food,
    }];

    /// <summary>
    /// Where a module's data lives, as of now: the space it is assigned to, else the
    /// business space for tickets, the shared space for food, the processes space for
    /// processes, and the private space for everything else.
    /// </summary>
    public static Workspace SpaceOf(Module module)
    {
        lock (_assigned)
        {
            // An assignment wins over every default below, for as long as the program runs; it is
            // not saved.
            if (_assigned.TryGetValue(module, out var space)) return space;
        }
        if (module == Module.Tickets && Business is { } business) return business;
        if (module == Module.Food && Family is { } family) return family;
        if (module == Module.Processes)
            return Processes ?? throw new InvalidOperationException("This device holds no Prozesse space.");
        return Private;
    }

    /// <summary>Where a module's data is kept from now on, or back to the default when <paramref name="space"/> is the private one.</summary>
    public static void Assign(Module module, Workspace space)
    {
        // Only modules in Movable can be assigned. Any other throws before anything changes.
        if (!Movable.Contains(module))
        {
            throw new ArgumentException($"{module} stays in the private space in this version.", nameof(module));
        }
        lock (_assigned)
        {
            // Assigning the private space removes the entry rather than storing it, so SpaceOf
            // goes back to the module's default, which for food is the shared space where there is
            // one.
            if (space is null || ReferenceEquals(space, Private))
            {
                _assigned.Remove(module);
            }
            else
            {
                _assigned[module] = space;
            }
        }
    }

    /// <summary>
    /// A connection to the private space's database.
    /// </summary>
    public static TrailDb OpenDb() => Private.OpenDb();
    /// <summary>A writer for the records of the private space's database.</summary>
    public static IRecordWriter WriterFor(TrailDb db) => Private.WriterFor(db);

    /// <summary>
    /// Where the private space keeps its attachments.
    /// </summary>
    public static string AttachmentsRoot => Private.AttachmentsRoot;
    /// <summary>The place the private space's attachments stood before, to be looked in.</summary>
    public static string AttachmentsLegacy => Private.AttachmentsLegacy;

    /// <summary>
    /// Where an attachment's file is: the first place it is found in any space this
    /// device holds.
    ///
    /// Null where it is nowhere here: then the platform, if it can, is asked to fetch it,
    /// and the copy is not waited for.
    /// </summary>
    public static string? AttachmentFile(string relative)
    {
        // The copies this device already holds.
        var spaces = Spaces;
        // The first space in Spaces that holds the file wins, so a private copy is preferred over
        // any other.
        foreach (var space in spaces)
        {
            var here = space.AttachmentPlaces.Locate(relative);
            if (here is not null) return here;
        }
        // None: the platform is asked to fetch it into the first place that takes it.
        var folders = Platform.Folders;
        if (folders is not null)
            foreach (var space in spaces)
            {
                var wanted = space.AttachmentPlaces.Resolve(relative);
                // The fetch is asked for at most once, for the first space whose path resolves and
                // whose request the platform takes. Null is returned either way, so a caller sees
                // the file only on a later call.
                if (wanted is not null && folders.Fetch(wanted)) break;
            }
        return null;
    }

    /// <summary>How an attachment is added: to the private space's attachments.</summary>
    public static string? AddAttachment(string file, string folder) => Private.AddAttachment(file, folder);

    /// <summary>Set by whoever has something a folder can be chosen in: the App, from what the platform offers.</summary>
    public static IFolderPicker? Picker { get; set; }

    /// <summary>
    /// Whether this build may change recorded data, as the private space says.
    /// </summary>
    public static bool CanEdit => Private.CanEdit;

    /// <summary>
    /// Today, in the device's day, as yyyy-MM-dd.
    ///
    /// TRAILAPP_TODAY, where it holds a date of that length, stands in for it, for what
    /// checks the running program on a given day.
    /// </summary>
    public static string Today
    {
        get
        {
            var forced = Environment.GetEnvironmentVariable("TRAILAPP_TODAY");
            // Only the length of TRAILAPP_TODAY is checked, so any ten characters are returned as
            // they stand, whether or not they form a date.
            return forced is { Length: 10 } ? forced : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public static DeviceSession Device => Private.Device;
    public static HybridClock Clock => Private.Clock;
}

/// <summary>
/// What the platform offers for picking, saving and opening files and folders.
/// </summary>
public interface IFolderPicker
{
    /// <summary>A folder, chosen in the system's own folder dialog.</summary>
    Task<string?> PickFolderAsync(string title);
    /// <summary>Some files, chosen by the user: by default the one file <see cref="PickFileAsync"/> picks, or none.</summary>
    async Task<IReadOnlyList<string>> PickFilesAsync(string title, string pattern = "*") => await PickFileAsync(title, pattern) is { } one ? new[] { one } : System.Array.Empty<string>();
    /// <summary>
    /// The one method a picker must always implement; the default for several files is built on it.
    /// </summary>
    Task<string?> PickFileAsync(string title, string pattern);
    /// <summary>Somewhere to write content to, given the kind of thing saved and its suggested name.</summary>
    Task<string?> SaveFileAsync(string title, string suggestedName, byte[] content, SaveKind kind);
    /// <summary>A saved file opened in whatever the system attaches to its kind.</summary>
    Task<bool> OpenFileAsync(string path);
    /// <summary>A folder opened in the system's file manager.</summary>
    Task<bool> OpenFolderAsync(string path) => Task.FromResult(false);
    /// <summary>A link or another document, that the system opens itself.</summary>
    Task<bool> OpenUriAsync(Uri uri) => Task.FromResult(false);
}

/// <summary>
/// The preferences of this device, kept as JSON in settings.json in Trail's folder.
///
/// A missing or damaged file reads as a device that has asked for nothing.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The path follows AppFolder, so whatever TRAILAPP_HOME names also decides where the
    /// preferences are kept.
    /// </summary>
    private static string File => Path.Combine(AppServices.AppFolder, "settings.json");

    /// <summary>
    /// The preferences as they stand, read under the lock every write takes.
    /// </summary>
    public static AppSettings Load()
    {
        // Reads take the same lock as writes, so a read never sees a file that a write in this
        // process is partway through replacing.
        using var guard = Gate.EnterScope();
        return Read();
    }

    public static void Update(System.Action<AppSettings> change) =>
        UpdateWhen(settings => { change(settings); return true; });

    /// <summary>
    /// Change the preferences if the change, as decided under the very lock that guards
    /// what is read here, still asks for it: nothing is written where it returns false.
    /// </summary>
    public static void UpdateWhen(System.Func<AppSettings, bool> change)
    {
        using var guard = Gate.EnterScope();
        var settings = Read();
        // When the change returns false nothing is written, even where it changed the object it
        // was given.
        if (!change(settings)) return;
        // Written to a scratch file first and then put in place, so a write that is
        // stopped halfway does not leave a file Trail cannot read any more.
        var scratch = $"{File}.{Guid.NewGuid():N}.tmp";
        System.IO.File.WriteAllText(scratch, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // The move replaces settings.json in one step, so a reader sees either the old file or the
        // new one.
        System.IO.File.Move(scratch, File, overwrite: true);
    }

    // Every read and every write of these preferences in this process takes this lock,
    // so a check and the change it decides on are not interleaved with another.
    private static readonly System.Threading.Lock Gate = new();

    private static AppSettings Read()
    {
        // A missing or damaged file is a device that has asked for nothing.
        try
        {
            if (!System.IO.File.Exists(File)) return new AppSettings();
            // A file holding the JSON literal null deserialises to null and is read as the default
            // preferences too.
            return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings();
        }
        catch (System.Text.Json.JsonException) { return new AppSettings(); }
    }

    /// <summary>The mail address of the calendar account this device uses.</summary>
    public string CalendarEmail { get; set; } = "";
    /// <summary>The calendar store read and written, by the calendar's own identifier.</summary>
    public string CalendarSource { get; set; } = "";

    /// <summary>
    /// The calendars, by identifier, that this device does not show.
    /// </summary>
    public List<string> HiddenCalendars { get; set; } = [];

    /// <summary>
    /// Where a new reminder is put, by identifier: empty for the system's default.
    /// </summary>
    public string DefaultCalendar { get; set; } = "";

    /// <summary>
    /// The calendar this device's trips are shown in: empty where none has been chosen.
    /// </summary>
    public string TripsDeviceCalendar { get; set; } = "";

    /// <summary>
    /// Where a hidden list's reminders are moved to, by list identifier, so the same
    /// list is not asked about again.
    /// </summary>
    public Dictionary<string, string> CalendarTargets { get; set; } = [];

    /// <summary>
    /// How early a calendar's reminders alert, by calendar identifier.
    /// </summary>
    public Dictionary<string, int> CalendarAlerts { get; set; } = [];

    /// <summary>The list tasks are taken from: empty for all of them.</summary>
    public string TasksReminderList { get; set; } = "";

    /// <summary>
    /// The list each space keeps its tasks in: by space, the private one as the empty string.
    /// </summary>
    public Dictionary<string, string> TaskListsBySpace { get; set; } = [];

    /// <summary>
    /// The task lists, by identifier, that a space has left behind.
    /// </summary>
    public List<string> TaskListsLeft { get; set; } = [];

    /// <summary>
    /// The list each space's articles are put in: by space, the private one as the empty string.
    /// </summary>
    public Dictionary<string, string> ShoppingReminderLists { get; set; } = [];

    /// <summary>
    /// The shopping lists, by identifier, that a space has left behind.
    /// </summary>
    public List<string> ShoppingListsLeft { get; set; } = [];

    /// <summary>The account contacts are kept in, shown from and added to.</summary>
    public string ContactsAccount { get; set; } = "";

    /// <summary>The calendar birthdays and anniversaries are shown and entered in.</summary>
    public string OccasionsDeviceCalendar { get; set; } = "";

    /// <summary>How early an occasion alerts, in minutes: nine hours before by default.</summary>
    public int? OccasionsAlert { get; set; } = -(9 * 60);

    /// <summary>The list of whoever is travelling.</summary>
    public string TravellersList { get; set; } = "";

    /// <summary>The list the week's meals are put in: empty for the default one.</summary>
    public string MealPlanList { get; set; } = "";

    /// <summary>The answers a person has taught the import, and to which account each led.</summary>
    public List<SavedImportRule> ImportRules { get; set; } = [];

    /// <summary>
    /// The folder backups go to: empty where unset.
    /// </summary>
    public string BackupFolder { get; set; } = "";

    /// <summary>A notice kept to be shown later.</summary>
    public string SheetNotice { get; set; } = "";
    public bool KnowsShopping { get; set; }
    public bool MoveChosenFiles { get; set; }
    public bool HealthReminderNames { get; set; }
    public bool HealthReadApple { get; set; }

    /// <summary>How far back the plan is read: four weeks by default.</summary>
    public int FoodActivityWeeks { get; set; } = 4;

    /// <summary>The modules this device does not show.</summary>
    public List<string> HiddenModules { get; set; } = [];

    /// <summary>The names this device gives a module's entry instead of its own, by module.</summary>
    public Dictionary<string, string> ModuleNames { get; set; } = [];

    /// <summary>
    /// When this device's trial started: empty while it has none.
    /// </summary>
    public string LicenceTrialStart { get; set; } = "";

    /// <summary>
    /// The latest day the licensing has seen on this device, kept so a restart still knows it.
    /// </summary>
    public string LicenceLatestDay { get; set; } = "";

    /// <summary>
    /// The import profiles this device has adopted for statements, by number.
    /// </summary>
    public Dictionary<int, string> StatementProfiles { get; set; } = [];

    /// <summary>
    /// The folder each space's pictures are taken from, by its data folder's name.
    ///
    /// Empty where nobody has said so.
    /// </summary>
    public Dictionary<string, string> PlaceFolders { get; set; } = [];

    /// <summary>
    /// Where invoice documents are kept, on a device that keeps them in a folder of its own.
    /// </summary>
    public string FinanceDocumentsFolder { get; set; } = "";

    /// <summary>The process last shown.</summary>
    public string LastProcess { get; set; } = "";

    /// <summary>How early trips alert, in minutes: none where unset.</summary>
    public int? TripsAlert { get; set; }
    /// <summary>The sources this device reads health data from.</summary>
    public List<string> HealthAppleSources { get; set; } = [];
}

/// <summary>One taught answer, as it is kept: the text matched and the account it leads to.</summary>
public sealed record SavedImportRule(string Match, int Account);
