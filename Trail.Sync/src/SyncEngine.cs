using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// Writes the records a device signs in.
public sealed partial class SyncEngine : IRecordWriter
{
    private readonly TrailDb db;
    private readonly ChangeFolder folder;
    private readonly DeviceKey deviceKey;
    private readonly HybridClock clock;
    private readonly HouseholdTrust trust;
    private readonly Action<Household>? trustChanged;
    private readonly AgreementKey? agreement;

    /// <summary>
    /// This process's open databases by connection string. Two writers on one database race; a semaphore queues them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    // Gate on the underlying database, not the context: two contexts can open the same file.
    private SemaphoreSlim Gate =>
        Gates.GetOrAdd(db.Database.GetConnectionString() ?? "", _ => new SemaphoreSlim(1, 1));

    public SyncEngine(TrailDb db, ChangeFolder folder, DeviceKey deviceKey, HybridClock clock, HouseholdTrust trust, Action<Household>? trustChanged = null, AgreementKey? agreement = null)
    { this.db = db; this.folder = folder; this.deviceKey = deviceKey; this.clock = clock; this.trust = trust; this.trustChanged = trustChanged; this.agreement = agreement; }

    // The space keys, kept for the member-list version they were opened from.
    private (int Version, IReadOnlyDictionary<int, byte[]> Keys)? _keys;
    // Refusals that mean "not yet": the device stops there and its later records wait.
    private const string WaitForMemberList = "device not in the member list yet";
    private const string WaitForNewerBuild = "entity or field this build does not know";

    private IReadOnlyDictionary<int, byte[]> SpaceKeys()
    {
        var trusted = trust.Trusted;
        // The keys are reopened only when the member-list version changes, so a newly granted key
        // is picked up on the next pass after the list updates.
        if (_keys is { } cached && cached.Version == trusted.Version) return cached.Keys;
        var keys = SpaceCrypto.KeysFor(trusted.Encryption, deviceKey.DeviceId, agreement);
        _keys = (trusted.Version, keys);
        return keys;
    }

    public string Device => clock.Device;

    /// Records a new posting.
    public Task<Change> AddPostingAsync(IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel = default)
        => RecordAsync("posting", Guid.CreateVersion7().ToString(), ChangeOp.Upsert, values, cancel);

    /// Records a field changed on a posting.
    public Task<Change> EditPostingAsync(Guid uid, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel = default)
        => RecordAsync("posting", uid.ToString(), ChangeOp.Upsert, values, cancel);

    public Task<Change> DeletePostingAsync(Guid uid, CancellationToken cancel = default)
        => RecordAsync("posting", uid.ToString(), ChangeOp.Delete, new Dictionary<string, JsonElement>(), cancel);

    // ---- IRecordWriter: the apps' entry points, one surface for every table ----

    async Task<Guid> IRecordWriter.AddAsync(string entity, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        var uid = Guid.CreateVersion7();
        await RecordAsync(entity, uid.ToString(), ChangeOp.Upsert, values, cancel);
        return uid;
    }

    Task IRecordWriter.EditAsync(string entity, Guid uid, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
        => RecordAsync(entity, uid.ToString(), ChangeOp.Upsert, values, cancel);

    Task IRecordWriter.DeleteAsync(string entity, Guid uid, CancellationToken cancel)
        => RecordAsync(entity, uid.ToString(), ChangeOp.Delete, new Dictionary<string, JsonElement>(), cancel);

    private async Task<Change> RecordAsync(string entityName, string key, ChangeOp op,
        IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        await Gate.WaitAsync(cancel);
        try { return await RecordUnderGateAsync(entityName, key, op, values, cancel); }
        finally { Gate.Release(); }
    }

    /// <summary>Pulls every new record and applies it, in HLC order, to Trail's own tables. Returns what it did.</summary>
    /// <param name="cancel">Stops the sync.</param>
    public async Task<SyncReport> SyncAsync(CancellationToken cancel = default)
    {
        await Gate.WaitAsync(cancel);
        try { return await SyncUnderGateAsync(cancel); }
        finally { Gate.Release(); }
    }

    private async Task<SyncReport> SyncUnderGateAsync(CancellationToken cancel)
    {
        var memberListRejected = RefreshTrust();
        // The trust this whole pass judges by.
        var household = trust.Trusted;
        int wasApplied = 0, wasRejected = 0, wasWaiting = 0;
        // Conflicts are reported as the net change in row count, so conflicts removed by deletes
        // or confirmed bases reduce the figure and it can be negative.
        var before = await db.Conflicts.CountAsync(cancel);

        var readable = new List<(string Device, long Seq, Change? Change)>();
        var advanced = new Dictionary<string, SeenRow>(StringComparer.Ordinal);
        // Records refused as unknown are kept by device and change id so a later build, or a newer
        // member list, can apply them without rereading the device from zero.
        var refused = await RefusedAsUnknownAsync(cancel);
        foreach (var device in folder.Devices())
        {
                var frontier = await db.Seen.FindAsync(new object[] { device }, cancel);
                if (frontier is null)
                {
                    frontier = new SeenRow { Device = device, Seq = 0 };
                    db.Seen.Add(frontier);
                }
                advanced[device] = frontier;
                readable.AddRange(folder.Read(device, frontier.Seq).Select(read => (Device: device, read.Seq, read.Change)));
                if (refused.TryGetValue(device, out var wanted))
                    readable.AddRange(folder.Find(device, frontier.Seq, wanted.Keys.ToHashSet()).Select(read => (Device: device, read.Seq, read.Change)));
        }
        var removed = Removed(household);
        var judged = new HashSet<string>(StringComparer.Ordinal);
        // Order by HLC across all devices so field clocks compare in causal order; a null change
        // sorts under the latest HLC of its device's lower-sequence records (or "" if none), and
        // ties fall to device then sequence so every pass sees the same order.
        foreach (var (device, seq, found) in readable.OrderBy(change => change.Change?.Hlc ?? readable.Where(c => c.Device == change.Device && c.Seq < change.Seq && c.Change is not null).Select(c => c.Change!.Hlc).DefaultIfEmpty("").Max(StringComparer.Ordinal) ?? "", StringComparer.Ordinal).ThenBy(change => change.Device, StringComparer.Ordinal).ThenBy(change => change.Seq))
        {
            var change = found;
            // A record at or below the frontier can only be here because it was refused earlier as
            // unknown; it is retried alone and never moves the frontier or blocks its device.
            if (change is not null && seq <= advanced[device].Seq && refused.TryGetValue(device, out var known) && known.TryGetValue(change.Id, out var earlier))
            {
                if (await RetryAsync(household, removed, device, seq, change, earlier, cancel)) wasApplied++;
                continue;
            }
            // Once a device waits, none of its later records in this pass are judged, so its
            // records still apply in sequence order.
            if (judged.Contains(device)) continue;
            var refusal = Refusal(household, removed, device, seq, change);
            // Sealed fields open with the space's key; a key this device has not been granted yet waits.
            if (refusal is null && change?.Sealed is { } sealedPart)
            {
                if (!SpaceKeys().TryGetValue(sealedPart.Key, out var keyBytes)) refusal = WaitForMemberList;
                else if (SpaceCrypto.OpenChange(change, keyBytes) is { } opened)
                {
                    change = opened;
                    refusal = UnknownField(change);
                }
                else refusal = "sealed fields do not open with the space's key";
            }
            if (refusal == WaitForMemberList || refusal == WaitForNewerBuild)
            {
                judged.Add(device);
                // Counts this record and every later one read from the same device; retried
                // records at or below the frontier are counted too if their sequence is not lower.
                wasWaiting += readable.Count(c => c.Device == device && c.Seq >= seq);
                continue;
            }
            if (refusal is not null)
            {
                // Set aside with its reason; the frontier moves past it.
                db.Refused.Add(new RefusedRow { Device = device, ChangeId = change?.Id.ToString() ?? "", Author = change?.Author ?? "", Reason = refusal });
                wasRejected++;
            }
            else
            {
                if (!await ApplyAsync(change!, cancel))
                {
                    // Not applicable yet (an edit whose add has not arrived): the device waits here.
                    judged.Add(device);
                    wasWaiting += readable.Count(c => c.Device == device && c.Seq >= seq);
                    continue;
                }
                clock.Observe(Hlc.Parse(change!.Hlc));
                wasApplied++;
            }
            // The frontier moves only after the record is applied or set aside, and each step is
            // saved at once, so a cancelled pass resumes after the last record it finished.
            advanced[device].Seq = seq;
            await db.SaveChangesAsync(cancel);
        }
        // Saves the frontier rows added for new devices even when none of their records moved
        // them.
        await db.SaveChangesAsync(cancel);
        var after = await db.Conflicts.CountAsync(cancel);
        return new SyncReport(wasApplied, wasRejected, after - before, wasWaiting)
        {
            MemberListRejected = memberListRejected,
            MemberListRefusal = trust.Refusal,
        };
    }

    /// <summary>
    /// Publishes the compaction frontier and, for a member who may write, prunes what it covers.
    /// </summary>
    /// <param name="now">The instant retention judges.</param>
    /// <param name="cancel">Stops the work.</param>
    /// <returns>What the prune returned; 0 for a reader or a device not in the member list.</returns>
    public async Task<int> CompactAsync(DateTimeOffset now, CancellationToken cancel = default)
    {
        // Under the gate, like every other writer of this database.
        await Gate.WaitAsync(cancel);
        try
        {
        RefreshTrust();
        // The frontier is read untracked so publishing it cannot mark the sync rows for saving.
        var frontier = await db.Seen.AsNoTracking().ToDictionaryAsync(s => s.Device, s => s.Seq, StringComparer.Ordinal, cancel);
        ChangeCompaction.Publish(folder, deviceKey, frontier);
        var household = trust.Trusted;
        // Only a member who may write prunes; a reader or a device not in the list publishes its
        // frontier and returns 0.
        if (household.RoleOf(Device) is { } role && role != MemberRole.Reader)
            return ChangeCompaction.Prune(folder, household, Device, frontier.GetValueOrDefault(Device), now);
        return 0;
        }
        finally { Gate.Release(); }
    }

    private string? RefreshTrust()
    {
        if (trust.Consider(folder.ReadHousehold()))
            trustChanged?.Invoke(trust.Trusted);
        return trust.Rejected;
    }

    private async Task<Dictionary<string, Dictionary<System.Guid, RefusedRow>>> RefusedAsUnknownAsync(CancellationToken cancel)
    {
        // Matches the reason strings stored by earlier builds; this build stores the wait text for
        // unknown fields and entities, so those never land in this table.
        var rows = await db.Refused.Where(r => r.Reason == "unknown field" || r.Reason.StartsWith("unknown entity")).ToListAsync(cancel);
        var byDevice = new Dictionary<string, Dictionary<Guid, RefusedRow>>(StringComparer.Ordinal);
        foreach (var row in rows)
            if (Guid.TryParse(row.ChangeId, out var uid))
            {
                if (!byDevice.TryGetValue(row.Device, out var byChange)) byDevice[row.Device] = byChange = [];
                // The first row kept per change id wins; a duplicate refusal for the same id is
                // ignored.
                byChange.TryAdd(uid, row);
            }
        return byDevice;
    }

    private async Task<bool> RetryAsync(Household household, HashSet<string> removed, string device, long seq, Change change, RefusedRow row, CancellationToken cancel)
    {
        var refusal = Refusal(household, removed, device, seq, change);
        // Opened the same way as on a first pass.
        if (refusal is null && change.Sealed is { } sealedPart)
        {
            if (!SpaceKeys().TryGetValue(sealedPart.Key, out var keyBytes)) refusal = WaitForMemberList;
            else if (SpaceCrypto.OpenChange(change, keyBytes) is { } opened)
            {
                change = opened;
                refusal = UnknownField(change);
            }
            else refusal = "sealed fields do not open with the space's key";
        }
        // A retry that must still wait leaves its row untouched, so it is tried again on the next
        // pass.
        if (refusal == WaitForMemberList || refusal == WaitForNewerBuild) return false; // not now
        if (refusal is not null)
        {
            // The row stays refused under its new reason, so later passes no longer pick it up for
            // retry.
            row.Reason = refusal; // only the reason changes
            await db.SaveChangesAsync(cancel);
            return false;
        }
        if (!await ApplyAsync(change, cancel)) return false;
        clock.Observe(Hlc.Parse(change.Hlc));
        db.Refused.Remove(row);
        await db.SaveChangesAsync(cancel);
        return true;
    }

    /// <summary>Devices named by a declined join request that no member holds now, unless their own request is not one of the declined.</summary>
    private HashSet<string> Removed(Household household)
    {
        var removed = new HashSet<string>(StringComparer.Ordinal);
        if (household.Declined is not { Count: > 0 } declined)
            return removed;
        var requests = folder.ReadJoinRequests().ToDictionary(r => r.DeviceId, StringComparer.Ordinal);
        // A declined device still listed as a member is not removed; one with a pending request is
        // removed only if that request itself was declined.
        foreach (var device in declined.Select(d => d.Device).Distinct(StringComparer.Ordinal))
            if (household.DeviceOf(device) is null
                && (!requests.TryGetValue(device, out var request) || declined.Any(d => d.Is(request))))
                removed.Add(device);
        return removed;
    }

    /// <returns>Why this change must wait or be refused; null when it may be judged and applied.</returns>
    private static string? Refusal(Household household, HashSet<string> removed, string device, long seq, Change? change)
    {
        if (change is null) return "unreadable";
        // The device folder and sequence are checked against what the record claims before
        // anything about its author, so a copied file cannot pass as another device's record.
        if (change.Device != device || change.Seq != seq)
            // One file, one record: a file that says it is something it is not is refused, never applied under a claim it did not make.
            return "not where its device would have written it";
        if (removed.Contains(device))
            return "device removed from the member list";
        if (household.DeviceOf(device) is not { } found)
            return WaitForMemberList;
        var (member, entry) = found;
        if (member.Id != change.Author)
            return "author is not the member the device belongs to";
        if (member.Role == MemberRole.Reader)
            return "author may only read";
        // The signature is checked before the entity and fields, so an unsigned record is refused
        // outright instead of waiting for a newer build.
        if (change.Signature is null || !DeviceKey.Verify(entry.PublicKey, change.SignedBytes(), change.Signature))
            return "signature does not match the device's key";
        if (!SyncEntities.All.TryGetValue(change.Entity, out _))
            return WaitForNewerBuild;
        var unknown = UnknownField(change);
        if (unknown is not null)
            return unknown;
        // Checked last, after signature and schema, since a key that is not an id can never become
        // valid.
        if (!Guid.TryParse(change.Key, out _))
            return "key is not an id";
        return null;
    }

    private static string? UnknownField(Change change)
        => change.Fields.Keys.Any(field => !SyncEntities.All[change.Entity].Fields.Contains(field)) ? WaitForNewerBuild : null;

    private async Task<bool> ApplyAsync(Change change, CancellationToken cancel)
    {
        // A tombstone wins over every later upsert and delete for the key, so the change counts as
        // applied and the frontier moves on.
        if (await db.Tombstones.FindAsync(new object[] { change.Entity, change.Key }, cancel) is not null)
            return true; // a deleted row stays deleted

        var entity = SyncEntities.All[change.Entity];
        var row = await entity.FindAsync(db, change.Key, cancel);

        if (change.Op == ChangeOp.Delete)
        {
            // A delete is final: the tombstone keeps any later change from bringing the row back.
            db.Tombstones.Add(new TombstoneRow { Entity = change.Entity, Key = change.Key, Hlc = change.Hlc });
            if (row is not null) entity.Remove(db, row);
            var conflicts = await db.Conflicts.Where(c => c.Entity == change.Entity && c.Key == change.Key).ToListAsync(cancel);
            db.Conflicts.RemoveRange(conflicts);
            // Conflicts added earlier in this pass are not yet in the database, so the unsaved
            // ones in the tracker are dropped as well.
            db.Conflicts.RemoveRange(db.Conflicts.Local.Where(c => c.Entity == change.Entity && c.Key == change.Key).ToList());
            return true;
        }

        // A row that does not exist is only created if the change carries the fields needed to
        // make one.
        if (row is null && !entity.Creates(change.Fields.Keys))
            // A partial edit can arrive before the row's add; it waits until the add has been applied.
            return false;

        var incoming = Hlc.Parse(change.Hlc);
        var winners = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (field, value) in change.Fields)
        {
            var clockRow = await db.FieldClocks.FindAsync(new object[] { change.Entity, change.Key, field }, cancel);
            // The same HLC already set this field, so replaying a record changes nothing and
            // records no conflict.
            if (clockRow?.Hlc == change.Hlc) continue;
            var stored = clockRow is null ? default(Hlc?) : Hlc.Parse(clockRow.Hlc);
            // The change was written on top of the stored clock, so it is a sequential rewrite,
            // not a concurrent one.
            var sequential = value.Base == clockRow?.Hlc;
            // Last write by hlc decides the field.
            var incomingWins = stored is null || incoming > stored;
            // A concurrent rewrite was seen: remember what lost, with its HLC and author.
            if (!sequential && stored is not null)
            {
                var was = row is null ? SyncEntities.Json<string?>(null) : await entity.GetAsync(db, row, field, cancel);
                // The loser is recorded: the stored value when the incoming change wins, otherwise
                // the incoming value with its own HLC and author.
                await RecordConflictAsync(change, field, incomingWins ? (was, clockRow!.Hlc, clockRow.Author) : (value.Value, change.Hlc, change.Author), cancel);
            }
            // A rewrite confirmed its base: the conflict recorded for that base goes with it.
            if (value.Base is not null) await ForgetConflictAsync(change, field, value.Base, cancel);
            if (!incomingWins) continue;
            winners[field] = value.Value;
            if (clockRow is null) db.FieldClocks.Add(new FieldClockRow { Entity = change.Entity, Key = change.Key, Field = field, Hlc = change.Hlc, Author = change.Author });
            else { clockRow.Hlc = change.Hlc; clockRow.Author = change.Author; }
        }
        // Every field lost or was already applied, yet the change counts as applied so the
        // frontier moves past it.
        if (winners.Count == 0) return true;

        if (row is null)
        {
            // Only the fields that won are written; if they alone cannot create the row, the
            // change waits even though the field clocks were already updated in the tracker.
            if (!entity.Creates(winners.Keys)) return false;
            await entity.CreateAsync(db, change.Key, winners, cancel);
        }
        else
        {
            foreach (var (field, value) in winners) await entity.SetAsync(db, row, field, value, cancel);
        }
        return true;
    }

    private async Task RecordConflictAsync(Change change, string field, (JsonElement Value, string LostHlc, string LostAuthor) lost, CancellationToken cancel)
    {
        // Tag by hlc: the same exact loss must not be recorded twice.
        if (await db.Conflicts.AnyAsync(c => c.Entity == change.Entity && c.Key == change.Key && c.Field == field && c.LostHlc == lost.LostHlc, cancel)) return;
        // A loss already added but not yet saved must not be added twice in the same pass.
        if (db.Conflicts.Local.Any(c => c.Entity == change.Entity && c.Key == change.Key && c.Field == field && c.LostHlc == lost.LostHlc)) return;
        db.Conflicts.Add(new ConflictRow { Entity = change.Entity, Key = change.Key, Field = field, LostJson = lost.Value.GetRawText(), LostHlc = lost.LostHlc, LostAuthor = lost.LostAuthor });
    }

    private async Task ForgetConflictAsync(Change change, string field, string supersededHlc, CancellationToken cancel)
    {
        var corrected = await db.Conflicts.Where(c => c.Entity == change.Entity && c.Key == change.Key && c.Field == field && c.LostHlc == supersededHlc).ToListAsync(cancel);
        db.Conflicts.RemoveRange(corrected);
        // Also drops conflicts for that base added earlier in this pass that are not saved yet.
        db.Conflicts.RemoveRange(db.Conflicts.Local.Where(c => c.Entity == change.Entity && c.Key == change.Key && c.Field == field && c.LostHlc == supersededHlc).ToList());
    }
}

/// <param name="Applied">Changes applied to Trail's own tables.</param>
/// <param name="Refused">Records set aside as refused: wrong place, wrong author, wrong signature, or a key that is not an id.</param>
/// <param name="Conflicts">Concurrent rewrites recorded, so the conflict viewer has something to show.</param>
/// <param name="Waiting">Records seen but not yet applied. A device's records apply in sequence order, so once one waits, every later record from that device waits too; the next pass tries them again.</param>
public sealed record SyncReport(int Applied, int Refused, int Conflicts, int Waiting)
{
    /// <summary>What the trust reported as rejected after considering the folder's member list this pass.</summary>
    public string? MemberListRejected { get; init; }
    public MemberListRefusal? MemberListRefusal { get; init; }
}
