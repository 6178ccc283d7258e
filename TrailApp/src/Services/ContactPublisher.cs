using System.Text.Json;
using Trail.Data;
using Trail.Engine.People;
using Trail.Sync;

namespace TrailApp.Services;

/// Publishes Trail's contacts to an address book on the device, keeping a record of what it wrote so that
/// later passes can tell what changed on either side since.
public sealed partial class ContactPublisher
{
    /// A device given in place of the platform's address book, such as a fake in tests.
    IDeviceContacts? device;

    /// A folder given in place of the app folder for the published record, such as one made for tests.
    string? folder;

    /// Publishing is off.
    public const string Off = "off";

    /// The chosen book is no longer on the device.
    public const string NotHere = "notHere";

    /// The account behind the chosen book has gone.
    public const string AccountGone = "accountGone";

    /// The device will not give access to its contacts.
    public const string NoAccess = "noAccess";

    /// The folder being published from has gone.
    public const string FolderAway = "folderAway";

    /// Held so that two passes over the device do not run at once.
    readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);

    /// Set while a delayed pass is waiting, so that at most one waits.
    int _soon;

    /// The periodic publishing, once Start has begun it.
    CancellationTokenSource? _running;

    public ContactPublisher(IDeviceContacts? device = null, string? folder = null)
    {
        this.device = device;
        this.folder = folder;
        Held = [];
        Deleted = [];
        Removing = [];
    }

    /// The device's address book, or the one given in its place.
    IDeviceContacts? Device => device ?? Platform.DeviceContacts;

    /// The record of what was last published.
    string MemoryFile => Path.Combine(folder ?? AppServices.AppFolder, "contacts-published.json");

    /// Whether there is an address book on the device to publish to.
    public bool CanPublish => Device is not null;

    /// What the last pass did.
    public ContactPublishResult? Last { get; private set; }

    /// Cards changed on the device since they were last published, held back until the user decides whether
    /// the device's version or Trail's is kept.
    public IReadOnlyList<HeldCard> Held { get; private set; }

    /// Published cards that have gone from the device, held until the user decides whether they are deleted
    /// here too or written back.
    public IReadOnlyList<PublishedCard> Deleted { get; private set; }

    /// Cards waiting to be deleted from the device or unmarked there until the user decides.
    public IReadOnlyList<CardRemoval> Removing { get; private set; }

    /// How many marked cards are removed without asking: a fifth of them, but never fewer than five.
    public static int RemoveWithoutAsking(int marked) => Math.Max(5, marked / 5);

    /// The instance the app uses.
    public static ContactPublisher Shared { get; } = new ContactPublisher();

    /// Fires after each pass, so that views can show what it did.
    public event Action? Published;

    /// Runs one pass, never two at once, and keeps its result in Last.
    public async Task<ContactPublishResult> PublishAsync(CancellationToken cancel = default)
    {
        // Waiting on the gate can throw on cancel before it is taken, so Release is reached only
        // from inside the try.
        await _one.WaitAsync(cancel);
        try { Last = await RunUnderGateAsync(cancel); }
        finally { _one.Release(); }
        // Views are told only once the gate is released, so that a handler may start another pass
        // without waiting on this one.
        Published?.Invoke();
        return Last!;
    }

    /// Writes one of Trail's cards onto the device and records what was written, sending the photo only where
    /// it differs from the one last written. Returns the device's id for the card, or null where it could not
    /// be saved. The record is not saved here, so that callers save it once.
    static string? Write(IDeviceContacts contacts, string account, ContactPublishMemory memory,
        string? id, PublishedCard card)
    {
        // An empty photo clears the one on the device; one whose bytes cannot be read is left as it was.
        string written = memory.Cards.GetValueOrDefault(card.Key)?.Photo;
        // last is what the record will say was written: it stays as before where the photo is
        // unchanged or unreadable, becomes null where the photo was cleared, and becomes the new
        // path only once its bytes were read.
        string last = written;
        byte[] photo = null;
        if (card.Photo != written)
        {
            // An empty array rather than null is sent, since null means the photo is left alone.
            if (card.Photo is null) { photo = []; last = null; }
            else if (PhotoBytes(card.Photo) is { } p) { photo = p; last = card.Photo; }
        }
        DeviceCard? made = contacts.Save(account, id, card, photo);
        if (made is null) return null;
        // The record keeps fingerprints of the card as sent and as the device saved it, with the photo last written.
        memory.Cards[card.Key] = new CardMemory(ContactPublish.Fingerprint(card.Card),
            ContactPublish.Fingerprint(made.Card), last);
        return made.Id;
    }

    /// The photo's bytes, or null where its file cannot be found or read.
    static byte[] PhotoBytes(string path)
    {
        try
        {
            string? file = AppServices.AttachmentFile(path);
            return file is not null && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Problems.Log(e); return null; }
    }

    /// Deletes the cards waiting in Removing from the device, or unmarks them there, and tells whether all of
    /// them went through.
    public async Task<bool> DecideRemovingAsync(bool delete, CancellationToken cancel = default)
    {
        await _one.WaitAsync(cancel);
        try
        {
            IDeviceContacts? contacts = Device;
            string? account = AppSettings.Load().ContactsAccount;
            // Every decision needs a device and a chosen book, since the record is kept per book.
            if (contacts is null || account is null or { Length: 0 }) return false;
            ContactPublishMemory memory = LoadMemory(account);
            int left = 0;
            foreach (CardRemoval r in Removing)
            {
                // Only cards the device actually deleted or unmarked are dropped from the record;
                // the rest stay recorded, though Removing is still emptied below.
                if (delete ? contacts.Delete(r.Id) : contacts.Unmark(r.Id)) memory.Cards.Remove(r.Key);
                else left++;
            }
            SaveMemory(memory);
            Removing = [];
            return left == 0;
        }
        finally { _one.Release(); Published?.Invoke(); }
    }

    /// Settles a held card: where the device's version is taken it is first merged into Trail, and the card
    /// is then written to the device as Trail has it.
    public async Task<bool> DecideAsync(HeldCard held, bool takePhone, CancellationToken cancel = default)
    {
        await _one.WaitAsync(cancel);
        try
        {
            IDeviceContacts? contacts = Device;
            string? account = AppSettings.Load().ContactsAccount;
            if (contacts is null || account is null or { Length: 0 }) return false;

            // The device's note and categories are not taken over.
            PublishedCard card = held.Wanted;
            if (takePhone)
            {
                TrailDb db = AppServices.OpenDb();
                try
                {
                    IRecordWriter? w = AppServices.WriterFor(db);
                    if (w is null) return false;
                    // The note and categories are cleared before merging so that the device's
                    // values for them never reach Trail.
                    VCardEntry e = held.Phone with { Note = null, Categories = [] };
                    await ContactImporting.ApplyAsync(db, w,
                        new[] { new ImportDecision(e, ImportChoice.Merge, held.Ours,
                            held.Merge.Conflicts.Select(c => c.Field).ToHashSet(StringComparer.Ordinal)) },
                        markPrivate: false, listName: null, cancel);
                    // The contacts are read again, so that the card is published as the merge left it.
                    IReadOnlyList<Contact> now = await Stores.ContactsAsync(db, cancel);
                    // The card is found again by Uid after the merge; where it is no longer there,
                    // the held Wanted card is written instead.
                    Contact? mine = now.FirstOrDefault(c => c.Uid == held.Ours.Uid);
                    if (mine is not null)
                        card = ContactPublish.Card(mine, mine.Company is { } co ? now.FirstOrDefault(c => c.Uid == co)?.Title : null);
                }
                finally { if (db is not null) await db.DisposeAsync(); }
            }

            ContactPublishMemory memory = LoadMemory(account);
            // The record is saved even where the write failed, since Write changes it only on
            // success.
            bool written = Write(contacts, account, memory, held.Id, card) is not null;
            SaveMemory(memory);
            // The card stays held where the write failed, so the user can decide again.
            if (written) Held = Held.Where(h => h.Key != held.Key).ToArray();
            return written;
        }
        finally { _one.Release(); Published?.Invoke(); }
    }

    /// Settles a card that has gone from the device: either deletes it from Trail too, or writes it back to
    /// the device as Trail has it.
    public async Task<bool> DecideDeletedAsync(PublishedCard card, bool deleteHere, CancellationToken cancel = default)
    {
        await _one.WaitAsync(cancel);
        try
        {
            IDeviceContacts? contacts = Device;
            string? account = AppSettings.Load().ContactsAccount;
            if (contacts is null || account is null or { Length: 0 }) return false;
            ContactPublishMemory memory = LoadMemory(account);
            bool done;
            if (deleteHere)
            {
                await using TrailDb db = AppServices.OpenDb();
                IRecordWriter? w = AppServices.WriterFor(db);
                if (w is null) return false;
                // The card's key is the contact's Guid in 32-digit form without hyphens; any other
                // form makes ParseExact throw before anything is changed.
                await w.DeleteAsync("contact", Guid.ParseExact(card.Key, "N"), cancel);
                memory.Cards.Remove(card.Key);
                done = true;
            }
            else
                done = Write(contacts, account, memory, null, card) is not null;
            SaveMemory(memory);
            if (done) Deleted = Deleted.Where(d => d.Key != card.Key).ToArray();
            return done;
        }
        finally { _one.Release(); Published?.Invoke(); }
    }

    /// The record of what was last published to this book; empty where there is none, it cannot be read,
    /// or it is for another book.
    ContactPublishMemory LoadMemory(string account)
    {
        try
        {
            if (File.Exists(MemoryFile))
                if (JsonSerializer.Deserialize<ContactPublishMemory>(File.ReadAllText(MemoryFile)) is { } m && m.Account == account)
                    return m;
        }
        catch (Exception e) when (e is JsonException or IOException) { Problems.Log(e); }
        return new ContactPublishMemory { Account = account };
    }

    void SaveMemory(ContactPublishMemory memory)
    {
        // The record is written to a file with a unique name and then moved over the old one, so a
        // write that fails partway leaves the last full record in place rather than a torn one.
        string tmp = $"{MemoryFile}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(memory));
        File.Move(tmp, MemoryFile, overwrite: true);
    }

    /// <summary>
    /// A failure counts no cards and carries only the reason, such as Off or NoAccess.
    /// </summary>
    static ContactPublishResult Failure(string why) =>
        new ContactPublishResult(0, 0, 0, 0, why, 0);

    /// Runs a pass in three seconds, where there is a device and a chosen book. Calls made while one is
    /// waiting are dropped.
    public void Soon()
    {
        // Without a device or a chosen book nothing is scheduled, so a call made then is lost and
        // is not run once a book is chosen.
        if (!CanPublish || AppSettings.Load().ContactsAccount is not { Length: > 0 }) return;
        // Exchange both claims the waiting slot and tells whether it was already taken, so a burst
        // of calls leaves exactly one pass waiting; a plain read then write could let two callers
        // both start one.
        if (Interlocked.Exchange(ref _soon, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The slot is cleared before the pass runs, not after, so a change made while the pass
            // is running still schedules a later pass to pick it up.
            Interlocked.Exchange(ref _soon, 0);
            await RunAsync(CancellationToken.None);
        });
    }

    /// Runs a pass forty seconds from now and then every quarter of an hour, whenever a book is chosen.
    public void Start()
    {
        // Never started twice, nor without a device.
        if (_running is not null || !CanPublish) return;

        // Run in the background, so that the caller is not kept waiting.
        CancellationTokenSource running = new();
        _running = running;
        _ = Task.Run(async () =>
        {
            // Cancelling during the first delay ends the loop before any pass runs; cancelling
            // later ends it at the next wait.
            await Task.Delay(TimeSpan.FromSeconds(40), running.Token);
            using PeriodicTimer timer = new(TimeSpan.FromMinutes(15));
            while (true)
            {
                // The book is read again on every tick, so choosing or clearing one takes effect
                // without restarting.
                if (AppSettings.Load().ContactsAccount is { Length: > 0 })
                    await RunAsync(running.Token);
                // The timer waits fifteen minutes from each tick rather than from each pass end,
                // so a long pass shortens the gap before the next.
                if (!await timer.WaitForNextTickAsync(running.Token)) return;
            }
        }, running.Token);
    }

    async Task RunAsync(CancellationToken cancel)
    {
        // One pass whose failures are logged rather than thrown.
        try { await PublishAsync(cancel); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Problems.Log(e); }
    }
}
