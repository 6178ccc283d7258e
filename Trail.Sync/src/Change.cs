using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Trail.Sync;

/// <summary>
/// One field-level edit to one entity: the unit that moves between devices.
///
/// Every change carries a full HLC stamp. Operations do not commute on their
/// own (set(a, 5) and delete(a) at the same time depend on which arrives
/// first), so changes are ordered by stamp - the same total order on every
/// device is what makes replicas converge.
///
/// Fields is keyed by property name. The base rides per field (FieldValue)
/// so an edit made against a different history shows up as a base mismatch.
///
/// Keys are strings always. The source has both string and number primary
/// keys, and a change record is device-agnostic about which it described.
/// </summary>

/// The value one field moved to, plus the value its edit started from.
///
/// Base is the value the change was authored against. Two edits to the same
/// field with different bases were made against different histories, and
/// Base != Value is what makes such conflicts visible after the fact.
public record FieldValue(JsonElement Value, string? Base);

public record Change
{
    /// Fields is ordinal so the signed bytes are the same on every device.
    public Change() =>
        Fields = new SortedDictionary<string, FieldValue>(StringComparer.Ordinal);

    /// <summary>
    /// Copy constructor used by 'with' expressions: it copies each member, so the copy and the
    /// original share the same Fields dictionary instead of each holding its own.
    /// </summary>
    [SetsRequiredMembers]
    protected Change(Change original)
    {
        Id = original.Id;
        Device = original.Device;
        Author = original.Author;
        Seq = original.Seq;
        Hlc = original.Hlc;
        Entity = original.Entity;
        Key = original.Key;
        Op = original.Op;
        Fields = original.Fields;
        Sealed = original.Sealed;
        Signature = original.Signature;
    }
    /// <summary>
    /// Indented form for files people read; it is never what gets signed, because whitespace would
    /// change the signed bytes.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// Compact and unindented: this exact byte sequence is what gets sealed
    /// and signed, so two devices must produce the same bytes.
    internal static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public required Guid Id { get; init; }
    public required string Device { get; init; }

    /// The member who made the edit. Device identity says which machine let
    /// us check the signature; author identity says whose edit it is.
    public required string Author { get; init; }

    /// Per-device strictly increasing. (device, seq) names a change on disk,
    /// so it must be monotonic. The HLC carries causality; seq is only the
    /// file name.
    public required long Seq { get; init; }
    /// <summary>
    /// Ordering across devices goes by this stamp, not by Seq, which only counts within one device.
    /// </summary>
    public required string Hlc { get; init; }

    public required string Entity { get; init; }
    public required string Key { get; init; }

    public required ChangeOp Op { get; init; }

    /// <summary>
    /// Not required, because the constructor always supplies an empty ordinal dictionary; one read
    /// back from a file is made ordinal again, so its signed bytes are the ones that were signed.
    /// </summary>
    public SortedDictionary<string, FieldValue> Fields { get; init => field = value.Comparer == StringComparer.Ordinal ? value : new(value, StringComparer.Ordinal); }

    /// Sealed envelope of the change, or null when there is none.
    public Sealed? Sealed { get; init; }

    /// Signature over the canonical serialization of this change with
    /// Signature=null. Null for unsigned changes - the receiving side decides
    /// what that is worth.
    public string? Signature { get; init; }

    /// What was signed: UTF-8 JSON of the record with Signature cleared,
    /// written with the canonical options.
    internal byte[] SignedBytes() =>
        JsonSerializer.SerializeToUtf8Bytes(this with
        {
            Signature = null
        }, Canonical);
}

/// A device read-position frontier published on the signed change plane.
///
/// Read frontiers are not commands and must not ride inside the command
/// signature, so this is a separate, separately signed record.
public sealed record ReadPositions
{
    public required string Device { get; init; }
    /// When set: the SHA-256 the household-copy manifest lists for these
    /// read positions.
    public string? Sha256 { get; init; }

    /// Per writing device, how far this device has read - inclusive.
    public required IReadOnlyDictionary<string, long> Read { get; init; }

    public string? Signature { get; init; }

    /// <summary>
    /// Read is re-sorted ordinally before serializing, so any dictionary a reader passes in yields
    /// the same bytes for the same positions and the signature still verifies.
    /// </summary>
    internal byte[] SignedBytes() =>
        JsonSerializer.SerializeToUtf8Bytes(this with
        {
            Signature = null,
            Read = new SortedDictionary<string, long>(
                Read.ToDictionary(), StringComparer.Ordinal),
        }, Change.Canonical);

    internal static ReadPositions Signed(DeviceKey key, IReadOnlyDictionary<string, long> read, string? sha256 = null)
    {
        // Zero or negative positions are dropped, which means reading nothing. Treating a missing
        // writer as 0 keeps {a:0} and {} as the same signed record.
        var positions = new ReadPositions
        {
            Device = key.DeviceId,
            Sha256 = sha256,
            Read = new SortedDictionary<string, long>(
                read.Where(r => r.Value > 0).ToDictionary(), StringComparer.Ordinal),
        };
        // Signs with Signature still null, which matches what SignedBytes later rebuilds for
        // verification.
        return positions with { Signature = key.Sign(positions.SignedBytes()) };
    }

    /// True when the signature verifies under the key the household holds
    /// for this device.
    internal bool SignedBy(Household household) =>
        household.DeviceOf(Device) is { } member && Signature != null
        && DeviceKey.Verify(member.Item2.PublicKey, SignedBytes(), Signature);
}
