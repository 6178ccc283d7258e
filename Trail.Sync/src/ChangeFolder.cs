using System.Globalization;
using System.Text.Json;

namespace Trail.Sync;

/// <summary>A shared folder, as it looks to the code that moves changes between devices.</summary>
/// <remarks>
///   The folder holds text and nothing else: one file for the household, one per change made and one per
///   device saying where it read to. The files in <c>changes/</c> are never overwritten, so a
///   folder that syncs files rather than speaking to a server cannot manufacture a conflict.
///   Everything here is I/O against that folder; nothing in it knows the shape of the local store,
///   which is what makes it testable with a plain directory.
/// </remarks>
public sealed class ChangeFolder
{
    public ChangeFolder(string root)
    {
        Root = root;
    }

    public string Root { get; }

    string Changes => Path.Combine(Root, "changes");
    string MembersFile => Path.Combine(Root, "members.json");

    /// <summary>Writes the folder's copy of the household, or replaces it.</summary>
    /// <remarks>Always rename-into-name: a sync tool must never be handed a half-written file.</remarks>
    public void WriteHousehold(Household household)
    {
        Directory.CreateDirectory(Root);
        WriteAtomically(MembersFile, JsonSerializer.SerializeToUtf8Bytes(household, Change.Json));
    }

    public Household? ReadHousehold()
    {
        return File.Exists(MembersFile)
            ? JsonSerializer.Deserialize<Household>(File.ReadAllBytes(MembersFile), Change.Json)
            : null;
    }

    string Requests => Path.Combine(Root, "requests");

    // ============ Joining ============

    /// <summary>Leaves this device's join request in the folder, overwriting any of its own it left earlier.</summary>
    /// <remarks>
    ///   There is no server: only a shared folder. So a device that wants to join writes its public key
    ///   where a device that is already a member will look for it.
    /// </remarks>
    public void WriteJoinRequest(JoinRequest request)
    {
        Directory.CreateDirectory(Requests);
        WriteAtomically(Path.Combine(Requests, request.DeviceId + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(request, Change.Json));
    }

    /// <summary>Removes this device's join request from the folder.</summary>
    public void DeleteJoinRequest(string deviceId) => File.Delete(Path.Combine(Requests, deviceId + ".json"));

    /// <summary>The join requests in the folder, in file name order so every device sees them in the same order.</summary>
    public IReadOnlyList<JoinRequest> ReadJoinRequests()
    {
        if (!Directory.Exists(Requests)) return Array.Empty<JoinRequest>();
        var requests = new List<JoinRequest>();
        // Ordinal ordering keeps the order the same on every device, whatever its culture.
        foreach (string file in Directory.EnumerateFiles(Requests, "*.json").Order(StringComparer.Ordinal))
        {
            try
            {
                JoinRequest? request = JsonSerializer.Deserialize<JoinRequest>(File.ReadAllBytes(file), Change.Json);
                // The file name is the device id the request came in on. A file that says otherwise cannot
                // be anyone's.
                if (request != null && Path.GetFileNameWithoutExtension(file) == request.DeviceId)
                    requests.Add(request);
            }
            catch (JsonException) { }
        }
        return requests;
    }

    // ------------ Agreements ------------

    // Each device's published agreement key in its own file, so publishing one overwrites only this device's own.
    string Agreements => Path.Combine(Root, "agreement");

    /// <summary>Writes or replaces this device's published agreement, and only if it has changed.</summary>
    /// <remarks>
    ///   Skipping the identical write matters more than tidiness: it is what stops the file from being
    ///   rewritten on every call, each save costing the other devices a sync.
    /// </remarks>
    public void WriteAgreement(AgreementNotice notice)
    {
        // Records compare by value, so an identical notice skips the write entirely.
        if (ReadAgreement(notice.Device) is { } current && current == notice) return;
        Directory.CreateDirectory(Agreements);
        WriteAtomically(Path.Combine(Agreements, notice.Device + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(notice, Change.Json));
    }

    /// <summary>The agreement a named device currently publishes, or null if it has published none or it cannot be read.</summary>
    public AgreementNotice? ReadAgreement(string device)
    {
        string file = Path.Combine(Agreements, device + ".json");
        if (!File.Exists(file)) return null;
        try
        {
            var notice = JsonSerializer.Deserialize<AgreementNotice>(File.ReadAllBytes(file), Change.Json);
            // A notice whose Device disagrees with its file name is treated as absent rather than
            // accepted as another device's.
            return notice is not null && notice.Device == device ? notice : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Writes one change into the folder, exactly as the device that made it numbered it.</summary>
    public void Write(Change change)
    {
        string folder = Path.Combine(Changes, change.Device);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, FileName(change.Seq));
        // The check and the write are not atomic. Two writers racing on the same number can both
        // pass the check, and then the later move wins.
        if (File.Exists(file))
        {
            // A device numbers its own changes, so the only way to be here is that something asked us
            // to write one twice. Say so rather than silently keeping whichever arrived first.
            throw new InvalidOperationException($"{change.Device} already wrote change {change.Seq}.");
        }
        WriteAtomically(file, JsonSerializer.SerializeToUtf8Bytes(change, Change.Json));
    }

    /// <summary>The highest change number <paramref name="device"/> has written into this folder, or 0 if none.</summary>
    public long LastSeq(string device)
    {
        string folder = Path.Combine(Changes, device);
        // Names that fail to parse count as 0, and an empty folder yields 0 through
        // DefaultIfEmpty. The result is never below 0.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.json")
                .Select(file => long.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long seq) ? seq : 0)
                .DefaultIfEmpty()
                .Max()
            : 0;
    }

    /// <summary>The path of the folder's copy of <paramref name="device"/>'s database, whether or not it exists yet.</summary>
    public string CopyFile(string device) => Path.Combine(Changes, device + ".copy.db");

    string CopyManifestFile(string device) => Path.Combine(Changes, device + ".copy.json");

    /// <summary>Leaves the means for a joining device to catch up: a copy of the database and where it stands.</summary>
    public void WriteCopyManifest(CopyManifest manifest)
    {
        Directory.CreateDirectory(Changes);
        WriteAtomically(CopyManifestFile(manifest.Device),
            JsonSerializer.SerializeToUtf8Bytes(manifest, Change.Json));
    }

    /// <summary>Every catch-up copy manifest in the folder, in file name order.</summary>
    public IReadOnlyList<CopyManifest> ReadCopyManifests()
    {
        if (!Directory.Exists(Changes)) return Array.Empty<CopyManifest>();
        var result = new List<CopyManifest>();
        foreach (string file in Directory.EnumerateFiles(Changes, "*.copy.json").Order(StringComparer.Ordinal))
        {
            try
            {
                CopyManifest? manifest = JsonSerializer.Deserialize<CopyManifest>(File.ReadAllBytes(file), Change.Json);
                // The manifest must name the device its file is named for, which is the same rule
                // the join requests follow.
                if (manifest is not null && Path.GetFileName(file) == manifest.Device + ".copy.json")
                    result.Add(manifest);
            }
            catch (JsonException) { }
        }
        return result;
    }

    /// <summary>What <paramref name="device"/> has read so far, or null if it has never said.</summary>
    public ReadPositions? PositionsOf(string device, bool copy = false)
    {
        // Copy positions and ordinary positions live in separate files. Whether a Sha256 is
        // present decides which kind a file is.
        string file = ReadPositionsFile(device, copy);
        if (!File.Exists(file)) return null;
        try
        {
            ReadPositions? positions = JsonSerializer.Deserialize<ReadPositions>(File.ReadAllBytes(file), Change.Json);
            // The file's contents must agree with its name about whose it is and what kind it is.
            return positions is not null && positions.Device == device && (positions.Sha256 is not null) == copy
                ? positions
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Replaces a device's position; the file is the device's own, so the replacement is the only writer.</summary>
    public void WritePositions(ReadPositions positions)
    {
        Directory.CreateDirectory(Changes);
        // The Sha256 decides the file here too, so writing and reading agree on which file a set
        // of positions belongs to.
        WriteAtomically(ReadPositionsFile(positions.Device, positions.Sha256 is not null),
            JsonSerializer.SerializeToUtf8Bytes(positions, Change.Json));
    }

    string ReadPositionsFile(string device, bool copy)
        => Path.Combine(Changes, copy ? device + ".copy.read.json" : device + ".read.json");

    /// <summary>The change numbers from <paramref name="device"/> that are actually sitting in the folder, in order.</summary>
    /// <remarks>
    ///   Cloud folders download files more or less one at a time, so the set may change between readings.
    /// </remarks>
    public IReadOnlyList<long> Present(string device)
    {
        string folder = Path.Combine(Changes, device);
        if (!Directory.Exists(folder)) return Array.Empty<long>();
        var numbers = new List<long>();
        numbers.AddRange(Directory.EnumerateFiles(folder, "*.json")
            .Select(file => long.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None,
                CultureInfo.InvariantCulture, out long seq) ? seq : 0)
            .Where(seq => seq > 0)
            .Order());
        return numbers;
    }

    /// <summary>One change by number, or null if the folder does not have it or it cannot be read.</summary>
    public Change? ReadOne(string device, long seq)
    {
        string file = Path.Combine(Changes, device, FileName(seq));
        if (!File.Exists(file)) return null;
        try { return JsonSerializer.Deserialize<Change>(File.ReadAllBytes(file), Change.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Removes one change file of <paramref name="device"/> from the folder.</summary>
    public void DeleteChange(string device, long seq) => File.Delete(Path.Combine(Changes, device, FileName(seq)));

    /// <summary>
    ///   True if the change after <paramref name="after"/> from <paramref name="device"/> is missing from the
    ///   folder, and not merely waiting to be downloaded, while a later one is there.
    /// </summary>
    public bool HasGap(string device, long after)
    {
        string folder = Path.Combine(Changes, device);
        if (!Directory.Exists(folder)) return false;
        // A change held back by the cloud folder shows itself as ".00000000000N.json.icloud" until the file
        // has actually been downloaded, so waiting it out is recognisable.
        string next = FileName(after + 1);
        // Either the next file or its placeholder counts as on its way, so this reports no gap
        // while a download is pending.
        if (File.Exists(Path.Combine(folder, next)) || File.Exists(Path.Combine(folder, "." + next + ".icloud")))
            return false;
        // This is a gap only when something later has arrived. With nothing after 'after', the
        // folder is simply not ahead of us.
        return LastSeq(device) > after;
    }

    /// <summary>Every device that has written into this folder, which is anyone this device may need to read at all.</summary>
    public IEnumerable<string> Devices()
    {
        return Directory.Exists(Changes)
            ? Directory.EnumerateDirectories(Changes).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)
            : Array.Empty<string>();
    }

    /// <summary>
    ///   Reads everything <paramref name="device"/> wrote past <paramref name="after"/>, in order, stopping
    ///   at the first that is not there yet. Yields null for one that is there but cannot be read: skipping
    ///   it and everything after would be worse than stopping.
    /// </summary>
    public IEnumerable<(long Seq, Change? Change)> Read(string device, long after = 0)
    {
        string folder = Path.Combine(Changes, device);
        if (!Directory.Exists(folder)) yield break;

        // Ask the directory once rather than stat-ing every number since the last one read.
        HashSet<long> present = Directory.EnumerateFiles(folder, "*.json")
            .Select(file => long.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None,
                CultureInfo.InvariantCulture, out long seq) ? seq : -1)
            .Where(seq => seq > after)
            .ToHashSet();

        // The loop stops at the first number that is absent, so a missing change holds back every
        // later one. Reading past a hole would apply changes out of the order their device made
        // them in.
        for (long seq = after + 1; present.Contains(seq); seq++)
        {
            Change? change;
            try
            {
                change = JsonSerializer.Deserialize<Change>(
                    File.ReadAllBytes(Path.Combine(folder, FileName(seq))), Change.Json);
            }
            catch (JsonException) { change = null; }

            // A change that is present but unreadable is still yielded with its number. The caller
            // can then tell "not here yet" apart from "here but broken".
            yield return (seq, change);
        }
    }

    /// <summary>
    ///   Where the changes with <paramref name="ids"/> sit in this folder among <paramref name="device"/>'s
    ///   numbers up to <paramref name="upTo"/>, newest first, stopping once all of them are found.
    /// </summary>
    public IEnumerable<(long Seq, Change Change)> Find(string device, long upTo, IReadOnlySet<Guid> ids)
    {
        string folder = Path.Combine(Changes, device);
        // An empty set of ids would otherwise read every file and find nothing.
        if (ids.Count == 0 || !Directory.Exists(folder)) yield break;

        // Newest first, so a recent change is found after reading few files.
        IOrderedEnumerable<long> present = Directory.EnumerateFiles(folder, "*.json")
            .Select(file => long.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None,
                CultureInfo.InvariantCulture, out long seq) ? seq : -1)
            .Where(seq => seq > 0 && seq <= upTo)
            .OrderDescending();

        int left = ids.Count;
        foreach (long seq in present)
        {
            Change? change;
            try
            {
                change = JsonSerializer.Deserialize<Change>(
                    File.ReadAllBytes(Path.Combine(folder, FileName(seq))), Change.Json);
            }
            catch (Exception e) when (e is JsonException or IOException) { continue; }
            if (change is null || !ids.Contains(change.Id)) continue;
            yield return (seq, change);
            // Each id is expected once, so the search ends when the count of wanted ids reaches
            // zero. A repeated id would use up the count early.
            if (--left == 0) break;
        }
    }

    /// <summary>
    /// Twelve zero-padded digits make file name order match numeric order, so 9 becomes
    /// "000000000009.json" and sorts before "000000000010.json". Numbers wider than twelve digits
    /// still parse back, but no longer sort by name.
    /// </summary>
    static string FileName(long seq) => seq.ToString("D12", CultureInfo.InvariantCulture) + ".json";

    /// <summary>
    /// The temporary name is unique per call, so two writers to the same target never share a temp
    /// file. Each move replaces the target whole, and the last one to land wins.
    /// </summary>
    static void WriteAtomically(string file, byte[] bytes)
    {
        string temp = $"{file}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, bytes);
        // The file appears under its real name only after it is fully written. A reader or sync
        // tool therefore sees either the old contents or the new, never a partial file.
        File.Move(temp, file, overwrite: true);
    }
}
