using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Print.Layout;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// The Tresor — a household's own <b>sealed space</b>, next to the shared household: its
/// own folder and its own key. Nobody who does not hold the key can read it.
/// <para>Whether to offer it at all is not the app's to decide: where there is no place for
/// the key — a platform without the device's secure store, or without the space's
/// encryption (<see cref="SpaceCrypto"/>) — the offer is simply not there.</para>
/// </summary>
public static class SafeSpace
{
    /// <summary>The Keychain entry that holds the Safe's key.</summary>
    public const string DefaultKeychainService = "SelvoRio Tresor";

    public static readonly SealedSpace Space = new(
        "safe", DefaultKeychainService, () => Loc.T("safe.unlockReason"), () => BackupService.SafeFolder);

    public static TimeSpan IdleLimit => SealedSpace.IdleLimit;
    public static string Folder => Space.Folder;
    public static string DatabaseFile => Space.DatabaseFile;
    public static string KeychainServiceName => Space.KeychainServiceName;

    /// <summary>The Keychain entry that holds a space's key on this device. The default
    /// name, except beside a second copy of the app's folder; there a suffix naming that
    /// folder keeps the two apart.</summary>
    public static string KeychainService(string appFolder, string ownFolder) =>
        SealedSpace.KeychainService(DefaultKeychainService, appFolder, ownFolder);

    public static bool IsOffered => Space.IsOffered;
    public static bool IsSetUp => Space.IsSetUp;
    public static Workspace? Current => Space.Current;
    public static bool IsUnlocked => Space.IsUnlocked;
    public static event Action Changed
    {
        add => Space.Changed += value;
        remove => Space.Changed -= value;
    }

    internal static Func<DateTime> Clock
    {
        get => Space.Clock;
        set => Space.Clock = value;
    }

    /// <summary>Note that the Safe was just used.</summary>
    public static void Touch() => Space.Touch();

    /// <summary>Has been open and untouched longer than <see cref="IdleLimit"/>.</summary>
    public static bool IsIdle => Space.IsIdle;

    /// <summary>Opens the Tresor. While it is open, asking again changes nothing.</summary>
    public static Task<Workspace> UnlockAsync() => Space.UnlockAsync();

    /// <summary>Closes it: the exchange stops and the space is released.</summary>
    public static Task LockAsync() => Space.LockAsync();

    /// <summary>Sets the Tresor up, creating its folder, store and key; if it is already set
    /// up, unlocks it.</summary>
    public static Task<Workspace> SetUpAsync() => Space.SetUpAsync();

    /// <summary>Creates a household for the space and seals it right away; returns the
    /// recovery code.</summary>
    public static string MakeHousehold(
        Workspace space, string sharedFolder, string memberId, string memberName)
        => SealedSpace.MakeHousehold(space, sharedFolder, memberId, memberName);

    /// <summary>Turns encryption on and gives the household a new recovery code. The code is
    /// returned for the dialog to show.</summary>
    public static string Seal(Workspace space) => SealedSpace.Seal(space);

    /// <summary>Whether <paramref name="space"/>'s household encrypts and this device holds
    /// the current key — so an entry can be written here at all.</summary>
    public static bool CanWrite(Workspace space) => SealedSpace.CanWrite(space);

    /// <summary>A note's title and text, sealed under the current key.</summary>
    public static Dictionary<string, JsonElement> Sealed(
        Workspace space, Guid uid, string title, string text) => Sealed(space, new SafeNote(uid, title, text), null);

    /// <summary>The note's fields in their sealed form: the title always; for a new note the
    /// text and every field with a value, else only the fields that changed.</summary>
    public static Dictionary<string, JsonElement> Sealed(
        Workspace space, SafeNote note, SafeNote? before)
    {
        // This throws when the household does not encrypt or this device lacks the current key,
        // before any field is sealed.
        var (keyId, key) = SealedSpace.CurrentKey(space);
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in SafeStore.Fields)
        {
            var value = note.Get(field);
            // The title is always sealed, since reading a note rests on it. A new note also gets
            // its text and every non-empty field; an edit gets only the fields whose value
            // changed.
            if (field == "title" || (before is null ? field == "text" || value.Length > 0 : value != before.Get(field)))
                values[field] = SealedSpace.SealField(keyId, key, note.Uid, field, value);
        }
        return values;
    }

    /// <summary>Sealed notes with their fields open, ordered by title; and how many of the
    /// stored notes could not be opened here.</summary>
    public static async Task<(IReadOnlyList<SafeNote> Notes, int Unreadable)> NotesAsync(Workspace space)
    {
        // The database is only needed for the read; it is released before the slower opening of
        // fields begins.
        var stored = space.OpenDb();
        IReadOnlyList<SealedNote> rows;
        try
        {
            rows = await SafeStore.ReadAsync(stored);
        }
        finally { if (stored is not null) await stored.DisposeAsync(); }
        var keys = space.Device.SpaceKeys;
        var notes = new List<SafeNote>();
        var unreadable = 0;
        // Title first: if it does not open under the keys here, the note is counted,
        // not shown as an empty one.
        foreach (var row in rows)
        {
            if (SafeSeal.Open(keys, row.Uid, "title", row.Title) is not { })
            {
                unreadable++;
                continue;
            }
            // A field other than the title that does not open reads as empty, so the note still
            // shows.
            notes.Add(SafeNote.From(row.Uid, f => SafeSeal.Open(keys, row.Uid, f, row.Values[f]) ?? ""));
        }
        // Ordering follows the current culture and ignores case.
        return ([.. notes.OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase)], unreadable);
    }

    /// <summary>Every earlier version of one note, newest first, its fields open with the
    /// keys held here.</summary>
    public static Task<IReadOnlyList<SafeVersion>> HistoryAsync(Workspace space, Guid uid) => Task.Run<IReadOnlyList<SafeVersion>>(() =>
    {
        // Without a device folder or a trusted household there is no history to read, and an empty
        // list comes back.
        if (space.Device.Folder is not { } folder || space.Device.Trust is not { } trust)
            return [];
        var keys = space.Device.SpaceKeys;
        var changes = SafeHistory.Read(folder, trust.Trusted, keys);
        IReadOnlyList<SafeVersion> versions = SafeHistory.Versions(changes, uid, keys);
        return versions.Reverse().ToList();  // the walk is oldest-first; the dialog reads newest first
    });

    /// <summary>How a device reads in the household — the name it has there, else its id.</summary>
    public static string DeviceName(Workspace space, string deviceId) =>
        SealedSpace.DeviceName(space, deviceId);

    /// <summary>The current notes of a household in an old folder, opened with its recovery
    /// code. Null when the folder holds no household or the code opens nothing.</summary>
    public static IReadOnlyList<SafeNote>? Recover(string oldFolder, string code)
    {
        var folder = new ChangeFolder(oldFolder);
        // A folder without a household and a code that yields no keys both give null, so the
        // caller cannot tell the two apart.
        if (folder.ReadHousehold() is not { } household)
            return null;
        var keys = RecoveryCode.Keys(household.Encryption, code);  // empty: a wrong code
        if (keys.Count == 0)
            return null;
        return SafeHistory.Current(SafeHistory.Read(folder, household, keys), keys);
    }

    /// <summary>Takes the Safe away from this device (<see cref="SealedSpace.RemoveAsync"/>),
    /// a final backup included.</summary>
    public static Task RemoveAsync(DateTime now) => Space.RemoveAsync(now);

    /// <summary>Writes back notes read by <see cref="Recover"/>, each under its own identity.</summary>
    public static async Task WriteRecoveredAsync(Workspace space, IEnumerable<SafeNote> notes)
    {
        var db = space.OpenDb();
        try
        {
            // Checked before any note is written, so a device that may not write changes nothing.
            var writer = space.WriterFor(db) ?? throw new HouseholdException(
                HouseholdError.NotAMember, "This device may not write in the Tresor.");
            foreach (var note in notes)
                await writer.EditAsync("safe", note.Uid, Sealed(space, note, null));
        }
        finally { if (db is not null) await db.DisposeAsync(); }
    }
}

/// <summary>
/// A sealed space of its own folder, with its key kept in the device's secure store.
/// </summary>
public sealed class SealedSpace
{
    public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(5);

    private readonly Func<string> _unlockReason;
    private readonly Func<string> _backupFolder;
    private readonly object _gate = new();
    private DateTime _lastUse = DateTime.MinValue;

    public SealedSpace(string folderName, string defaultService, Func<string> unlockReason, Func<string> backupFolder)
    {
        _unlockReason = unlockReason;
        _backupFolder = backupFolder;
        FolderName = folderName;
        DefaultService = defaultService;
        Clock = () => DateTime.UtcNow;
    }

    public string FolderName { get; }
    public string Folder => Path.Combine(AppServices.AppFolder, FolderName);
    public string DatabaseFile => DataFolder.Database(Folder);
    public string DefaultService { get; }
    public string BackupFolder => _backupFolder();
    public string KeychainServiceName => ForThisFolder(DefaultService);

    public static string ForThisFolder(string defaultService) =>
        KeychainService(defaultService, AppServices.AppFolder,
            DataFolder.Under(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));

    /// <summary>The default name, or — when the app's folder is not its own one — the
    /// default name with that folder appended.</summary>
    public static string KeychainService(string defaultService, string appFolder, string ownFolder)
    {
        static string Clean(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Paths are made full and stripped of their trailing separator before an ordinal
        // comparison, so "/a/b/" and "/a/b" count as the same folder; a difference in case does
        // not.
        return string.Equals(Clean(appFolder), Clean(ownFolder), StringComparison.Ordinal)
            ? defaultService
            : defaultService + " (" + Clean(appFolder) + ")";
    }

    public ISecretItem? Secret() => Platform.Secret?.Invoke(DefaultService);

    public bool IsOffered => Platform.Secret != null && SpaceCrypto.IsSupported;
    public bool IsSetUp => File.Exists(DatabaseFile);
    public Workspace? Current { get; private set; }
    public bool IsUnlocked => Current != null;
    public event Action? Changed;

    internal Func<DateTime> Clock { get; set; }

    public void Touch() => _lastUse = Clock();

    /// <summary>
    /// Never idle while locked. _lastUse starts at DateTime.MinValue, so an unlocked space not yet
    /// touched would count as idle at once; every open path touches it.
    /// </summary>
    public bool IsIdle => IsUnlocked && Clock() - _lastUse > IdleLimit;

    public async Task<Workspace> UnlockAsync()
    {
        // Opening an open space counts as using it and returns the same Workspace.
        if (Current is { } open)
        {
            Touch();
            return open;
        }
        if (!IsSetUp)
            throw new InvalidOperationException("The space '" + FolderName + "' is not set up on this device.");
        var opened = await Task.Run(() => Open(false));
        lock (_gate)
        {
            // Another call may have opened the space while this one awaited Open; that copy wins,
            // and ours is closed so that only one Workspace ever holds the folder.
            if (Current is { } other)
            {
                opened.Close();
                return other;
            }
            Current = opened;
        }
        Touch();
        Changed?.Invoke();
        return opened;
    }

    public async Task LockAsync()
    {
        Workspace? space;
        // Current is taken and cleared under the gate, so of two concurrent calls only one gets
        // the space and stops it; the other returns at once.
        lock (_gate)
        {
            space = Current;
            Current = null;
        }
        if (space is null)
            return;
        // The exchange stops before the space closes, so it never runs against a closed store.
        await space.Sync.StopAsync();
        space.Close();
        Changed?.Invoke();
    }

    public async Task<Workspace> SetUpAsync()
    {
        if (!IsOffered)
            throw new InvalidOperationException("The space '" + FolderName + "' is not offered on this device.");
        if (IsSetUp)
            return await UnlockAsync();
        var created = await Task.Run(() =>
        {
            Directory.CreateDirectory(Folder);
            var space = Open(true);
            // Opening the database once creates its file, which is what IsSetUp checks; the key is
            // loaded before that, so a space whose key cannot be stored never counts as set up.
            using (TrailDb.Open(DatabaseFile)) { }
            return space;
        });
        lock (_gate)
        {
            Current = created;
        }
        Touch();
        Changed?.Invoke();
        return created;
    }

    private Workspace Open(bool allowNewKeys)
    {
        var keys = new SealedKeyStore(
            Secret() ?? throw new InvalidOperationException("The space '" + FolderName + "' has no place for its keys on this device."),
            _unlockReason,
            allowNewKeys || !File.Exists(Path.Combine(Folder, "device.json")));
        var space = new Workspace(Folder, DatabaseFile, keys);
        // Reading the key here, inside Task.Run, keeps the secure-store prompt and its wait off
        // the caller's thread.
        _ = space.Device.Key;  // loads the key now, off the caller's thread
        return space;
    }

    public static string MakeHousehold(Workspace space, string sharedFolder, string memberId, string memberName)
    {
        space.Device.CreateHousehold(sharedFolder, memberId, memberName);
        return Seal(space);
    }

    public static string Seal(Workspace space)
    {
        if (!space.Device.Encrypts)
            space.Device.SetEncryption(true);
        var code = RecoveryCode.New();
        space.Device.SetRecovery(code);
        return code;
    }

    public static bool CanWrite(Workspace space) =>
        space.CanEdit
        && space.Device.Trust?.Trusted.Encryption is { On: true } encryption
        && space.Device.SpaceKeys.ContainsKey(encryption.Current);

    public static (int KeyId, byte[] Key) CurrentKey(Workspace space)
    {
        if (space.Device.Trust?.Trusted.Encryption is not { On: true } encryption)
            throw new HouseholdException(HouseholdError.NotEncrypted, "The space does not encrypt yet.");
        if (!space.Device.SpaceKeys.TryGetValue(encryption.Current, out var key))
            throw new HouseholdException(HouseholdError.NotEncrypted, "This device has no key for the space yet.");
        return (encryption.Current, key);
    }

    public static JsonElement SealField(int keyId, byte[] key, Guid record, string field, string value) =>
        JsonSerializer.SerializeToElement(SafeSeal.Seal(keyId, key, record, field, value));

    public static string DeviceName(Workspace space, string deviceId) =>
        space.Device.Trust?.Trusted.DeviceOf(deviceId) is { } found ? found.Item2.Name : deviceId;

    /// <summary>Locks the space, takes a last backup, moves its folder aside and deletes its
    /// key from the secure store.</summary>
    public async Task RemoveAsync(DateTime now)
    {
        // The space is locked first, so nothing writes to the database while it is backed up and
        // moved.
        await LockAsync();
        await Task.Run(() =>
        {
            if (File.Exists(DatabaseFile))
                Backups.Take(DatabaseFile, BackupFolder, now);
            // Pooled SQLite connections keep the database file open; they are cleared first, so
            // that the folder can be moved.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(Folder))
            {
                Directory.CreateDirectory(SpaceRemoval.RemovedFolder);
                // The folder is moved aside, not deleted, under a name stamped with the removal
                // time to the second, e.g. "safe-20250102-030405"; two removals within one second
                // would collide.
                Directory.Move(Folder, Path.Combine(SpaceRemoval.RemovedFolder, $"{FolderName}-{now:yyyyMMdd-HHmmss}"));
            }
            // The key goes last, after the backup and the move, so a failure earlier leaves the
            // key with the data it opens.
            Secret()?.Delete();
        });
        Changed?.Invoke();
    }

    internal void BackUp(DateTime now, bool force)
    {
        // A forced backup skips only the due check, never the set-up check: with no database there
        // is nothing to back up.
        if (!IsSetUp || !force && !Backups.Due(BackupFolder, now))
            return;
        Backups.Take(DatabaseFile, BackupFolder, now);
        // After every backup the folder is pruned with the limits 14 and 12.
        Backups.Prune(BackupFolder, 14, 12);
    }
}

/// <summary>A space's key is not in the device's secure store.</summary>
public sealed class SpaceKeysMissingException : Exception
{
    public SpaceKeysMissingException() : base("The space's keys are not in the Keychain on this device.") { }
}

/// <summary>
/// A key store kept in the platform's encrypted store. Its whole content — one key per
/// device — is stored as one item, read once, rewritten when a key is added.
/// </summary>
internal sealed class SealedKeyStore(ISecretItem item, Func<string> reason, bool allowNew) : IKeyStore
{
    private Dictionary<string, string>? _keys;

    /// <summary>
    /// The item is read once, on first need, and cached; an empty or missing item gives an empty
    /// map, so the secure store is asked for it only once per store.
    /// </summary>
    private Dictionary<string, string> Keys() => _keys ??= item.Read(reason()) is { } bytes
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(bytes) ?? new(StringComparer.Ordinal)
        : new(StringComparer.Ordinal);

    /// <summary>
    /// A known device returns its key; an unknown one returns null only when new keys are allowed,
    /// which tells the caller to make one.
    /// </summary>
    public string? Load(string deviceId) => Keys().TryGetValue(deviceId, out var key) ? key : allowNew ? null : throw new SpaceKeysMissingException();

    public void Save(string deviceId, string privateKey)
    {
        var keys = Keys();
        keys[deviceId] = privateKey;
        // The whole map is rewritten as one item, so every key already read is kept beside the new
        // one.
        item.Write(JsonSerializer.SerializeToUtf8Bytes(keys));
    }
}

/// <summary>
/// The frame printed sheets carry: date, page numbering and the notice at the foot.
/// </summary>
public static class SheetFrames
{
    /// <summary>A sheet's document info: its title, the licence holder (if any), the time
    /// it was made and its frame.</summary>
    public static PdfInfo Info(string title, bool headerFromSecond = false)
    {
        var now = DateTime.Now;
        return new(title, Holder(), now, For(now, headerFromSecond));
    }

    /// <summary>The frame alone, dated <paramref name="made"/>.</summary>
    public static PageFrame For(DateTime made, bool headerFromSecond = false) =>
        new(Formats.Date(made.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), Loc.T("print.pageOf"), Notice(made.Year), headerFromSecond);

    /// <summary>The notice for the current licences and settings; the "made with" notice
    /// when the licences cannot be read.</summary>
    public static string Notice(int year)
    {
        Trail.Licensing.Entitlements verdict;
        // Any failure reading the licences is logged and the sheet falls back to the "made with"
        // notice; printing never fails over it.
        try { verdict = Licences.Current; }
        catch (Exception problem) { Problems.Log(problem); return Loc.T("print.madeWith"); }
        return Notice(verdict, AppSettings.Load().SheetNotice, year);
    }

    /// <summary>Without a bought licence the "made with" notice; with one, the custom text,
    /// else the copyright line, with <c>{year}</c> replaced by the year and
    /// <c>{licensee}</c> by the licensee.</summary>
    public static string Notice(Trail.Licensing.Entitlements verdict, string? custom, int year) =>
        Bought(verdict) is not { } licence
            ? Loc.T("print.madeWith")
            : (string.IsNullOrWhiteSpace(custom) ? Loc.T("print.copyright") : custom.Trim())
                .Replace("{year}", year.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{licensee}", licence.Licensee.Display, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a bought licence names a holder.</summary>
    public static bool Licensed => Holder() is not null;

    static string? Holder()
    {
        // A licence whose licensee shows an empty name counts as having no holder.
        try { var holder = Bought(Licences.Current)?.Licensee.Display; return holder is { Length: > 0 } ? holder : null; }
        catch (Exception problem) { Problems.Log(problem); return null; }
    }

    /// <summary>The credit, printed only without a licence.</summary>
    public static string Credit(string credit) => Licensed ? "" : credit;

    /// <summary>The first in-force licence that is not an evaluation.</summary>
    public static Trail.Licensing.License? Bought(Trail.Licensing.Entitlements verdict) =>
        verdict.InForce.FirstOrDefault(licence => !licence.IsEvaluation);
}
