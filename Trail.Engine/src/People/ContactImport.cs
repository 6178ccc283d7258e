namespace Trail.Engine.People;

/// <summary>
/// Works out what to do with a device's address cards, against the stored people, without touching
/// either side: per card, the stored person it most likely is, or none, and what it would fill in,
/// add or disagree with.
/// </summary>
public static class ContactImport
{
    // The detail kinds, by their names on the wire.
    public const string GivenName = "givenName", FamilyName = "familyName", JobTitle = "jobTitle",
        Company = "company", Birthday = "birthday", Email = "email", Mobile = "mobile",
        Phone = "phone", Address = "address", Website = "website", Note = "note";

    /// <summary>
    /// Each device card, in the list's order, with what it is found to be and to do. A card is found
    /// by its emails and phones among the stored people of its kind; where several share them, the
    /// one also under its title or name is Found when there is just one such, else the card is
    /// Unsure. With no one found that way, one under the card's title or name is Found when they are
    /// the only one and the card and they don't both have emails or phones; otherwise the card is
    /// Unsure. A card with no one found whose title came up before is Skipped. What it would fill is
    /// in Merge, against the person it matched.
    /// </summary>
    public static IReadOnlyList<ImportCard> Plan(IReadOnlyList<Contact> contacts,
        IReadOnlyList<VCardEntry> cards, IReadOnlyDictionary<Guid, string>? notes = null)
    {
        // Companies' titles by their id, to compare a person's workplace with the card's organization.
        var titleOf = contacts.Where(c => c.Kind == ContactKind.Company)
            .GroupBy(c => c.Uid)
            .ToDictionary(g => g.Key, g => g.First().Title);

        // Emails are indexed lower-cased and trimmed, and the card's emails are folded the same
        // way before lookup.
        var byEmail = Index(contacts, c => Emails(c).Select(e => e.ToLowerInvariant()));
        // Numbers whose PhoneKey is null are left out of the index, so they can never reach
        // anyone.
        var byPhone = Index(contacts, c => Phones(c).Select(PhoneKey).OfType<string>());
        // A contact is found under its title and under its shown name.
        var byName = Index(contacts, c => new[] { Fold(c.Title), Fold(Contact.ShownName(c.GivenName, c.FamilyName)) }
            .Where(n => n.Length > 0));

        var done = new HashSet<string>(StringComparer.Ordinal);
        var cardsOut = new List<ImportCard>();
        // The index kept with each card is its place in the input list, so results can be traced
        // back even when cards repeat.
        foreach (var (card, i) in cards.Select((c, i) => (Card: c, i))) {
            // Fold, where they compare: an email in the wrong case is the same person.
            var reach = card.Details.Where(d => d.Kind == Email).Select(d => d.Value.Trim().ToLowerInvariant())
                .SelectMany(e => byEmail.GetValueOrDefault(e, new()))
                .Concat(card.Details.Where(d => d.Kind == Phone).Select(d => PhoneKey(d.Value))
                    .OfType<string>().SelectMany(p => byPhone.GetValueOrDefault(p, new())))
                .Distinct().Where(c => c.Kind == card.Kind).ToList();

            // Those of the card's kind under its title or shown name.
            var named = new[] { Fold(card.Title), Fold(Contact.ShownName(card.GivenName, card.FamilyName)) }
                .Where(n => n.Length > 0)
                .SelectMany(n => byName.GetValueOrDefault(n, new()))
                .Distinct().Where(c => c.Kind == card.Kind).ToList();

            Contact? into = null;
            var status = ImportStatus.New;
            var doubt = ImportDoubt.None;
            if (reach.Count == 1) {
                status = ImportStatus.Found;
                into = reach[0];
            } else if (reach.Count > 1 && reach.Count(named.Contains) == 1) {
                into = reach.First(named.Contains);
                status = ImportStatus.Found;
            } else if (reach.Count > 1) {
                // With several reached, the guess shown is the first that is also named, or else
                // the first reached, in store order.
                into = reach.FirstOrDefault(named.Contains) ?? reach[0];
                doubt = ImportDoubt.SharedReach;
                status = ImportStatus.Unsure;
            } else if (named.Count >= 1) {
                into = named[0];
                // The only one by that name is them, unless both the card and they have an email or
                // phone and none of them met: then it may as well be someone new.
                var hadDetails = card.Details.Any(d => d.Kind is Email or Phone);
                var known = Emails(into).Any() || Phones(into).Any();
                // Found needs a single person by the name; two or more by that name always leave
                // the card Unsure.
                status = named.Count == 1 && !(hadDetails && known) ? ImportStatus.Found : ImportStatus.Unsure;
                if (status == ImportStatus.Unsure)
                    doubt = named.Count > 1 ? ImportDoubt.SomeoneThisName : ImportDoubt.Details;
            } else if (!done.Add($"{card.Kind}:{Fold(card.Title)}")) {
                // No one found: a card with the same kind and title as one before is skipped.
                status = ImportStatus.Skipped;
            }

            // The note and the company title are looked up only for a matched person; a New or
            // Skipped card merges against null, so everything on it becomes a fill.
            var merge = Merge(into,
                into == null ? null : notes?.GetValueOrDefault(into.Uid),
                into?.Company is { } w ? titleOf.GetValueOrDefault(w) : null, card);
            // Every card gets one result, in input order, including Skipped and New ones, which
            // carry no person.
            cardsOut.Add(new ImportCard(i, card, status, into, merge, doubt));
        }
        return cardsOut;
    }

    /// <summary>
    /// What the card would do to the person it matched: the fields of theirs it fills where blank,
    /// the details it adds, and where it disagrees with what they have. Names, titles and the company
    /// compare folded, birthdays exactly, notes bar surrounding space; what they have is kept. A
    /// card's photo is wanted where they have none.
    /// </summary>
    public static ImportMerge Merge(Contact? into, string? note, string? companyTitle, VCardEntry card)
    {
        var fills = new Dictionary<string, string>(StringComparer.Ordinal);
        var conflicts = new List<ImportConflict>();
        void Cmp(string field, string? ours, string? theirs, Func<string, string>? key = null)
        {
            // A blank value on the card never fills or conflicts; what the person has is kept.
            if (string.IsNullOrWhiteSpace(theirs)) return;
            key ??= Fold;
            if (string.IsNullOrWhiteSpace(ours)) fills[field] = theirs.Trim();
            else if (key(ours) != key(theirs)) conflicts.Add(new(field, ours.Trim(), theirs.Trim()));
        }
        // A field already filled earlier in this merge counts as taken, so a second email or phone
        // on the card becomes an extra detail instead of overwriting the first.
        bool Blank(string? ours, string field) => string.IsNullOrWhiteSpace(ours) && !fills.ContainsKey(field);

        var extra = new List<ContactDetail>();
        Cmp(GivenName, into?.GivenName, card.GivenName);
        Cmp(FamilyName, into?.FamilyName, card.FamilyName);
        Cmp(JobTitle, into?.JobTitle, card.JobTitle);
        Cmp(Company, companyTitle, card.Organization);
        // A card's full date fills in the year ours lacks; a date without a year that agrees with
        // our full one is no difference.
        if (card.Birthday is { } cb) {
            var ob = into?.Birthday;
            // A yearless birthday is compared from index 2 and a full one from index 5, so the
            // yearless form carries two leading characters before its month and day and the full
            // form five.
            if (ob != null && !Birthdays.HasYear(ob) && Birthdays.HasYear(cb) && ob[2..] == cb[5..])
                fills[Birthday] = cb;
            else if (ob == null || !Birthdays.HasYear(ob) || Birthdays.HasYear(cb) || ob[5..] != cb[2..])
                Cmp(Birthday, ob, cb, b => b);
        }
        // Notes compare as written, bar surrounding space.
        Cmp(Note, note, card.Note, n => n.Trim());

        var ours = new HashSet<string>(StringComparer.Ordinal);
        if (into != null) {
            foreach (var e in Emails(into)) ours.Add(DetailKey(Email, e));
            foreach (var p in Phones(into)) ours.Add(DetailKey(Phone, p));
            // Addresses and websites are ours in their own field and as details.
            foreach (var a in new[] { into.Address }.Concat(into.Details.Where(d => d.Kind == Address).Select(d => d.Value)).OfType<string>()) ours.Add(DetailKey(Address, a));
            // Website details are stored under the kind "url", not the Website constant.
            foreach (var w in new[] { into.Website }.Concat(into.Details.Where(d => d.Kind == "url").Select(d => d.Value)).OfType<string>()) ours.Add(DetailKey("url", w));
            // Every other detail of ours too.
            foreach (var d in into.Details.Where(d => d.Kind is not (Email or Phone or Address or "url"))) ours.Add(DetailKey(d.Kind, d.Value));
        }
        // A detail of the card we don't have fills its field where that is blank, or else is added
        // as a detail of the person.
        foreach (var d in card.Details) {
            // Adding to ours also drops a repeat of the same detail within the card itself, so it
            // is neither filled nor added twice.
            if (!ours.Add(DetailKey(d.Kind, d.Value))) continue;
            var home = d.Kind switch
            {
                Email when Blank(into?.Email, Email) => Email,
                // A number that is neither a mobile nor a fax fills the phone.
                Phone when !VCard.IsMobile(d) && !VCard.IsFax(d) && Blank(into?.Phone, Phone) => Phone,
                // A mobile fills only the mobile.
                Phone when VCard.IsMobile(d) && Blank(into?.Mobile, Mobile) => Mobile,
                Address when Blank(into?.Address, Address) => Address,
                "url" when Blank(into?.Website, Website) => Website,
                _ => null
            };
            // A fill overwrites any earlier fill of the same field without a conflict, but Blank
            // stops that for the fields chosen here.
            if (home != null) fills[home] = d.Value.Trim();
            else extra.Add(d with { Value = d.Value.Trim(), Label = d.Label.Trim() });
        }
        // A photo is wanted only when the card has one and the person has none, or there is no
        // person.
        return new(fills, extra, conflicts, card.Photo != null && string.IsNullOrWhiteSpace(into?.Photo));
    }

    // ---- helpers -----------------------------------------------------------

    /// <summary>Every way to reach a contact: their email and every email detail.</summary>
    private static IEnumerable<string> Emails(Contact c) =>
        new[] { c.Email }.Concat(c.Details.Where(d => d.Kind == Email).Select(d => d.Value))
            .Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim());

    /// <summary>Every number a contact has: mobile, private, and every phone detail.</summary>
    private static IEnumerable<string> Phones(Contact c) =>
        new[] { c.Mobile, c.Phone }.Concat(c.Details.Where(d => d.Kind == Phone).Select(d => d.Value))
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim());

    /// <summary>Contacts by a key, in store order, each under each of their keys.</summary>
    private static Dictionary<string, List<Contact>> Index(IReadOnlyList<Contact> contacts,
        Func<Contact, IEnumerable<string>> keys)
    {
        var index = new Dictionary<string, List<Contact>>(StringComparer.Ordinal);
        foreach (var c in contacts)
            foreach (var key in keys(c).Distinct()) {
                // Each contact appears once under a key, because its keys are made distinct first,
                // and lists keep store order.
                if (!index.TryGetValue(key, out var list)) index[key] = list = [];
                list.Add(c);
            }
        return index;
    }

    /// <summary>A detail, in a key: an email the way we reach it, a number however it's punctuated,
    /// an address folded.</summary>
    private static string DetailKey(string kind, string value) => kind switch
    {
        Email => kind + ":" + value.Trim().ToLowerInvariant(),
        Phone => kind + ":" + (PhoneKey(value) ?? Fold(value)),
        _ => kind + ":" + Fold(value)
    };

    /// <summary>A phone number in a form that's the same when the spelling is: digits, with the
    /// country's leading 00 and trunk 0 given back the same. Null for one with nothing to it to go
    /// on.</summary>
    public static string? PhoneKey(string phone)
    {
        var digits = new System.Text.StringBuilder();
        // "(0)" is dropped before the digits are taken, so "+41 (0)44 123 45 67" keys the same as
        // "+41 44 123 45 67".
        var n = phone.Replace("(0)", "", StringComparison.Ordinal).Trim();
        for (var i = 0; i < n.Length; i++) {
            var c = n[i];
            // A plus is kept only as the first character of the key; any later plus is discarded
            // like other punctuation.
            if (char.IsAsciiDigit(c) || (c == '+' && digits.Length == 0)) digits.Append(c);
        }
        var key = digits.ToString();
        if (key.StartsWith("00", StringComparison.Ordinal)) key = "+" + key[2..];
        else if (key.StartsWith('0')) key = "+41" + key[1..];
        // Fewer than six digits give null, so short codes and empty input are never matched or
        // indexed as phones.
        return key.Count(char.IsAsciiDigit) >= 6 ? key : null;
    }

    /// <summary>Case- and space-blind, so that two spellings of the same name are seen
    /// as one.</summary>
    public static string Fold(string? text) => string.Join(" ",
        (text ?? "").Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
}
