namespace Trail.Sync;

/// Change files are deleted after every applier has passed over them.
///
/// The watermark is the minimum of read positions that are SIGNED by the
/// devices that wrote them. A change that can be deleted while some other device
/// still lacks it would leave that device unable to ever converge, so the
/// floor is read positions first, and only then the calendar.
public static class ChangeCompaction
{
    /// The last 30 days have their changes kept even after every device has
    /// passed them.
    public const int KeptDays = 30;

    /// Record what this device has applied. The frontier is rewritten unless
    /// the one already published is signed by this device and identical.
    public static void Publish(
        ChangeFolder folder, DeviceKey key, IReadOnlyDictionary<string, long> read)
    {
        var next = ReadPositions.Signed(key, read);
        // Read without the readable flag: only this device's own published frontier is compared
        // here.
        var there = folder.PositionsOf(key.DeviceId, copy: false);
        // Rewrite only when the stored frontier differs or fails to verify under our own key. A
        // stale or foreign-signed file gets replaced.
        if (there is { Signature: { } sig }
            && DeviceKey.Verify(key.PublicKey, there.SignedBytes(), sig)
            && there.Read.Count == next.Read.Count
            && next.Read.All(r => there.Read.GetValueOrDefault(r.Key) == r.Value))
            return;

        // Skipping identical writes keeps the file's contents stable when nothing has been read
        // since the last publish.
        folder.WritePositions(next);
    }

    /// The furthest point up to which this device's own changes are known to
    /// be applied everywhere in the household - and therefore deletable.
    /// Zero until every other writer's frontier exists and is signed. Believed
    /// household copies count too: their frontier must match the manifest's
    /// hash and be signed.
    public static long Floor(ChangeFolder folder, Household household, string self)
    {
        // MaxValue means no reader has been seen yet; the return at the end turns it back into 0 so
        // no deletion happens.
        long floor = long.MaxValue;
        foreach (var other in household.Members.SelectMany(m => m.Devices)
                     .Select(d => d.Id).Where(d => d != self))
        {
            var positions = folder.PositionsOf(other, copy: false);
            // A missing frontier, one carrying a copy hash, or one not signed by that device
            // blocks everything (returns 0). One unreadable device must not let changes it lacks
            // be deleted.
            if (positions is not { Sha256: null } || !positions.SignedBy(household))
                return 0;
            // A device that has never read this writer counts as 0, which pins the floor at 0.
            floor = Math.Min(floor, positions.Read.GetValueOrDefault(self));
        }

        foreach (var manifest in folder.ReadCopyManifests())
        {
            // Manifests for copies that are not believed are ignored and do not lower the floor.
            if (HouseholdCopy.Believed(folder, household, manifest) is null)
                continue;

            var copy = folder.PositionsOf(manifest.Device, copy: true);
            if (copy is not { } frontier
                || frontier.Sha256 != manifest.Sha256
                || !frontier.SignedBy(household))
                return 0;
            floor = Math.Min(floor, frontier.Read.GetValueOrDefault(self));
        }
        // With no other devices and no believed copies the floor stays 0, so a lone device never
        // prunes.
        return floor == long.MaxValue ? 0 : floor;
    }

    /// Delete this device's own changes, oldest first, that are at or below
    /// the signed remote floor, the local applied cursor and the seq before
    /// the newest one, and whose HLC wall is before the 30-day cutoff. Stops
    /// at the first change that does not qualify.
    public static int Prune(
        ChangeFolder folder, Household household, string self,
        long applied, DateTimeOffset now)
    {
        long last = folder.LastSeq(self);
        // The newest own change is never pruned.
        long upTo = Math.Min(Math.Min(Floor(folder, household, self), applied), last - 1);
        // Covers a floor of 0, nothing applied yet, or at most one own change. Example: last=1
        // gives upTo=0.
        if (upTo <= 0) return 0;
        long cutoffMs = now.AddDays(-KeptDays).ToUnixTimeMilliseconds();

        int removed = 0;
        // Stopping at the first change that fails keeps deletions a contiguous prefix. A later,
        // older-walled change does not get removed past a newer kept one.
        foreach (long seq in folder.Present(self).Where(seq => seq <= upTo))
        {
            var change = folder.ReadOne(self, seq);
            if (change == null) break;
            long? wall = Wall(change);
            // A stamp that cannot be parsed stops the sweep rather than being deleted blind.
            if (wall is null || wall.Value >= cutoffMs) break;
            folder.DeleteChange(self, seq);
            removed++;
        }
        return removed;
    }

    // Tolerant: a hand-built or future-format stamp must not take the whole
    // prune sweep down with it.
    static long? Wall(Change change)
    {
        // Only the parse failures listed are absorbed; other exceptions still propagate.
        try { return Hlc.Parse(change.Hlc).Wall; }
        catch (Exception e) when (e is FormatException or ArgumentException
                                      or IndexOutOfRangeException or OverflowException)
        { return null; }
    }
}
