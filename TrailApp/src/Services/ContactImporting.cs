using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Trail.Data;
using Trail.Engine.People;
using Trail.Sync;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
/// Delta writes for imported cards. Reads the existing notes first so a merge can weigh them;
/// resolves categories and companies by folded name, creating each at most once.
/// </summary>
public static class ContactImporting
{
    /// <summary>Every non-blank <c>notes</c> text attached to a contact.</summary>
    public static async Task<IReadOnlyDictionary<Guid, string>> NotesAsync(TrailDb db,
        IReadOnlyList<Contact> contacts, CancellationToken cancel = default)
    {
        var notes = new Dictionary<Guid, string>();
        foreach (var c in contacts)
        {
            var text = await NoteText.ReadAsync(db, NoteText.AboutContact(c.Uid), c.Path, cancel);
            // Whitespace-only notes are left out, so a merge treats them the same as having no
            // note.
            if (text is { Length: > 0 } && text.Trim().Length > 0)
                notes[c.Uid] = text;
        }
        return notes;
    }

    /// <summary>One <c>contact</c> add per new card, one <c>contactList</c> add per new category,
    /// and edits only for fields a merge filled or the user took from the card.</summary>
    public static async Task<ImportResult> ApplyAsync(TrailDb db, IRecordWriter writer,
        IReadOnlyList<ImportDecision> decisions, bool markPrivate, string? listName,
        CancellationToken cancel = default)
    {
        // Merge decisions with no target contact are dropped together with skips, so the loop
        // never merges into null.
        var decided = decisions.Where(d => d.Choice != ImportChoice.Skip && (d.Choice != ImportChoice.Merge || d.Into is not null)).ToList();

        var contacts = (await Stores.ContactsAsync(db, cancel)).ToList();
        var notes = await ContactImporting.NotesAsync(db, contacts, cancel);
        // When empty, no spheres field is written at all, rather than an empty array.
        var spheres = markPrivate ? new[] { "private" } : Array.Empty<string>();
        var lists = (await ContactLists.ContactListsAsync(db, cancel)).ToDictionary(l => ContactImport.Fold(l.Title), l => l.Uid);
        int madeLists = 0;
        async Task<Guid> ListAsync(string name)
        {
            if (lists.TryGetValue(ContactImport.Fold(name), out var u)) return u;
            u = await writer.AddAsync("contactList", new Dictionary<string, JsonElement>
            {
                ["title"] = Writes.Json(name.Trim()),
            }, cancel);
            // The cache makes repeated category names, even with different case or spacing after
            // folding, create a single list.
            lists[ContactImport.Fold(name)] = u;
            madeLists++;
            return u;
        }
        // A named category becomes a list of its own, added with the batch when no list of that
        // name already exists; every contact takes it on top of the chosen one, the count once.
        Guid? own = string.IsNullOrWhiteSpace(listName) ? null : await ListAsync(listName);

        // Companies resolved once per name, existing ones first, created at most once even when
        // many imported rows point at it.
        var companies = contacts.Where(c => c.Kind == ContactKind.Company)
            .GroupBy(c => ContactImport.Fold(c.Title))
            .ToDictionary(g => g.Key, g => g.First().Uid);
        int madeCompanies = 0;
        async Task<Guid> CompanyAsync(string name)
        {
            if (companies.TryGetValue(ContactImport.Fold(name), out var u)) return u;
            var fields = new Dictionary<string, JsonElement>
            {
                ["kind"] = Writes.Json("company"), ["title"] = Writes.Json(name.Trim()),
            };
            if (spheres.Length > 0) fields["spheres"] = Writes.Json(spheres);
            u = await writer.AddAsync("contact", fields, cancel);
            companies[ContactImport.Fold(name)] = u;
            madeCompanies++;
            return u;
        }
        // Every existing contact's kind and folded title are seeded here, so new titles are
        // checked against them before anything is added.
        var seen = new HashSet<string>(contacts.Select(c => $"{c.Kind}:{ContactImport.Fold(c.Title)}"), StringComparer.Ordinal);
        var newTitled = 0;
        var merged = 0;
        // Companies land before the people who attach to them.
        foreach (var d in decided.OrderBy(d => d.Card.Kind == ContactKind.Company ? 0 : 1))
        {
            var card = d.Card;
            var existing = d.Choice == ImportChoice.Merge ? d.Into : null;
            // The merge compares against the existing note and the existing company's title, so it
            // can tell filled fields from conflicts. A new card merges against null.
            var merge = ContactImport.Merge(existing, existing is null ? null : notes.GetValueOrDefault(existing.Uid),
                existing?.Company is { } c ? contacts.FirstOrDefault(x => x.Uid == c)?.Title : null, card);

            // A field's value as filled by the merge, or the card's side of a conflict the user took.
            string? Pick(string field) =>
                merge.Fills.TryGetValue(field, out var filled) ? filled
                : d.TakeTheirs.Contains(field) ? merge.Conflicts.FirstOrDefault(x => x.Field == field)?.Theirs
                : null;

            var targetCats = new List<Guid>();
            // The batch-wide list comes first; Distinct below removes it if a card category folds
            // to the same list.
            if (own is { } o) targetCats.Add(o);
            foreach (var category in card.Categories)
                targetCats.Add(await ListAsync(category));

            var fields = new Dictionary<string, JsonElement>();
            foreach (var key in new[] { "email", "mobile", "phone", "address", "website" })
                if (Pick(key) is { } v)
                    fields[key] = Writes.Json(v);
            var person = new Dictionary<string, JsonElement>();
            foreach (var key in new[] { "givenName", "familyName", "jobTitle", "birthday" })
                if (Pick(key) is { } v)
                    person[key] = Writes.Json(v);
            if (card.Kind == ContactKind.Person && Pick("company") is { } companyName)
                person["company"] = Writes.Json((await CompanyAsync(companyName)).ToString());
            if (merge.Added.Count > 0)
                person["details"] = Writes.Json(
                    (existing?.Details ?? Array.Empty<ContactDetail>()).Concat(merge.Added)
                        .Select(d => new { kind = d.Kind, label = d.Label, value = d.Value }));
            var cats = (existing?.Lists ?? Array.Empty<Guid>()).Concat(targetCats).Distinct().ToList();
            // Lists are written only when the union grows past what the contact already had. A
            // card whose categories are all present leaves lists untouched.
            if (cats.Count > (existing?.Lists.Count ?? 0))
                person["lists"] = Writes.Json(cats.Select(l => l.ToString()));

            Guid uid;
            if (existing is null)
            {
                var title = card.Title.Trim();
                // Numbering starts at 2, so a second "Acme" becomes "Acme (2)" and a third "Acme
                // (3)". The key is kind plus folded title, so a person and a company may share a
                // name.
                for (int n = 2; seen.Contains($"{card.Kind}:{ContactImport.Fold(title)}"); n++) title = $"{card.Title.Trim()} ({n})";
                seen.Add($"{card.Kind}:{ContactImport.Fold(title)}");
                fields["kind"] = Writes.Json(card.Kind == ContactKind.Company ? "company" : "person");
                fields["title"] = Writes.Json(title);
                if (spheres.Length > 0) fields["spheres"] = Writes.Json(spheres);
                // A company that picked up its people moments ago only needs the cleanup row.
                if (card.Kind == ContactKind.Company && companies.TryGetValue(ContactImport.Fold(title), out var made))
                {
                    uid = made;
                    fields.Remove("kind");
                    fields.Remove("title");
                    if (fields.Count > 0) await writer.EditAsync("contact", uid, fields, cancel);
                }
                else
                {
                    // Only genuinely added rows count toward newTitled. Companies created on a
                    // person's behalf are counted in madeCompanies instead.
                    uid = await writer.AddAsync("contact", fields, cancel);
                    // Later cards find this one by name.
                    if (card.Kind == ContactKind.Company) companies[ContactImport.Fold(title)] = uid;
                    newTitled++;
                }
            }
            else
            {
                uid = existing.Uid;
                if (fields.Count > 0) await writer.EditAsync("contact", uid, fields, cancel);
                // A merge is counted only when it changed something. A card identical to its
                // target adds nothing to the merged count.
                if (fields.Count > 0 || person.Count > 0 || merge.Photo || Pick("note") is not null) merged++;
            }

            // Person fields follow in an edit of their own.
            if (person.Count > 0) await writer.EditAsync("contact", uid, person, cancel);
            // The photo is written only if the merge chose it and ContactPhotos.Keep returns a
            // value.
            if (merge.Photo && ContactPhotos.Keep(card.Photo, card.Title) is { } photo)
                await writer.EditAsync("contact", uid, new Dictionary<string, JsonElement>
                    { ["photo"] = Writes.Json(photo) }, cancel);

            var noteText = Pick("note");
            if (noteText is not null)
            {
                var about = NoteText.AboutContact(uid);
                // The note uid is derived from its subject, so the same contact always maps to the
                // same noteText row and the edit overwrites it.
                await writer.EditAsync("noteText", Mapping.NoteTextUid(about), new Dictionary<string, JsonElement>
                {
                    ["about"] = Writes.Json(about), ["text"] = Writes.Json(noteText),
                }, cancel);
            }
        }
        // The order matches ImportResult: contacts added, merges, companies made, lists made.
        return new(newTitled, merged, madeCompanies, madeLists);
    }
}
