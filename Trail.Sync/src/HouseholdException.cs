namespace Trail.Sync;

/// <summary>A failed household ceremony, carrying what happened so a screen can decide
/// what to say about it — rather than parsing the sentence.</summary>
public sealed class HouseholdException(
    HouseholdError error, string message, Exception? inner = null)
    : InvalidOperationException(message, inner)
{
    /// <summary>
    /// Screens branch on this value; the message is for people and can change wording freely.
    /// </summary>
    public HouseholdError Error { get; } = error;
}

/// <summary>What a new device leaves in the change folder: its name, its key, and
/// nothing that changes anything.
///
/// The id and name are claims the request carries — anyone with the folder could
/// write a request, so the fingerprint is what a grown up reads aloud and checks
/// against the new phone, and it is derived from the public key,
/// not from what the file says.</summary>
public record JoinRequest(
    string DeviceId,
    string DeviceName,
    string PublicKey,
    string RequestedAt)
{
    /// <summary>
    /// Computed on every read from the public key, so editing the name or id in a request never
    /// changes what is read aloud.
    /// </summary>
    public string Fingerprint => DeviceKey.FingerprintOf(PublicKey);
}
