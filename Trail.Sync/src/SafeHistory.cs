/*
 * Rebuilds the history and current state of notes from change logs kept in a shared folder. Read
 * gathers every device's changes, keeps only those whose placement, entity family, author and
 * signature check out against the household, unseals sealed ones with a matching key, and sorts
 * them by HLC. Versions, Current and Records then replay those changes per record in HLC order:
 * each field keeps the value with the greatest HLC, and replay stops at the first delete. Field
 * values are opened through SafeSeal only when read out. The records at the end describe the
 * wrapped keys of an encrypted space.
 */
using System.Text.Json;
using Trail.Engine;
namespace Trail.Sync;
public sealed record SafeVersion(string Hlc, string Device, string Author, bool Deleted, SafeNote Note)
{
    public string Title => Note.Title;
    public string Text => Note.Text;
}
public static class SafeHistory
{
    public static IReadOnlyList<Change> Read(ChangeFolder folder, Household household, IReadOnlyDictionary<int, byte[]> keys)
        => Read(folder, household, keys, new HashSet<string>(StringComparer.Ordinal) { "safe" });
    public static IReadOnlyList<Change> Read(ChangeFolder folder, Household household, IReadOnlyDictionary<int, byte[]> keys, IReadOnlySet<string> families)
    {
        var everything = new List<Change>();
        foreach (var device in folder.Devices())
            foreach (var (seq, change) in folder.Read(device))
            {
                // A change is skipped when its recorded device or sequence number disagrees with
                // the log position it was read from, or when its entity is not among the requested
                // families.
                if (change is null || change.Device != device || change.Seq != seq || !families.Contains(change.Entity)) continue;
                var owner = household.DeviceOf(device);
                if (owner is null) continue;
                var (member, entry) = owner.Value;
                // The author must be the member who owns the device, and the signature over
                // SignedBytes must verify with that device entry's public key.
                if (member.Id != change.Author || change.Signature is null || !DeviceKey.Verify(entry.PublicKey, change.SignedBytes(), change.Signature)) continue;
                if (change.Sealed is not null)
                {
                    // A sealed change is dropped when its key id is missing from keys or when
                    // opening fails; it is never kept in sealed form.
                    if (keys.TryGetValue(change.Sealed.Key, out var key) && SpaceCrypto.OpenChange(change, key) is { } opened)
                        everything.Add(opened);
                }
                else everything.Add(change);
            }
        // HLCs are compared as ordinal strings, and OrderBy is stable, so equal HLCs keep the
        // order in which devices were read.
        return [.. everything.OrderBy(c => c.Hlc, StringComparer.Ordinal)];
    }
    public static IReadOnlyList<SafeVersion> Versions(IEnumerable<Change> changes, Guid uid, IReadOnlyDictionary<int, byte[]> keys)
    {
        var mine = $"{uid}";
        var values = new Dictionary<string, (string hlc, string? value)>(StringComparer.Ordinal);
        var versions = new List<SafeVersion>();
        foreach (var c in changes.Where(c => c.Key == mine).OrderBy(c => c.Hlc, StringComparer.Ordinal))
        {
            // A delete adds one last version holding the fields as they stood before it, with
            // Deleted set, and ends the replay so later changes to this uid are ignored.
            if (c.Op == ChangeOp.Delete) { versions.Add(new(c.Hlc, c.Device, c.Author, true, Note(values, uid, keys))); break; }
            foreach (var (field, value) in c.Fields)
            {
                // Only a strictly greater HLC replaces a stored field, so the first value seen
                // wins a tie. Non-string JSON values are stored as null.
                if (!values.TryGetValue(field, out var old) || string.CompareOrdinal(c.Hlc, old.hlc) > 0)
                    values[field] = (c.Hlc, value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : null);
            }
            versions.Add(new(c.Hlc, c.Device, c.Author, false, Note(values, uid, keys)));
        }
        return versions;
    }
    public static IReadOnlyList<SafeNote> Current(IEnumerable<Change> changes, IReadOnlyDictionary<int, byte[]> keys)
    {
        List<SafeNote> visible = [];
        // Changes are grouped by Key alone, and keys that do not parse as a Guid are skipped.
        foreach (var record in changes.GroupBy(c => c.Key))
            if (Guid.TryParse(record.Key, out var uid))
            {
                var versions = Versions(record, uid, keys);

                // The last version decides whether the note is visible, so a record whose final
                // change is a delete is left out.
                if (versions is {Count: >=1} vs)
                {
                    var current = vs[vs.Count - 1];
                    if (!current.Deleted) visible.Add(current.Note);
                }
            }

        // Titles are compared case-insensitively under the current culture.
        return [.. visible.OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase)];
    }
    public static IReadOnlyList<(string entity, Guid uid, IReadOnlyDictionary<string, string> fields)> Records(IEnumerable<Change> changes, IReadOnlyDictionary<int, byte[]> keys)
    {
        var rows = new List<(string, Guid, IReadOnlyDictionary<string, string>)>();
        foreach (var r in changes.GroupBy(c => (c.Entity, c.Key)))
        {
            if (!Guid.TryParse(r.Key.Key, out var uid)) continue;
            var values = new Dictionary<string, (string hlc, string? value)>(StringComparer.Ordinal);
            var deleted = false;
            foreach (var c in r.OrderBy(c => c.Hlc, StringComparer.Ordinal))
            {
                if (c.Op == ChangeOp.Delete) { deleted = true; break; }
                foreach (var (field, value) in c.Fields)
                    if (!values.TryGetValue(field, out var old) || string.CompareOrdinal(c.Hlc, old.hlc) > 0)
                        values[field] = (c.Hlc, value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : null);
            }
            if (deleted) continue;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // A field whose value SafeSeal cannot open becomes an empty string.
            foreach (var (field, (_, value)) in values) fields[field] = SafeSeal.Open(keys, uid, field, value) ?? "";
            rows.Add((r.Key.Entity, uid, fields));
        }
        return rows;
    }
    private static SafeNote Note(Dictionary<string, (string hlc, string? value)> fields, Guid uid, IReadOnlyDictionary<int, byte[]> keys)
        => SafeNote.From(uid, field => Field(fields, field, uid, keys));
    private static string Field(Dictionary<string, (string hlc, string? value)> fields, string field, Guid uid, IReadOnlyDictionary<int, byte[]> keys)
        => fields.TryGetValue(field, out var f) ? SafeSeal.Open(keys, uid, field, f.value) ?? "" : "";
}
public sealed record WrappedKey(string Ephemeral, string Nonce, string Data);
public sealed record SpaceKey(int Id, IReadOnlyDictionary<string, WrappedKey> For);
public sealed record SpaceEncryption(bool On, int Current, IReadOnlyList<SpaceKey> Keys)
{
    /// <summary>
    /// Returns null when no key in Keys has this id.
    /// </summary>
    public SpaceKey? Find(int id) => Keys.FirstOrDefault(k => k.Id == id);
    public SpaceRecovery? Recovery { get; init; }
}
public sealed record SpaceRecovery(string PublicKey, string Salt, string Nonce, string Data);
