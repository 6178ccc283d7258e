namespace Trail.Sync;

/// <summary>
/// The member list this device believes, and what it said about the last list it was shown.
/// A list read from the folder replaces it only when it is newer and signed by a device that the
/// believed list holds as an owner's, so a folder cannot hand a device a household of its own making.
/// </summary>
public sealed class HouseholdTrust(Household trusted)
{
    /// <summary>The list believed now; its version is the member list version.</summary>
    public Household Trusted { get; private set; } = trusted;

    /// <summary>Why the last list considered was not believed, or null.</summary>
    public MemberListRefusal? Refusal { get; private set; }

    /// <summary>The same, in words for people, or null.</summary>
    public string? Rejected => Refusal switch
    {
        MemberListRefusal.SameVersion => $"another list under version {Trusted.Version}",
        MemberListRefusal.NotSignedByOwner => "not signed by an owner's device",
        MemberListRefusal.NoOwner => "no device would be left as an owner",
        _ => null,
    };

    /// <summary>
    /// Trust in a household read from a folder, when it is signed by an owner's device whose
    /// fingerprint is <paramref name="ownerFingerprint"/>; null otherwise.
    /// </summary>
    public static HouseholdTrust? Pin(Household household, string ownerFingerprint)
    {
        // The signer's key is taken from the list itself, and it is the fingerprint read out that
        // vouches for that key.
        if (household.DeviceOf(household.SignedBy) is not { } signer
            || DeviceKey.FingerprintOf(signer.device.PublicKey) != DeviceKey.NormaliseFingerprint(ownerFingerprint)
            || !household.IsSignedByOwnerDeviceOf(household))
            return null;
        return new HouseholdTrust(household);
    }

    /// <summary>
    /// Takes <paramref name="candidate"/> when it is newer than the list believed and signed by one of
    /// its owner devices; true when it was taken. An older list, or the same one, changes nothing.
    /// </summary>
    public bool Consider(Household? candidate)
    {
        Refusal = null;
        if (candidate is null || candidate.Version < Trusted.Version) return false;
        if (candidate.Version == Trusted.Version)
        {
            if (candidate.Signature != Trusted.Signature) Refusal = MemberListRefusal.SameVersion;
            return false;
        }
        if (!candidate.IsSignedByOwnerDeviceOf(Trusted)) Refusal = MemberListRefusal.NotSignedByOwner;
        else if (!candidate.HasOwnerDevice) Refusal = MemberListRefusal.NoOwner;
        else Trusted = candidate;
        return Refusal is null;
    }
}
