/*
 * Syncs contacts by mapping each sync field onto a ContactRow column: GetAsync turns a column into
 * a JsonElement, and SetAsync writes one back, normalizing values that are out of range.
 * CreateAsync adds a row with defaults and then runs every incoming value through SetAsync, so new
 * and updated contacts follow the same rules. Fields lists the basic fields followed by those in
 * Later.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// A contact. The common fields (kind, title, category, …) are table columns, and so are the lists
/// (tags, roles, spheres, details, lists) and the two names.
internal sealed class ContactEntity : ISyncEntity
{
    public const string Entity = "contact";
    public string Name => Entity;

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // A contact added in this context but not yet saved isn't found by the query, so the
        // change tracker's local rows are searched next.
        return await db.Contacts.FirstOrDefaultAsync(c => c.Uid == uid, cancel)
                ?? db.Contacts.Local.FirstOrDefault(c => c.Uid == uid);
    }

    public bool Creates(IEnumerable<string> fields) => fields.Contains("kind") && fields.Contains("title");

    public async Task<object?> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        // Kind and Title start as person and an empty string so the row has values even if the
        // incoming ones lack them, and the row is added before its fields are set, so a later
        // FindAsync finds it among the local rows.
        var row = new ContactRow { Uid = Guid.Parse(key), Path = "app/contact/" + key, Kind = "person", Title = "" };
        db.Contacts.Add(row);
        foreach (var (f, v) in values)
            await SetAsync(db, row, f, v, cancel);
        return row;
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var r = (ContactRow)row;
        // List fields are stored as JSON text and parsed again here, and Clone gives an element
        // that does not depend on the parsed document. company goes out as a string, or null when
        // unset, and an unknown field throws instead of returning null.
        JsonElement value = field switch
        {
            "kind" => SyncEntities.Json(r.Kind),
            "title" => SyncEntities.Json(r.Title),
            "description" => SyncEntities.Json(r.Description),
            "tags" => System.Text.Json.JsonDocument.Parse(r.TagsJson).RootElement.Clone(),
            "roles" => System.Text.Json.JsonDocument.Parse(r.RolesJson).RootElement.Clone(),
            "spheres" => System.Text.Json.JsonDocument.Parse(r.SpheresJson).RootElement.Clone(),
            "address" => SyncEntities.Json(r.Address),
            "website" => SyncEntities.Json(r.Website),
            "email" => SyncEntities.Json(r.Email),
            "phone" => SyncEntities.Json(r.Phone),
            "mobile" => SyncEntities.Json(r.Mobile),
            "account" => SyncEntities.Json(r.Account),
            "category" => SyncEntities.Json(r.Category),
            "givenName" => SyncEntities.Json(r.GivenName),
            "familyName" => SyncEntities.Json(r.FamilyName),
            "jobTitle" => SyncEntities.Json(r.JobTitle),
            "company" => SyncEntities.Json(r.Company?.ToString()),
            "birthday" => SyncEntities.Json(r.Birthday),
            "details" => System.Text.Json.JsonDocument.Parse(r.DetailsJson).RootElement.Clone(),
            "lists" => System.Text.Json.JsonDocument.Parse(r.ListsJson).RootElement.Clone(),
            "photo" => SyncEntities.Json(r.Photo),
            "orderDiscount" => SyncEntities.Json(r.OrderDiscount),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a contact field that syncs.")
        };
        return Task.FromResult(value);
    }

    public Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var r = (ContactRow)row;
        switch (field)
        {
            // Any kind other than "company", including null or a number, becomes "person".
            case "kind": r.Kind = SyncEntities.Str(value) == "company" ? "company" : "person"; break;
            case "title": r.Title = SyncEntities.Text(value); break;
            case "description": r.Description = SyncEntities.Str(value); break;
            // A list that isn't a JSON array, such as null, is stored as the empty array "[]".
            case "tags": r.TagsJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "roles": r.RolesJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "spheres": r.SpheresJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "address": r.Address = SyncEntities.Str(value); break;
            case "website": r.Website = SyncEntities.Str(value); break;
            case "email": r.Email = SyncEntities.Str(value); break;
            case "phone": r.Phone = SyncEntities.Str(value); break;
            case "mobile": r.Mobile = SyncEntities.Str(value); break;
            // Only a whole number that fits in an int is kept, so 12 stays 12 while 3.5 or a
            // string clears the account.
            case "account": r.Account = value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var a) ? a : null; break;
            case "category": r.Category = SyncEntities.Str(value); break;
            case "givenName": r.GivenName = SyncEntities.Str(value); break;
            case "familyName": r.FamilyName = SyncEntities.Str(value); break;
            case "jobTitle": r.JobTitle = SyncEntities.Str(value); break;
            // A company that isn't a parseable Guid string clears the link.
            case "company": r.Company = Guid.TryParse(SyncEntities.Str(value), out var c) ? c : null; break;
            case "birthday": r.Birthday = SyncEntities.Str(value); break;
            case "details": r.DetailsJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "lists": r.ListsJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "photo": r.Photo = SyncEntities.Str(value); break;
            case "orderDiscount":
                // A discount not above 0 or above 100 means none.
                r.OrderDiscount = value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var d) && d is > 0 and <= 100 ? d : null;
                break;
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not a contact field that syncs.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// This only marks the row for deletion in the context, and nothing leaves storage until the
    /// context is saved.
    /// </summary>
    public void Remove(TrailDb db, object row) => db.Contacts.Remove((ContactRow)row);

    /// <summary>
    /// Later also forms the tail of Fields, so a name added here is synced without a second edit.
    /// </summary>
    public static readonly IReadOnlyList<string> Later = ["givenName", "familyName", "jobTitle", "company", "birthday", "details", "lists", "photo", "orderDiscount"];

    public IReadOnlyCollection<string> Fields { get; } =
        [.. new[] { "kind", "title", "description", "tags", "roles", "spheres", "address", "website", "email", "phone", "mobile", "account", "category" }, .. Later];
}
