using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// <summary>What each device puts in the household's folder so any other of its devices
/// can draw its copy home.
///
/// A copy is an answer to a question someone may not have asked yet. So it is never
/// mixed with the changes: <c>Seen</c> describes what the others have shown this
/// device, not the file ours has become.
///
/// What travels is a finished <c>VACUUM INTO</c> file, sealed with the space's key
/// when one is given.</summary>
public static class HouseholdCopy
{
    // --- leaving -----------------------------------------------------------------

    /// <summary>Writes this device's copy and its claim about it, and records the Seq the
    /// others have shown it, so the next change out stops resending what every other
    /// device already has.
    ///
    /// Returns the claim it signed. Writing the copy is <c>VACUUM INTO</c>, not a copy
    /// of the file: a copy of a WAL database in use is not a snapshot, it is a copy of
    /// a file, and can be torn.</summary>
    public static CopyManifest Offer(
        ChangeFolder folder,
        DeviceKey key,
        string database,
        DateTimeOffset now,
        (int KeyId, byte[] Key)? seal = null)
    {
        var file = folder.CopyFile(key.DeviceId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // Write beside the file, then move it: a copy another device can see half-made is
        // not an answer, it is damage, and it would travel as one.
        var partial = file + ".partial";
        // A leftover partial from an interrupted offer is removed first, because VACUUM INTO
        // refuses to write over an existing file.
        File.Delete(partial);

        // A plain connection, not EF Core: read-only and unpooled, so nothing is left
        // open on the source once the copy is written.
        using (var connection = new SqliteConnection(
            $"Data Source={database};Mode=ReadOnly;Pooling=False")) //csharp-verify:ignore cs-sensitive-log
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "VACUUM INTO $target";
            command.Parameters.AddWithValue("$target", partial);
            command.ExecuteNonQuery();
        }

        // The Seq map is read from the snapshot just written, not the live file, so the positions
        // published below match exactly what the copy carries even if changes land meanwhile.
        var seenAfter = ReadOf(partial);

        string? nonce = null;
        if (seal is { } withKey)
        {
            var (nonceBytes, sealedBytes) = SpaceCrypto.Seal(withKey.Key,
                File.ReadAllBytes(partial), Context(key.DeviceId, withKey.KeyId));
            File.WriteAllBytes(partial, sealedBytes);
            nonce = Convert.ToBase64String(nonceBytes);
        }

        // Measured after sealing, so hash and size describe the bytes that travel, which is what a
        // take compares against before opening.
        var (hash, size) = Measure(partial);
        File.Move(partial, file, overwrite: true);

        var manifest = new CopyManifest
        {
            Device = key.DeviceId,
            Taken = now.ToString("O", CultureInfo.InvariantCulture),
            Sha256 = hash,
            Size = size,
            Key = seal?.KeyId,
            Nonce = nonce
        };
        // The signature covers the manifest with every other field already set; any field added
        // after this line would not be signed.
        var signed = manifest with { Signature = key.Sign(manifest.SignedBytes()) };

        // Positions go out before the manifest, so a device that sees the new manifest can already
        // find the positions signed against the same hash.
        folder.WritePositions(ReadPositions.Signed(key, seenAfter, hash));
        folder.WriteCopyManifest(signed);
        return signed;
    }

    // --- arriving ----------------------------------------------------------------

    /// <summary>The newest copy in the folder this device can tell is its own household's.
    ///
    /// <b>Who signed it</b> is the household: the key of a member device that is not a
    /// reader is what proves it, not a name in a file.
    ///
    /// <b>Whether it arrived whole</b> is the size, and it is asked of the file *here*,
    /// because the folder's listing carries no size.</summary>
    public static OfferedCopy? Newest(ChangeFolder folder, Household household, string self) =>
        folder.ReadCopyManifests()
            .Where(m => m.Device != self)
            .Select(m => Believed(folder, household, m))
            .OfType<OfferedCopy>()
            .OrderByDescending(c => c.Taken)
            .FirstOrDefault();

    /// <summary>The copy a manifest describes, or null when its device is not a writing
    /// member of the household, its signature does not verify, or its date does not read.</summary>
    internal static OfferedCopy? Believed(
        ChangeFolder folder, Household household, CopyManifest manifest)
    {
        // The signing key is the household, not its name.
        var offered = household.RoleOf(manifest.Device);
        // A reader's manifest is treated like an unknown device's: both end with a null device and
        // the copy is not believed.
        var device = offered == null || offered == MemberRole.Reader
            ? null
            : household.DeviceOf(manifest.Device);
        if (device is not { } found ||
            manifest.Signature is not { } signature ||
            !DeviceKey.Verify(found.Item2.PublicKey, manifest.SignedBytes(), signature))
            return null;
        var entry = found.Item2;
        if (!DateTimeOffset.TryParse(manifest.Taken, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var taken))
            return null;

        var file = folder.CopyFile(manifest.Device);
        // An incomplete copy is still returned, flagged, so a caller can tell a copy that is
        // arriving from no copy at all.
        var complete = File.Exists(file) && new FileInfo(file).Length == manifest.Size;
        return new OfferedCopy(manifest.Device, entry.Name, taken, file,
            manifest.Sha256, manifest.Size, complete)
        {
            Key = manifest.Key,
            Nonce = manifest.Nonce
        };
    }

    /// <summary>Whether this device still wants a copy, gap or no gap.
    ///
    /// <c>HasGap</c> is a history check, and a device with nothing of a family has no
    /// history to be missing from — so without this it could not boot itself: a new
    /// device whose only way in is a copy would wait forever for the copy it came for.</summary>
    public static async Task<bool> NeedsCopyAsync(
        ChangeFolder folder, TrailDb db, string self,
        CancellationToken cancel = default)
    {
        var seen = await db.Seen.AsNoTracking()
            .ToDictionaryAsync(s => s.Device, s => s.Seq, StringComparer.Ordinal, cancel);

        var others = folder.Devices().Where(d => d != self).ToList();

        // Nothing has been seen of any other device yet.
        if (others.Count > 0 && others.All(d => seen.GetValueOrDefault(d) == 0))
            return true;

        // No other device has changes in the folder, but another has left a copy and this
        // device holds no records or notes of its own.
        var offered = others.Count == 0 &&
            folder.ReadCopyManifests().Any(m => m.Device != self);
        if (offered && !(await db.Records.AnyAsync(cancel) || await db.Notes.AnyAsync(cancel)))
            return true;

        // The Seq of a device never seen defaults to 0, so its whole history counts as what is
        // missing.
        return others.Any(d => folder.HasGap(d, seen.GetValueOrDefault(d)));
    }

    /// <summary>Whether a copy of this device's household is out there while this device
    /// has seen nothing and holds nothing.</summary>
    public static async Task<bool> WaitsForCopyAsync(
        ChangeFolder folder, Household household, TrailDb db, string self,
        CancellationToken cancel = default)
    {
        if (Newest(folder, household, self) is null) return false;
        // Any Seq above 0 means this device has already taken something from another, so it no
        // longer waits.
        if (await db.Seen.AnyAsync(s => s.Seq > 0, cancel)) return false;
        return !(await db.Records.AnyAsync(cancel) || await db.Notes.AnyAsync(cancel));
    }

    // --- taking ------------------------------------------------------------------

    /// <summary>Takes a copy in place, and returns the phone's own history as it was set
    /// aside — which only this device has, and which no other of its devices can bring
    /// back.
    ///
    /// <b>Re-verifies the copy as it now is, and clears the pools first.</b> Sealed copies
    /// are opened with the matching entry of <c>keys</c> and swapped in as plaintext.</summary>
    public static BackupFile? Take(
        OfferedCopy copy, string database, string backupFolder, DateTime now,
        IReadOnlyDictionary<int, byte[]>? keys = null)
    {
        // Copy then move, never move: the copy belongs to the device that left it, and an
        // interrupted take must leave the copy intact to retry.
        var work = database + ".joining";
        File.Copy(copy.File, work, overwrite: true);
        try
        {
            // The hash is checked on the local working file, not the shared one, so bytes that
            // change after this check cannot reach the swap.
            var (checkHash, checkSize) = Measure(work);
            if (checkSize != copy.Size || !string.Equals(checkHash, copy.Sha256, StringComparison.Ordinal))
                throw new BackupException($"The copy {copy.DeviceName} left is not the one it signed; it may still be arriving.");

            // Sealed copies are opened to a plaintext SQLite file before the checks, the
            // backup, and the swap — or they become a file no later open can read at all.
            if (copy.Key is { } keyId)
            {
                var key = keys?.GetValueOrDefault(keyId);
                if (key == null || copy.Nonce == null)
                    throw new BackupException($"The copy {copy.DeviceName} left is sealed with a key this device does not have yet.");

                // Open returns null when key, nonce or context do not match; the context ties the
                // seal to the device and key id from the manifest.
                var opened = SpaceCrypto.Open(key, Convert.FromBase64String(copy.Nonce),
                    File.ReadAllBytes(work), Context(copy.Device, keyId))
                    ?? throw new BackupException($"The copy {copy.DeviceName} left does not open with the space's key.");
                File.WriteAllBytes(work, opened);
            }

            // Checked after opening, so the swap only ever installs a readable plaintext database.
            Backups.Check(work);

            // Clear the pools before any database file is deleted or renamed, so no pooled
            // connection still holds the old file.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // A first-time device has no database, so there is nothing to set aside and null is
            // returned.
            BackupFile? setAside = File.Exists(database)
                ? Backups.Take(database, backupFolder, now)
                : null;

            // Stale -wal and -shm files of the old database would otherwise be replayed against
            // the new file on its next open.
            foreach (var tail in new[] { "-wal", "-shm" })
                File.Delete(database + tail);
            File.Move(work, database, overwrite: true);

            return setAside;
        }
        finally
        {
            // Runs after a successful move too, when the working file is already gone and deleting
            // it does nothing.
            File.Delete(work);
        }
    }

    // --- private -----------------------------------------------------------------

    private static Dictionary<string, long> ReadOf(string database)
    {
        var seen = new Dictionary<string, long>(StringComparer.Ordinal);
        using var connection = new SqliteConnection(
            $"Data Source={database};Mode=ReadOnly;Pooling=False"); //csharp-verify:ignore cs-sensitive-log
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Device, Seq FROM Seen";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            seen[reader.GetString(0)] = reader.GetInt64(1);
        return seen;
    }

    /// <summary>The transcript a sealed copy is bound to: the device it is from and the
    /// space's key. Not a file path — the copy has to open from wherever it is asked for.
    ///
    /// Culture-independent: it is bound under one run's locale and opened under
    /// another's.</summary>
    private static byte[] Context(string device, int keyId) =>
        System.Text.Encoding.UTF8.GetBytes($"trailapp copy v1|{device}|{keyId}");

    /// <summary>What the manifest signs and a take checks against, so the two ends
    /// cannot disagree about it.</summary>
    private static (string Hash, long Size) Measure(string file)
    {
        using var stream = File.OpenRead(file);
        // Hex is lowercase so both ends compare it with an ordinal comparison.
        return (Convert.ToHexStringLower(SHA256.HashData(stream)), stream.Length);
    }
}
