using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Trail.Sync;

/// <summary>
/// A device, and its role within the device's member. The device's effective role is the
/// lower of the member's role and its own — an owner's laptop may still be a reader.
/// </summary>
public record DeviceEntry(string Id, string Name, string PublicKey, MemberRole? Role = null);

/// <summary>
/// A member — one human's trust unit, holding that person's devices.
/// Its role is the trust placed in it; it is not a device and holds no key of its own.
/// </summary>
public record Member(string Id, string Name, MemberRole Role, IReadOnlyList<DeviceEntry> Devices);

/// <summary>
/// A declined join request, kept so that it is not asked about anew at every meeting.
/// Matched by device, fingerprint and request time, so the same device asking again with
/// a different key is asking about something new.
/// </summary>
public record DeclinedRequest(string Device, string Fingerprint, string RequestedAt)
{
    /// <summary>Whether this record is of that request.</summary>
    public bool Is(JoinRequest request) =>
        request.DeviceId == Device
        && request.Fingerprint == Fingerprint
        && request.RequestedAt == RequestedAt;
}

/// <summary>
/// The signed, versioned membership list, with the Space's encryption settings and the
/// join requests it has declined. It is trusted when signed by a device that the
/// trusting list records as an owner device.
/// </summary>
public record Household
{
    public required int Version { get; init; }
    public required IReadOnlyList<Member> Members { get; init; }
    public required string SignedBy { get; init; }   // device id
    public SpaceEncryption? Encryption { get; init; }
    public IReadOnlyList<DeclinedRequest>? Declined { get; init; }
    public string? Signature { get; init; }

    public Member? Find(string memberId) => Members.FirstOrDefault(member => member.Id == memberId);

    public (Member member, DeviceEntry device)? DeviceOf(string deviceId)
    {
        foreach (var member in Members)
            foreach (var device in member.Devices)
                if (device.Id == deviceId) return (member, device);
        return null;
    }

    /// <summary>The effective role of a device: its member's role, lowered by its own.</summary>
    public MemberRole? RoleOf(string deviceId)
    {
        if (DeviceOf(deviceId) is not var (member, device)) return null;
        return Lower(member.Role, device.Role);
    }

    /// <summary>
    /// A larger enum value counts as the lower role here, so a device's own role can only narrow
    /// its member's role and never raise it. A null device role leaves the member role unchanged.
    /// </summary>
    public static MemberRole Lower(MemberRole member, MemberRole? device) =>
        device is { } own && own > member ? own : member;

    public bool HasOwnerDevice => Members.Any(member =>
        member.Devices.Any(device => Lower(member.Role, device.Role) == MemberRole.Owner));

    /// <summary>
    /// The signature is cleared before encoding, so signing and verifying use the same bytes no
    /// matter what Signature holds.
    /// </summary>
    internal byte[] SignedBytes() => JsonSerializer.SerializeToUtf8Bytes(this with { Signature = null }, Change.Canonical);

    /// <summary>
    /// This list encoded as it may have been signed on another platform: the same document
    /// written with LF and with CRLF line endings.
    /// </summary>
    private IEnumerable<byte[]> EarlierSignedBytes()
    {
        // These use the general Json options with an explicit newline, not the Canonical options,
        // so a list whose signature covered indented output from either platform still verifies.
        foreach (var newLine in new[] { "\n", "\r\n" })
            yield return JsonSerializer.SerializeToUtf8Bytes(
                this with { Signature = null },
                new JsonSerializerOptions(Change.Json) { NewLine = newLine });
    }

    /// <summary>Creates a list signed by the given device key.</summary>
    public static Household Sign(int version, IReadOnlyList<Member> members, DeviceKey signer,
        SpaceEncryption? encryption = null, IReadOnlyList<DeclinedRequest>? declined = null)
    {
        var list = new Household { Version = version, Members = members, SignedBy = signer.DeviceId,
            Encryption = encryption,
            Declined = declined is { Count: > 0 } ? declined : null };
        return list with { Signature = signer.Sign(list.SignedBytes()) };
    }

    /// <summary>
    /// Whether this list is validly signed by an owner device, trusted by <paramref name="trustedBy"/>.
    /// The key it is checked against is the signer's <i>as that list recorded it</i>.
    /// </summary>
    public bool IsSignedByOwnerDeviceOf(Household trustedBy)
    {
        if (Signature is null) return false;
        // The signer has to be an owner by effective role in the trusting list, so an owner's
        // device that is limited to a lower role cannot sign.
        if (trustedBy.RoleOf(SignedBy) != MemberRole.Owner) return false;
        // The key comes from the trusting list and not from this one, so a list cannot supply its
        // own signer key.
        if (trustedBy.DeviceOf(SignedBy) is not var (_, device)) return false;
        // The canonical bytes this build writes, and then the line-ending variants,
        // for a list signed on another platform.
        return DeviceKey.Verify(device.PublicKey, SignedBytes(), Signature)
            || EarlierSignedBytes().Any(bytes => DeviceKey.Verify(device.PublicKey, bytes, Signature));
    }
}
