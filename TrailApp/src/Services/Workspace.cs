using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Trail.Data;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// The open store of this installation: its folder, its database, the device session and clock.
/// </summary>
/// <remarks>
/// A value passed by reference rather than a static, so a second in-process run stands on its own
/// instead of inheriting another's store.
/// </remarks>
public sealed class Workspace
{
    private readonly Lazy<DeviceSession> _device;
    private readonly Lazy<HybridClock> _clock;
    private SyncService? _sync;

    public Workspace(string folder, string? databaseFile = null, IKeyStore? keys = null)
    {
        Folder = folder;
        // Made before anything opens the database or device session inside it.
        Directory.CreateDirectory(folder);
        DatabaseFile = databaseFile ?? DataFolder.Database(folder);
        // A test passes a key store of its own; the product passes none.
        _device = new Lazy<DeviceSession>(() =>
            DeviceSession.Open(Folder, Platform.DeviceName?.Invoke() ?? Environment.MachineName, keys));
        // The clock is stamped with the device id, so making it opens the device session too.
        _clock = new Lazy<HybridClock>(() => new HybridClock(Device.Key.DeviceId));
    }

    public string Folder { get; }

    /// <summary>Where attachments are kept, worked out from this folder and the shared folder.</summary>
    public string AttachmentsRoot => Attachments.Root(Folder, Device.Profile.SharedFolder);

    /// <summary>Where the files were kept before the root rule arrived; read from and answered for.</summary>
    public string AttachmentsLegacy => Attachments.Legacy(Device.Profile.SharedFolder);

    /// <summary>The folder financial attachments are sent to, or none.</summary>
    public static string? FinanceFolder => AppSettings.Load().FinanceDocumentsFolder is { Length: > 0 } path ? path : null;

    /// <summary>The places attachments are kept.</summary>
    public AttachmentRoots AttachmentPlaces => new(AttachmentsRoot, AttachmentsLegacy, FinanceFolder, false);

    /// <summary>
    /// Keeps the file in the folder's place and returns the name it is kept under; a financial
    /// document with nowhere to go is refused with <see cref="FinanceFolderMissingException"/>.
    /// Where chosen files are moved, the original is let go afterwards.
    /// </summary>
    public string AddAttachment(string file, string folder)
    {
        var places = AttachmentPlaces;
        // The store is opened only when a financial document has no folder set, to ask whether the
        // records keep such documents outside.
        if (Attachments.IsFinance(folder) && places.Finance is null)
        {
            // Asked of the records only when one is actually going where there is no place.
            using var open = OpenDb();
            places = places with { FinanceOutside = Stores.FinanceDocumentsOutside(open) };
            // Still no place once the records are asked: refused before any file is written.
            if (places.PlaceOf(folder) is null)
                throw new FinanceFolderMissingException(Loc.T("financeDocs.refused"));
        }
        string name = places.Add(file, folder);
        // A file already inside a kept place is never deleted, or moving it onto itself would lose
        // it.
        if (MovesChosenFiles && !places.Holds(file)) LetGo(file);
        return name;
    }

    /// <summary>
    /// Whether chosen files are moved rather than copied: only where the platform hands over the
    /// picked file itself rather than a copy, and the setting asks for it.
    /// </summary>
    public static bool MovesChosenFiles =>
        !Platform.CopyPickedFiles && AppSettings.Load().MoveChosenFiles;

    /// <summary>
    /// Deletes a chosen file once it is kept. A file that cannot be deleted is left standing and
    /// reported.
    /// </summary>
    private static void LetGo(string file)
    {
        try { File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problems.Report(new IOException(
                Loc.T("attachments.moveKept", Path.GetFileName(file), e.Message), e));
        }
    }

    /// <summary>The path the store opens at.</summary>
    public string DatabaseFile { get; }

    /// <summary>Opens the store.</summary>
    public TrailDb OpenDb() => TrailDb.Open(DatabaseFile);

    /// <summary>Closes the device session, if one was opened.</summary>
    public void Close() { if (_device.IsValueCreated) _device.Value.Dispose(); }

    /// <summary>The keys of this installation, made on first start.</summary>
    public DeviceSession Device => _device.Value;

    /// <summary>The clock for records this device makes.</summary>
    public HybridClock Clock => _clock.Value;

    /// <summary>This device's sync service, made on the first ask rather than at open.</summary>
    public SyncService? Sync => _sync ??= new SyncService(this);

    /// <summary>
    /// The writer changes go through: a local one on a device that does not sync, the sync engine
    /// on one that does, none otherwise; the licence gate wraps whichever it is.
    /// </summary>
    public IRecordWriter WriterFor(TrailDb db)
    {
        // Only a local device or a syncing one gets a writer; every other state gets none, which
        // the gate is handed as is.
        IRecordWriter writer = Device.Status switch
        {
            DeviceStatus.Alone => new LocalWriter(db),
            DeviceStatus.Owner or DeviceStatus.Editor => Device.Engine(db, Clock),
            _ => null!
        };
        return Licences.Gate(writer);
    }

    /// <summary>
    /// Offers a copy of this device's store to the household's shared folder; nothing where the
    /// device does not sync, has no folder, or encrypts without a key for the space.
    /// </summary>
    public Task<CopyManifest?> OfferCopyAsync()
    {
        // An encrypting device without a key for the current space offers nothing rather than an
        // unsealed copy.
        if (Device.Status is not (DeviceStatus.Owner or DeviceStatus.Editor) ||
            Device.Folder is not { } folder || (Device.Encrypts && CopySeal() is null)) return Task.FromResult<CopyManifest?>(null);
        // The copy is built off the calling thread since it reads the whole database file.
        return Task.Run(() => HouseholdCopy.Offer(folder, Device.Key, DatabaseFile, DateTimeOffset.Now, CopySeal()));
    }

    // Only a key this device holds for the space's current encryption is sealed with.
    private (int Index, byte[] Key)? CopySeal() =>
        Device.Trust?.Trusted.Encryption is { On: true, Current: var current }
            && Device.SpaceKeys.TryGetValue(current, out byte[]? key) ? (current, key) : null;

    /// <summary>This device's own copy manifest on the shared folder; nothing where there is no folder.</summary>
    public CopyManifest? OwnCopy() => Device.Folder?.ReadCopyManifests().FirstOrDefault(m => m.Device == Device.Key.DeviceId);

    /// <summary>
    /// The newest copy on offer in the shared folder, or none where the household is not trusted,
    /// there is no folder, or the device does not sync.
    /// </summary>
    public OfferedCopy? CopyOnOffer()
    {
        // A folder copy or local device neither offers nor takes household copies.
        if (Device.Trust is not { } trust || Device.Folder is not { } folder || Device.Status is DeviceStatus.Alone or DeviceStatus.Waiting) return null;
        return HouseholdCopy.Newest(folder, trust.Trusted, Device.Key.DeviceId);
    }

    /// <summary>
    /// Whether this device needs the household's copy; never where there is no shared folder or the
    /// device does not sync.
    /// </summary>
    public async Task<bool> NeedsCopyAsync()
    {
        if (Device.Folder is not { } folder || Device.Status is DeviceStatus.Alone or DeviceStatus.Waiting) return false;
        // The store is opened only after the cheap checks pass, and closed once the answer is in.
        await using TrailDb db = OpenDb();
        return await HouseholdCopy.NeedsCopyAsync(folder, db, Device.Key.DeviceId);
    }

    /// <summary>
    /// Whether the records may be changed here: on a device in a state that has a writer, and only
    /// while the licence allows writing at all.
    /// </summary>
    public bool CanEdit => Device.Status is DeviceStatus.Alone or DeviceStatus.Owner or DeviceStatus.Editor && Licences.WritesAtAll;

    /// <summary>Whether the manifest is this device's own copy.</summary>
    private bool IsOwn(CopyManifest m) => m.Device == Device.Key.DeviceId;
}
