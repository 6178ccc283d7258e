// Stand-in for the device's address book (Platform.DeviceContacts), a host that a desktop lacks: its accounts, cards
// and groups are kept in contacts.json (DeviceFile), where the user writes the contacts the device holds.

using Trail.Engine.People;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>The address book as one file: what the program writes there and what the user wrote.</summary>
internal sealed class FileDeviceContacts : IDeviceContacts
{
    private readonly DeviceFile<Book> _file = new("contacts.json");

    /// <summary>The file is open to the program, so access is granted, and to the whole book.</summary>
    public Task<bool> RequestAccessAsync() => Task.FromResult(true);

    public bool IsLimited => false;

    public IReadOnlyList<DeviceContactAccount> Accounts() => _file.Read().Accounts;

    public IReadOnlyList<VCardEntry> Read(string account) => [.. Of(account).Select(c => c.Card)];

    /// <summary>A card without a key is the device's own.</summary>
    public IReadOnlyList<DeviceCard> Cards(string account) => [.. Of(account).Select(c => new DeviceCard(c.Id, c.Key, c.Card))];

    /// <summary>A null id makes a new card; an id that is not there gives null. The card is marked with its key; a
    /// null photo leaves the one there, an empty one clears it.</summary>
    public DeviceCard Save(string account, string id, PublishedCard card, byte[]? photo = null)
    {
        Book book = _file.Read();
        AccountCard? was = book.Cards.FirstOrDefault(c => c.Id == id);
        if (id is not null && was is null) return null;
        VCardEntry saved = card.Card with { Photo = photo is null ? was?.Card.Photo : photo.Length == 0 ? null : Convert.ToBase64String(photo) };
        AccountCard now = was ?? new AccountCard { Id = Guid.NewGuid().ToString(), Account = account };
        if (was is null) book.Cards.Add(now);
        (now.Key, now.Card) = (card.Key, saved);
        _file.Write(book);
        return new DeviceCard(now.Id, card.Key, saved);
    }

    /// <summary>Takes the key off the card, which then is the device's own.</summary>
    public bool Unmark(string id) => _file.Change(book =>
    {
        if (book.Cards.FirstOrDefault(c => c.Id == id) is not { } card) return false;
        card.Key = null;
        return true;
    });

    /// <summary>Deletes the card, and so takes it out of its groups.</summary>
    public bool Delete(string id) => _file.Change(book =>
    {
        foreach (Group group in book.Groups) group.Members.Remove(id);
        return book.Cards.RemoveAll(c => c.Id == id) > 0;
    });

    /// <summary>A card deleted from the file by hand has left its groups too, as on a device.</summary>
    public IReadOnlyList<DeviceGroup> Groups(string account)
    {
        Book book = _file.Read();
        return [.. book.Groups.Where(g => g.Account == account)
            .Select(g => new DeviceGroup(g.Id, g.Name, [.. g.Members.Where(m => book.Cards.Any(c => c.Id == m))]))];
    }

    public string MakeGroup(string account, string name)
    {
        string id = Guid.NewGuid().ToString();
        _file.Change(book => { book.Groups.Add(new Group { Id = id, Account = account, Name = name }); return true; });
        return id;
    }

    public bool RenameGroup(string id, string name) => _file.Change(book =>
    {
        if (book.Groups.FirstOrDefault(g => g.Id == id) is not { } group) return false;
        group.Name = name;
        return true;
    });

    public bool RemoveGroup(string id) => _file.Change(book => book.Groups.RemoveAll(g => g.Id == id) > 0);

    /// <summary>Adds the card to the group or takes it out; false where either is not there.</summary>
    public bool SetMember(string group, string card, bool member) => _file.Change(book =>
    {
        if (book.Groups.FirstOrDefault(g => g.Id == group) is not { } g || !book.Cards.Any(c => c.Id == card)) return false;
        g.Members.Remove(card);
        if (member) g.Members.Add(card);
        return true;
    });

    private IEnumerable<AccountCard> Of(string account) => _file.Read().Cards.Where(c => c.Account == account);

    /// <summary>The file: the accounts, the cards of each account (a published one marked with its key), and each
    /// account's groups by their cards' ids.</summary>
    internal sealed class Book
    {
        public List<DeviceContactAccount> Accounts { get; set; } = [];
        public List<AccountCard> Cards { get; set; } = [];
        public List<Group> Groups { get; set; } = [];
    }

    internal sealed class AccountCard
    {
        public string Id { get; set; } = "";
        public string Account { get; set; } = "";
        public string? Key { get; set; }
        public VCardEntry Card { get; set; } = new();
    }

    internal sealed class Group
    {
        public string Id { get; set; } = "";
        public string Account { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Members { get; set; } = [];
    }
}
