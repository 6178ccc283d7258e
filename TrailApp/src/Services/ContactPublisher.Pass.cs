using Trail.Data;
using Trail.Engine.People;

namespace TrailApp.Services;

public sealed partial class ContactPublisher
{
    /// One pass over the chosen book: the published cards written or taken back, the lists made into the
    /// book's groups, and what changed on the device held back for the user. Runs under the gate.
    async Task<ContactPublishResult> RunUnderGateAsync(CancellationToken cancel)
    {
        IDeviceContacts? contacts = Device;
        string account = AppSettings.Load().ContactsAccount;
        if (contacts is null || account is not { Length: > 0 }) return Failure(Off);
        if (!await contacts.RequestAccessAsync()) return Failure(NoAccess);
        if (!contacts.Accounts().Any(a => a.Id == account)) return Failure(AccountGone);

        IReadOnlyList<Contact> all;
        IReadOnlyList<(Guid List, string Name)> lists;
        try
        {
            await using TrailDb db = AppServices.OpenDb();
            all = await Stores.ContactsAsync(db, cancel);
            lists = [.. (await ContactLists.ContactListsAsync(db, cancel)).Select(l => (l.Uid, l.Title))];
        }
        catch (Exception e) when (Problems.FolderAway(e))
        {
            return Failure(FolderAway);
        }

        IReadOnlyList<DeviceCard> there = contacts.Cards(account);
        ContactPublishMemory memory = LoadMemory(account);
        ContactPlan plan = ContactPublish.Plan(all, ContactPublish.Cards(all), there, memory.Cards);

        int written = 0, deleted = 0, unmarked = 0, failed = 0;
        // The device's id of each card this pass leaves published, for the groups below.
        Dictionary<string, string> ids = there.Where(c => c.Key is not null)
            .GroupBy(c => c.Key!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
        foreach (CardWrite write in plan.Write)
        {
            if (Write(contacts, account, memory, write.Id, write.Card) is { } id) { ids[write.Card.Key] = id; written++; }
            else failed++;
        }
        foreach (string id in plan.Unmark)
        {
            if (contacts.Unmark(id)) unmarked++;
            else failed++;
        }
        foreach (string key in plan.Forget) memory.Cards.Remove(key);

        // Cards no longer published leave the device without asking only while they are few.
        List<CardRemoval> removing = [.. plan.Remove.Select(id => there.First(c => c.Id == id))
            .Select(c => new CardRemoval(c.Id, c.Key, c.Card.Title))];
        foreach (CardRemoval r in removing) ids.Remove(r.Key);
        if (removing.Count <= RemoveWithoutAsking(there.Count(c => c.Key is not null)))
        {
            foreach (CardRemoval r in removing)
            {
                if (contacts.Delete(r.Id)) deleted++;
                else failed++;
            }
            removing.Clear();
        }

        // The lists become the book's groups, among the cards this pass wrote or released.
        GroupPlan groups = ContactPublish.Groups(ContactPublish.Groups(all, lists), contacts.Groups(account),
            memory.Groups, ids, plan.Remove);
        int grouped = 0;
        Dictionary<Guid, string> made = new(groups.Groups);
        foreach (PublishedGroup group in groups.Make)
        {
            string id = contacts.MakeGroup(account, group.Name);
            made[group.List] = id;
            grouped++;
            foreach (string key in group.Members)
                if (ids.TryGetValue(key, out string? card) && !contacts.SetMember(id, card, true)) failed++;
        }
        foreach (var (id, name) in groups.Rename)
        {
            if (contacts.RenameGroup(id, name)) grouped++;
            else failed++;
        }
        foreach (var (id, card) in groups.Add)
        {
            if (contacts.SetMember(id, card, true)) grouped++;
            else failed++;
        }
        foreach (var (id, card) in groups.Take)
        {
            if (contacts.SetMember(id, card, false)) grouped++;
            else failed++;
        }
        foreach (string id in groups.Remove)
        {
            if (contacts.RemoveGroup(id)) grouped++;
            else failed++;
        }
        memory.Groups = made;
        SaveMemory(memory);

        Held = plan.Held;
        Deleted = plan.Deleted;
        Removing = removing;
        return new ContactPublishResult(written, deleted, unmarked, failed, "", grouped);
    }
}

/// <summary>
/// What one pass did: cards written, deleted and unmarked on the device, how many of those could not
/// be done, the reason when the pass did not run (empty when it did), and the group changes made.
/// </summary>
public sealed record ContactPublishResult(int Written, int Deleted, int Unmarked, int Failed, string Error, int Groups);

/// <summary>A card waiting to be deleted or unmarked on the device: its id there, its key and its title.</summary>
public sealed record CardRemoval(string Id, string Key, string Title);

/// <summary>
/// The record of what was last published to one book: what each card was when written, and which of
/// the book's groups each list became.
/// </summary>
public sealed class ContactPublishMemory
{
    public string Account { get; set; } = "";

    public Dictionary<string, CardMemory> Cards { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<Guid, string> Groups { get; set; } = [];
}
