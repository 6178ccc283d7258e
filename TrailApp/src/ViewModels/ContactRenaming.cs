using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.Money;
using Trail.Engine.Para;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Seed;
using Trail.Engine.Text;
using Trail.Engine.Travel;
using Trail.Sync;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Renaming a person or a company renames every reference to it — the
/// person's link on each entry, the picks under it, each trip and booking
/// that names them, the bills and purchases a company issues.
/// </summary>
public sealed record ContactRenameOutcome(int Records, int Entries, int Texts);

public static class ContactRenaming
{
    /// <summary>
    /// <paramref name="from"/> and <paramref name="to"/> are already
    /// normalised, and <paramref name="path"/> names the one contact whose
    /// tag was edited.
    /// </summary>
    public static async Task<ContactRenameOutcome> RenameAsync(
        TrailDb db, IRecordWriter writer, ContactKind kind,
        string path, string from, string to)
    {
        var person = kind == ContactKind.Person;
        var records = 0;

        // Titles compare through CaseFold, so a differently cased spelling of the old title is
        // still renamed.
        bool Same(string? title) => CaseFold.TitlesMatch(title, from);

        // A link with a note is matched by the note's ref against the edited contact's path, not
        // by title, so another contact with the same title keeps its links; only links without a
        // note fall back to title matching.
        bool LinkPointsAt(LinkedNote p, string target) =>
            p.Note is null ? Same(p.Title) : p.Note.Ref == target;

        // Every call here counts one record; the note edits below bypass it and are counted
        // separately as entries.
        async Task Edit(IRecordWriter into, string entity, Guid uid, params (string Key, System.Text.Json.JsonElement V)[] fields)
        {
            await into.EditAsync(entity, uid, LinkRenaming.Fields(fields));
            records++;
        }

        // Food: a person in the picks, a company in the orders. Today's
        // workspace is one of two databases — the other is opened, and
        // written THROUGH ITS OWN writer: a record stamped with this
        // device's name would not sync, on the machine that owns it.
        var work = AppServices.SpaceOf(Module.Food);
        // The food module's space may be a second database; it is opened here and disposed in the
        // finally below, while the caller's db is never disposed.
        var foodDb = ReferenceEquals(work, AppServices.Private) ? db : work.OpenDb();
        try
        {
            // A space that yields no writer is skipped entirely, so none of its food records are
            // renamed and the count does not include them.
            if ((ReferenceEquals(foodDb, db) ? writer : work.WriterFor(foodDb)) is { } foodWriter)
            {
                var food = await Stores.FoodAsync(foodDb);
                if (person)
                {
                    foreach (var entry in food.Board.Entries.Where(e => Same(e.PersonTitle)))
                        if (food.Ids.TryGetValue(entry.Path, out var uid))
                            await Edit(foodWriter, "mealEntry", uid, ("personTitle", Writes.Json(to)));
                    // The whole selections list is rewritten, with only the matching picks
                    // retitled; one order counts as one record however many picks change.
                    foreach (var order in food.Board.Orders
                        .Where(o => o.Selections.Any(s => Same(s.PersonTitle))))
                        if (food.Ids.TryGetValue(order.Path, out var uid))
                            await Edit(foodWriter, "mealOrder", uid, ("selections",
                                System.Text.Json.JsonSerializer.SerializeToElement(
                                    order.Selections
                                        .Select(s => Same(s.PersonTitle) ? s with { PersonTitle = to } : s)
                                        .ToList(), SeedFolder.Json)));
                }
                else
                {
                    foreach (var order in food.Board.Orders.Where(o => Same(o.CompanyTitle)))
                        if (food.Ids.TryGetValue(order.Path, out var uid))
                            await Edit(foodWriter, "mealOrder", uid, ("companyTitle", Writes.Json(to)));
                    // The bought commitment carries its supplier.
                    var rows = await foodDb.Records.AsNoTracking()
                        .Where(r => r.Family == "meal")
                        .ToListAsync();
                    // Raw meal records are read without tracking and their JSON is probed
                    // directly, because the supplier title is not exposed through the food store.
                    foreach (var row in rows.Where(r => Same(TextOf(r.Json, "supplierTitle"))))
                        await Edit(foodWriter, "meal", row.Uid, ("supplierTitle", Writes.Json(to)));
                }
            }
        }
        finally { if (!ReferenceEquals(foodDb, db)) await foodDb.DisposeAsync(); }

        // Travel wording.
        var travel = await Stores.TravelAsync(db, AppServices.Today);
        if (person)
        {
            foreach (var trip in travel.Board.Trips)
                if (Renames.RenameIn(trip.PersonTitles, from, to) is { } titles)
                    await Edit(writer, "trip", travel.Ids[trip.Path],
                        ("personTitles", Writes.Json(titles)));
            // Payer and for-titles are collected into one edit, so a booking naming the person
            // twice still counts once.
            foreach (var b in travel.Board.Bookings)
            {
                var fields = new List<(string Key, System.Text.Json.JsonElement V)>();
                if (Same(b.PayerTitle))
                    fields.Add(("payerTitle", Writes.Json(to)));
                if (Renames.RenameIn(b.ForTitles, from, to) is { } forTitles)
                    fields.Add(("forTitles", Writes.Json(forTitles)));
                if (fields.Count > 0)
                    await Edit(writer, "booking", travel.Ids[b.Path], fields.ToArray());
            }
        }
        else
        {
            foreach (var b in travel.Board.Bookings.Where(b => Same(b.SupplierTitle)))
                await Edit(writer, "booking", travel.Ids[b.Path],
                    ("supplierTitle", Writes.Json(to)));

            foreach (var b in await Stores.BillsAsync(db))
                if (Same(b.Record.CompanyTitle))
                    await Edit(writer, "bill", b.Uid, ("companyTitle", Writes.Json(to)));
            foreach (var r in await Stores.PurchasesAsync(db))
                if (Same(r.Record.CompanyTitle))
                    await Edit(writer, "purchase", r.Uid, ("companyTitle", Writes.Json(to)));
            foreach (var r in await Stores.RecurringAsync(db))
                if (Same(r.Record.CompanyTitle))
                    await Edit(writer, "recurring", r.Uid, ("companyTitle", Writes.Json(to)));

            // A product's company is its company title — the same rule.
            var box = await ProductStore.ProductsAsync(db);
            foreach (var o in box.Offers.Where(o => Same(o.Company)))
                await Edit(writer, "productOffer", o.Id, ("company", Writes.Json(to)));
        }

        // Notes. A person's link points at their folder — a note linked to
        // it, or naming the old title without a link, takes the new title.
        var entries = 0;
        if (person)
        {
            // The notes in every space — a person of one space is often
            // committed to in another, and the whole promise moves.
            foreach (var space in AppServices.Spaces)
            {
                // The private space reuses the caller's db and writer; any other space is opened
                // and written through its own writer so the edit syncs as that space's record.
                var entryDb = ReferenceEquals(space, AppServices.Private) ? db : space.OpenDb();
                try
                {
                    // Spaces without a writer are skipped silently; the rest are still visited.
                    if ((ReferenceEquals(entryDb, db) ? writer : space.WriterFor(entryDb)) is not { } entryWriter) continue;
                    // Rows with an empty persons array are filtered in the query to avoid
                    // deserialising them.
                    var rows = await entryDb.PeriodEntries.AsNoTracking()
                        .Where(e => e.PersonsJson != "[]").ToListAsync();
                    foreach (var row in rows)
                    {
                        var people = System.Text.Json.JsonSerializer
                            .Deserialize<List<LinkedNote>>(row.PersonsJson, SeedFolder.Json) ?? [];
                        if (people.Any(p => LinkPointsAt(p, path)))
                        {
                            await entryWriter.EditAsync("entry", row.Uid,
                                LinkRenaming.Fields(("persons", Writes.Json(people.Select(
                                    p => new
                                    {
                                        Title = LinkPointsAt(p, path) ? to : p.Title,
                                        Note = p.Note is { } n ? new { n.Ref } : null,
                                    })))));
                            entries++;
                        }
                    }
                }
                finally { if (!ReferenceEquals(entryDb, db)) await entryDb.DisposeAsync(); }
            }
        }
        // Free text that spells the title follows the rename.
        var texts = await LinkRenaming.RenameAsync(db, writer, path, from, to);
        return new(records, entries, texts);
    }

    /// <summary>
    /// Returns null for non-object JSON, a missing property or a non-string value, so such rows
    /// never match. A malformed document throws from Parse and aborts the rename.
    /// </summary>
    static string? TextOf(string json, string property)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && doc.RootElement.TryGetProperty(property, out var e)
            && e.ValueKind == System.Text.Json.JsonValueKind.String
                ? e.GetString() : null;
    }
}

public sealed record LinkRow(Guid? Uid, string Number, string Title, string State, string Risk)
{
    public bool HasRisk => Risk.Length > 0;
}
