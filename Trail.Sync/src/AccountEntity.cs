using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;

namespace Trail.Sync;

/// <summary>
/// The account, one of a ledger's few records as plain text. Its key is the uid derived from its number, so
/// the key identifies the number: there is nothing to rekey, and two devices that lettered the same new
/// account differently still meet on the same record. The number, and its kind, which a posting is checked
/// against, are its identity, so neither changes; nor does anything reach an account that has a posting, the
/// number not alone, since a posting is moved by its uid and that reads the table.
/// </summary>
internal sealed class AccountEntity : ISyncEntity
{
    public const string Entity = "account";

    public string Name => Entity;

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // The uid is derived from the number and not stored, so every account is loaded and
        // compared in memory rather than queried.
        var account = (await db.Accounts.ToListAsync(cancel))
            .FirstOrDefault(a => Mapping.AccountUid(a.Number) == uid);
        // An account added earlier in this unit of work is not yet in the table, so the tracker's
        // added entries are searched as well.
        return account
            ?? db.ChangeTracker.Entries<AccountRow>().Where(e => e.State == EntityState.Added)
                 .Select(e => e.Entity).FirstOrDefault(a => Mapping.AccountUid(a.Number) == uid);
    }

    public IReadOnlyCollection<string> Fields { get; } =
        [ "number", "title", "kind", "group", "currency", "iban", "bankAccount", "closed", "opening",
          "openingDate" ];

    public bool Creates(IEnumerable<string> fields)
    {
        // Ordinal, so field names match only in their exact case.
        var given = fields.ToHashSet(StringComparer.Ordinal);
        // These three are the fields a new account cannot lack; without them a change only
        // updates.
        return given.Contains("number") && given.Contains("title") && given.Contains("kind");
    }

    public Task<object?> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values,
        CancellationToken cancel)
    {
        var number = values["number"].GetInt32();
        // The key must be the uid of the number, so one account can never exist under two keys.
        if (Mapping.AccountUid(number) != Guid.Parse(key))
            throw new InvalidOperationException($"A change creates account {number} under an id that is not its number's.");
        // Title starts empty only so the row is valid; the loop below sets it, since a created
        // account always carries a title.
        var account = new AccountRow { Number = number, Title = "", Kind = Kind(values["kind"]) };
        db.Accounts.Add(account);
        foreach (var (field, value) in values)
            if (field is not ("number" or "kind")) Set(account, field, value);
        return Task.FromResult<object?>(account);
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var account = (AccountRow)row;
        return Task.FromResult(field switch
        {
            "number" => SyncEntities.Json(account.Number),
            "title" => SyncEntities.Json(account.Title),
            "kind" => SyncEntities.Json(account.Kind),
            "group" => SyncEntities.Json(account.Group),
            "currency" => SyncEntities.Json(account.Currency),
            "iban" => SyncEntities.Json(account.Iban),
            "bankAccount" => SyncEntities.Json(account.BankAccount),
            "closed" => SyncEntities.Json(account.Closed),
            "opening" => SyncEntities.Json(account.Opening),
            "openingDate" => SyncEntities.Json(account.OpeningDate),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not an account field that syncs."),
        });
    }

    public Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        Set((AccountRow)row, field, value);
        return Task.CompletedTask;
    }

    private static void Set(AccountRow account, string field, JsonElement value)
    {
        switch (field)
        {
            case "title": account.Title = SyncEntities.Text(value); break;
            // A null group is kept as an empty string, while the other text fields keep null.
            case "group": account.Group = SyncEntities.Str(value) ?? ""; break;
            case "currency": account.Currency = SyncEntities.Str(value); break;
            case "iban": account.Iban = SyncEntities.Str(value); break;
            case "bankAccount": account.BankAccount = SyncEntities.Str(value); break;
            case "closed": account.Closed = SyncEntities.Str(value); break;
            // A null opening reads as zero, so clearing the field leaves a zero balance rather
            // than a missing one.
            case "opening": account.Opening = value.ValueKind == JsonValueKind.Null ? 0m : value.GetDecimal(); break;
            case "openingDate": account.OpeningDate = SyncEntities.Str(value); break;
            case "number" or "kind":
                break; // Set once at creation, and never changed after.
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not an account field that syncs.");
        }
    }

    private static string Kind(JsonElement value)
    {
        var text = SyncEntities.Str(value) ?? "";
        // TryParse reads a number as a flag set, so a number is refused.
        if (!Enum.TryParse<AccountKind>(text, true, out var kind) || int.TryParse(text, out _))
            throw new InvalidOperationException($"'{text}' is not a kind of account.");
        // Stored lowercased, so "Asset" and "asset" from two devices become the same kind.
        return kind.ToString().ToLowerInvariant();
    }

    public void Remove(TrailDb db, object row)
    {
        var account = (AccountRow)row;
        var number = account.Number;
        // A posting is checked against its account's kind, and moved by its account's uid. So one with a
        // posting keeps its place.
        var posted = db.Postings.Any(p => p.Debit == number || p.Credit == number)
                  || db.Postings.Local.Any(p => p.Debit == number || p.Credit == number);
        // Removing an account with postings is skipped silently rather than refused, so a remote
        // delete leaves it in place.
        if (posted) return;
        db.Accounts.Remove(account);
    }
}
