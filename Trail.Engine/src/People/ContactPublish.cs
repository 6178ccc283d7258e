/*
 * Turns contacts into published vCard-style cards and lists, then works out how those should be
 * reconciled with the cards and groups already on a phone. Card and Cards build each published
 * contact's card keyed by its uid, and Groups collects the keys of each list's published members.
 * Fingerprint hashes a card's content, so Plan can compare it with remembered hashes to tell
 * whether the phone or the source changed since the last write. Plan sorts each wanted card into
 * writes, held conflicts, recreations or new cards, and matches never-published contacts to
 * unkeyed phone cards through ContactImport. The group overload of Groups then pairs published
 * lists with phone groups, using a given map from card keys to phone card ids.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Trail.Engine.People;

public static class ContactPublish
{
    /// <summary>
    /// What a field set goes in keyed by — its uid as hex.
    /// </summary>
    public static string Key(Guid contact) => $"{contact:N}";

    /// <summary>
    /// What a set of fields goes in keyed by — it rejoins the contact when it comes back.
    /// </summary>
    public const string Scheme = "nodatrail://contact/";

    /// <summary>
    /// What the set of fields is labelled as.
    /// </summary>
    public const string MarkerLabel = "NODAtrail";

    /// <summary>
    /// The link a key is published under.
    /// </summary>
    public static string Url(string key) => Scheme + key;

    /// <summary>
    /// The key it's keyed by, or nothing when the field is the phone's own.
    /// </summary>
    public static string? KeyOf(string? url) =>
        url is not null &&
        url.Trim() is var link &&
        link.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase) &&
        link[Scheme.Length..] is var id &&
        id.Length is 32 && Guid.TryParseExact(id, "N", out _)
            ? id.ToLowerInvariant()
            : null;

    /// <summary>
    /// True when a field set's shared with other software — unless a contact's set's marked private.
    /// </summary>
    public static bool Publishes(Contact contact) => !contact.IsPrivate;

    /// <summary>
    /// What a contact is published as.
    /// </summary>
    public static PublishedCard Card(Contact contact, string? company)
    {
        var person = contact.Kind is ContactKind.Person;
        var details = new List<ContactDetail>();
        // Blank or whitespace values are skipped, so a contact with no email adds no email detail;
        // kept values are trimmed.
        void add(string kind, string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                details.Add(new ContactDetail(kind, label, value.Trim()));
        }
        add("email", "", contact.Email);
        add("phone", "Mobil", contact.Mobile);
        add("phone", "", contact.Phone);
        add("address", "", contact.Address);
        add("url", "", contact.Website);
        // Extra details pass only when their kind is in DetailKinds.All, and they come after the
        // fixed fields, so the order is email, mobile, phone, address, website, then extras.
        foreach (var detail in contact.Details.Where(d => DetailKinds.All.Contains(d.Kind)))
            add(detail.Kind, detail.Label.Trim(), detail.Value);

        // Only people get name parts; when both are blank the title stands in as family name, so a
        // person titled "Front desk" with no names publishes FamilyName "Front desk".
        var given = person ? Blank(contact.GivenName) : null;
        var family = person ? Blank(contact.FamilyName) : null;
        if (person && given is null && family is null)
            family = contact.Title.Trim();

        // Organisations publish their own title as Organization, while people publish the company
        // name passed in.
        return new PublishedCard(Key(contact.Uid), new VCardEntry
        {
            Kind = contact.Kind,
            Title = contact.Title.Trim(),
            GivenName = given,
            FamilyName = family,
            Organization = person ? Blank(company) : contact.Title.Trim(),
            JobTitle = person ? Blank(contact.JobTitle) : null,
            Birthday = person ? Blank(contact.Birthday) : null,
            Details = details,
        }, Blank(contact.Photo));
    }

    /// <summary>
    /// What's shared with other software.
    /// </summary>
    public static IReadOnlyList<PublishedCard> Cards(IReadOnlyList<Contact> contacts)
    {
        // Maps each uid to the title of its first contact, so a contact's Company uid resolves to
        // that company's title; an unknown or missing Company gives null.
        var titles = contacts.GroupBy(c => c.Uid).ToDictionary(g => g.Key, g => g.First().Title);
        return
        [
            .. contacts.Where(Publishes).OrderBy(c => c.Uid)
                .Select(c => Card(c, c.Company is { } id && titles.GetValueOrDefault(id) is { } n ? n : null)),
        ];
    }

    /// <summary>
    /// The lists shared with other software, each with the keys of its published contacts.
    /// </summary>
    public static IReadOnlyList<PublishedGroup> Groups(IReadOnlyList<Contact> contacts, IEnumerable<(Guid List, string Name)> lists)
    {
        // Each list keeps only published contacts whose Lists include it, with keys in ordinal
        // order; lists with no such members, or with a name that is empty after trimming, are left
        // out.
        return
        [
            .. lists.Select(list => new PublishedGroup(list.List, list.Name.Trim(), [.. contacts.Where(c => Publishes(c) && c.Lists.Contains(list.List)).Select(c => Key(c.Uid)).Order(StringComparer.Ordinal)]))
                .Where(group => group.Members.Count > 0 && group.Name.Length > 0),
        ];
    }

    /// <summary>
    /// A short hash of what a card says, leaving out its own key link.
    /// </summary>
    public static string Fingerprint(VCardEntry card)
    {
        var text = new StringBuilder();
        // Null and blank fields both become empty text, and each is followed by the 0x1F
        // separator, so moving text between neighbouring fields changes the hash.
        void add(string? value) => text.Append((value ?? "").Trim()).Append('\x1F');
        add(card.Kind.ToString());
        add(card.GivenName);
        add(card.FamilyName);
        add(card.Organization);
        add(card.JobTitle);
        add(card.Birthday);
        // Url details that parse as a key link are skipped, so the link itself never counts as
        // content; the card's Title field is not hashed either.
        foreach (var detail in card.Details.Where(d => d.Kind is not "url" || KeyOf(d.Value) is null))
        {
            add(detail.Kind);
            add(detail.Label);
            add(detail.Value.ReplaceLineEndings("\n"));
        }
        // Takes the SHA-256 of the UTF-8 text as lowercase hex and cuts it to its first 24
        // characters, which is 96 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).Substring(0, 24);
    }

    /// <summary>
    /// What the published set and the phone do about each other.<paramref name="there">What's on the phone now.</paramref><paramref name="memory">What each published card last left the phone looking like.</paramref>
    /// </summary>
    public static ContactPlan Plan(IReadOnlyList<Contact> contacts, IReadOnlyList<PublishedCard> wanted, IReadOnlyList<DeviceCard> there, IReadOnlyDictionary<string, CardMemory> memory)
    {
        // Phone cards are indexed by key; a later card whose key is already indexed is left out of
        // the index and its id goes into ours instead.
        var byKey = new Dictionary<string, DeviceCard>(StringComparer.Ordinal);
        var ours = new List<string>();
        foreach (var card in there.Where(c => c.Key is not null))
            if (!byKey.TryAdd(card.Key!, card))
                ours.Add(card.Id);

        // Keys are built by Key, the same format that phone cards carry; when uids repeat, the
        // first contact wins.
        var contact = contacts.GroupBy(c => Key(c.Uid)).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var writes = new List<CardWrite>();
        var held = new List<HeldCard>();
        var made = new List<PublishedCard>();
        var taken = new List<PublishedCard>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // A wanted card that is not on the phone goes to made when memory shows it was written
        // before, and to taken when it never was.
        foreach (var card in wanted)
        {
            seen.Add(card.Key);
            var was = memory.GetValueOrDefault(card.Key);

            // Memory's Device is the hash the phone card had after the last write, and Source is
            // the published card's hash; with no edit on the phone, the card is rewritten only
            // when there is no memory, the Source hash changed or the photo changed.
            if (byKey.TryGetValue(card.Key, out var keyedCard))
            {
                // The phone card no longer hashes to what was last written, so it was edited on
                // the phone; it is held with its differences rather than overwritten, and skipped
                // when no contact has the key.
                if (was is not null && Fingerprint(keyedCard.Card) != was.Device)
                {
                    if (contact.TryGetValue(card.Key, out var person))
                        held.Add(new(card.Key, keyedCard.Id, keyedCard.Card, person, card, Differences(person, card, keyedCard.Card), false));
                }
                else if (was is null || Fingerprint(card.Card) != was.Source || card.Photo != was.Photo)
                    writes.Add(new(keyedCard.Id, card));
            }
            else if (was is not null)
                made.Add(card);
            else
                taken.Add(card);
        }

        var released = new List<string>();
        // Keyed phone cards that no wanted card claims are released when unchanged since the last
        // write, and otherwise added to ours.
        foreach (var card in byKey.Values.Where(c => !seen.Contains(c.Key!)))
        {
            var was = memory.GetValueOrDefault(card.Key!);
            if (was is not null && Fingerprint(card.Card) == was.Device)
                released.Add(card.Id);
            else
                ours.Add(card.Id);
        }

        // Unkeyed phone cards are the candidates for never-published contacts; loose and
        // alternatives share indexes, which r.Index relies on below.
        var loose = there.Where(c => c.Key is null).ToList();
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var people = taken.Select(c => contact.GetValueOrDefault(c.Key)).OfType<Contact>().ToList();
        var alternatives = new List<VCardEntry>();
        foreach (var card in loose.Select(c => c.Card))
            alternatives.Add(card);
        // Only Found results that carry a Match are used as pairings.
        var matched = ContactImport.Plan(people, alternatives, null);
        var colleagues = matched.Where(r => r.Status is ImportStatus.Found && r.Match is not null).ToList();
        foreach (var card in taken)
        {
            // Takes the first unclaimed loose card matched to this contact's uid, so one phone
            // card is never paired with two contacts.
            var match = colleagues.FirstOrDefault(r => Key(r.Match!.Uid) == card.Key && !claimed.Contains(loose[r.Index].Id));
            // With no match, or no contact for the key, a new card is written with a null id.
            if (match is null || !contact.TryGetValue(card.Key, out var person))
                writes.Add(new(null, card));
            else
            {
                var looseCard = loose[match.Index];
                claimed.Add(looseCard.Id);
                // A matched loose card whose merge would change the contact is held with the flag
                // set to true; otherwise it is overwritten with the published card and so gains
                // its key.
                var delta = Differences(person, card, looseCard.Card);
                if (delta.ChangesAnything)
                    held.Add(new(card.Key, looseCard.Id, looseCard.Card, person, card, delta, true));
                else
                    writes.Add(new(looseCard.Id, card));
            }
        }

        // Memory keys that were not wanted this time are listed for forgetting, in ordinal order.
        var toForget = memory.Keys.Where(k => !seen.Contains(k)).Order(StringComparer.Ordinal).ToList();

        return new(writes, ours, held, made, toForget, released);
    }

    /// <summary>
    /// What a contact's own record would take from the phone's card of them.
    /// </summary>
    public static ImportMerge Differences(Contact contact, PublishedCard ours, VCardEntry phone) =>
        ContactImport.Merge(contact, null, ours.Card.Organization is { } org && contact.Kind is ContactKind.Person ? org : null, phone with { Note = null, Categories = [], Organization = contact.Kind is ContactKind.Person ? phone.Organization : null });

    /// <summary>
    /// What the published set and a phone's tabs do about each other.
    /// </summary>
    public static GroupPlan Groups(IReadOnlyList<PublishedGroup> wanted, IReadOnlyList<DeviceGroup> there, IReadOnlyDictionary<Guid, string> remembered, IReadOnlyDictionary<string, string> cards, IEnumerable<string>? released = null)
    {
        // ToDictionary throws if two phone groups share an id.
        var byId = there.ToDictionary(g => g.Id, StringComparer.Ordinal);
        // Holds the phone card ids of written and released cards; only these ids are ever dropped
        // from groups.
        var ours = cards.Values.Concat(released ?? []).ToHashSet(StringComparer.Ordinal);
        var created = new List<PublishedGroup>();
        var renamed = new List<(string, string)>();
        var added = new List<(string, string)>();
        var dropped = new List<(string, string)>();
        var lists = new Dictionary<Guid, string>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        foreach (var list in wanted)
        {
            // Remembered first, then by folded name alone.
            var group =
                remembered.TryGetValue(list.List, out var id) && byId.TryGetValue(id, out var known) && !taken.Contains(known.Id)
                    ? known
                    : there.FirstOrDefault(g => !taken.Contains(g.Id) && ContactImport.Fold(g.Name) == ContactImport.Fold(list.Name));

            // Unmatched lists are created with their members limited to keys present in cards, and
            // those members stay keys rather than phone ids.
            if (group is null)
                created.Add(list with { Members = [.. list.Members.Where(cards.ContainsKey)] });
            else
            {
                taken.Add(group.Id);
                lists[list.List] = group.Id;
                // The rename uses an exact comparison, including case, even though the match may
                // have come from folded names.
                if (group.Name != list.Name)
                    renamed.Add((group.Id, list.Name));

                // Only between cards the exporter wrote.
                var members = list.Members.Select(k => cards.GetValueOrDefault(k)).OfType<string>().ToHashSet(StringComparer.Ordinal);
                // Missing members are added in ordinal order, while only cards in ours are
                // dropped, so cards put into the group by hand stay.
                added.AddRange(members.Where(m => !group.Members.Contains(m)).Order(StringComparer.Ordinal).Select(m => (group.Id, m)));
                dropped.AddRange(group.Members.Where(m => ours.Contains(m) && !members.Contains(m)).Select(m => (group.Id, m)));
            }
        }

        var gone = new List<string>();
        // Remembered groups not matched this run are removed whole when every member is in ours,
        // which includes an empty group; otherwise only those members are dropped.
        foreach (var (list, id) in remembered)
            if (!lists.ContainsKey(list) && !taken.Contains(id) && byId.TryGetValue(id, out var group))
            {
                var ourMembers = group.Members.Where(ours.Contains).ToList();
                if (ourMembers.Count == group.Members.Count)
                    gone.Add(group.Id);
                else
                    dropped.AddRange(ourMembers.Select(m => (group.Id, m)));
            }

        return new(created, renamed, added, dropped, gone, lists);
    }

    /// <summary>
    /// A one-per-line address's parts: the lines before the postcode, the postcode, its town, and what follows it.
    /// </summary>
    public static (string Lines, string Code, string City, string Country) SplitAddress(string address)
    {
        // Lines are trimmed and blank ones removed, and the search runs from the last line up, so
        // the lowest postcode line wins.
        var lines = address.ReplaceLineEndings("\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // For example, "Hauptweg 3\nD-10115 Berlin\nDeutschland" gives ("Hauptweg 3", "10115",
        // "Berlin", "Deutschland"); any prefix must be one or two capital letters and a hyphen.
        for (var i = lines.Count - 1; i >= 0; i--)
            if (Regex.Match(lines[i], @"^(?:[A-Z]{1,2}-)?(\d{4,5})\s+(.+)$") is { Success: true } postal)
                return (string.Join("\n", lines.Take(i)), postal.Groups[1].Value, postal.Groups[2].Value.Trim(), string.Join(", ", lines.Skip(i + 1)));
        // With no postcode line, every line stays in Lines and the other parts are empty.
        return (string.Join("\n", lines), "", "", "");
    }

    /// <summary>
    /// The text, or nothing when it's blank.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
