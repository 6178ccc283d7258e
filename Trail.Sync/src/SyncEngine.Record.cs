using System.Text.Json;
using Trail.Data;

namespace Trail.Sync;

public sealed partial class SyncEngine
{
    /// <summary>
    /// Makes one change of this device: numbered after the last it wrote, stamped, based on the field
    /// clocks it was made against, sealed when the space encrypts, signed, applied here and written
    /// into the folder. Returns the change as it went out.
    /// </summary>
    private async Task<Change> RecordUnderGateAsync(string entityName, string key, ChangeOp op,
        IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        if (!SyncEntities.All.TryGetValue(entityName, out var entity))
            throw new ArgumentException($"'{entityName}' is not a record kind.", nameof(entityName));
        if (values.Keys.FirstOrDefault(field => !entity.Fields.Contains(field)) is { } unknown)
            throw new ArgumentException($"'{unknown}' is not a {entityName} field.", nameof(values));

        // The author is the member this device belongs to; a device the list does not hold, or
        // holds as a reader, has nothing it may write as.
        var household = trust.Trusted;
        if (household.DeviceOf(deviceKey.DeviceId) is not { } mine
            || household.RoleOf(deviceKey.DeviceId) is not { } role || role == MemberRole.Reader)
            throw new HouseholdException(HouseholdError.NotAllowed, "This device may not write to the household.");

        // An edit of a record that is not here, with too few fields to make one, goes nowhere.
        if (op == ChangeOp.Upsert && !entity.Creates(values.Keys) && await entity.FindAsync(db, key, cancel) is null)
            throw new InvalidOperationException($"No {entityName} {key} on this device.");

        // The own row of Seen holds how far this device has written; the folder may lag it, and a
        // number it already used must never be handed out twice.
        var own = await db.Seen.FindAsync([deviceKey.DeviceId], cancel);
        if (own is null)
        {
            own = new SeenRow { Device = deviceKey.DeviceId, Seq = 0 };
            db.Seen.Add(own);
        }
        var seq = Math.Max(folder.LastSeq(deviceKey.DeviceId), own.Seq) + 1;

        var change = new Change
        {
            Id = Guid.NewGuid(),
            Device = deviceKey.DeviceId,
            Author = mine.member.Id,
            Seq = seq,
            Hlc = clock.Next().ToString(),
            Entity = entityName,
            Key = key,
            Op = op,
        };
        // Each field carries the stamp it was written over, which is how a receiver tells a
        // sequential rewrite from a concurrent one.
        foreach (var (field, value) in values)
        {
            var stamp = await db.FieldClocks.FindAsync([entityName, key, field], cancel);
            change.Fields[field] = new FieldValue(value, stamp?.Hlc);
        }

        var outgoing = change;
        if (household.Encryption is { On: true } encryption)
        {
            if (!SpaceKeys().TryGetValue(encryption.Current, out var spaceKey))
                throw new HouseholdException(HouseholdError.NoSpaceKey, "This device holds no key of the space to seal with.");
            outgoing = SpaceCrypto.SealChange(change, encryption.Current, spaceKey)!;
        }
        outgoing = outgoing with { Signature = deviceKey.Sign(outgoing.SignedBytes()) };

        // Applied here the way any device applies it, then written out, and only then saved: a
        // change that never reached the folder is not kept here either.
        try
        {
            await ApplyAsync(change, cancel);
            folder.Write(outgoing);
        }
        catch
        {
            // Fields already set and their clocks are dropped, so a later save does not keep them.
            db.ChangeTracker.Clear();
            throw;
        }
        own.Seq = seq;
        await db.SaveChangesAsync(cancel);
        return outgoing;
    }
}
