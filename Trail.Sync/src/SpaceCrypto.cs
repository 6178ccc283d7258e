using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Trail.Sync;

/// <summary>
/// An encrypted change's contents: the id of the key that opens them, and the sealed
/// contents as base64 — the nonce, then the ciphertext and its tag.
/// </summary>
public sealed record Sealed(int Key, string Nonce, string Data);

/// <summary>
/// One device's public agreement key, announced beside the keys rather than as a change.
/// </summary>
public sealed record AgreementNotice(string Device, string PublicKey, string? Signature = null)
{
    /// <summary>
    /// The signature covers the notice with Signature cleared, so signing and verifying hash the
    /// same canonical bytes.
    /// </summary>
    internal byte[] SignedBytes() => JsonSerializer.SerializeToUtf8Bytes(this with { Signature = null }, Change.Canonical);

    /// <summary>Written and signed by the device whose agreement key it announces, so that
    /// device's own signing key vouches for it.</summary>
    public static AgreementNotice Signed(DeviceKey device, AgreementKey agreement)
    {
        var notice = new AgreementNotice(device.DeviceId, agreement.PublicKey);
        // The device's signing key signs its own agreement key, tying the two keys to one device
        // id.
        return notice with { Signature = device.Sign(notice.SignedBytes()) };
    }

    /// <summary>Whether it is signed by the device holding that key.</summary>
    public bool IsSignedBy(string signingPublicKey)
        => Signature is not null && DeviceKey.Verify(signingPublicKey, SignedBytes(), Signature);
}

/// <summary>
/// One device's key agreement — a NIST P-256 keypair that lives in the device, like its
/// signing key. A space key is addressed to a device's agreement key.
/// </summary>
public sealed class AgreementKey : IDisposable
{
    private readonly ECDiffieHellman _key;
    public string PublicKey { get; }

    private AgreementKey(ECDiffieHellman key)
    {
        _key = key;
        PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>A new agreement keypair.</summary>
    public static AgreementKey Create() => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    public string Export() => Convert.ToBase64String(_key.ExportPkcs8PrivateKey());

    public static AgreementKey Import(string privateKey)
    {
        // The curve comes from the imported key, so any curve PKCS#8 names is accepted here.
        var key = ECDiffieHellman.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        return new AgreementKey(key);
    }

    /// <summary>What a key wrapped to this agreement key opens to — null when it was wrapped
    /// to another key or does not open.</summary>
    public byte[]? Unwrap(WrappedKey wrapped, string deviceId, int keyId)
    {
        try
        {
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(wrapped.Ephemeral), out _);
            var shared = _key.DeriveRawSecretAgreement(ephemeral.PublicKey);
            // The wrapping key is derived from the sender's ephemeral key as given, so it must be
            // the same base64 text Wrap used as salt.
            var wrapKey = SpaceCrypto.KeyEncryptionKey(shared, wrapped.Ephemeral, deviceId, keyId);
            return SpaceCrypto.Open(
                wrapKey,
                Convert.FromBase64String(wrapped.Nonce),
                Convert.FromBase64String(wrapped.Data),
                SpaceCrypto.WrapContext(deviceId, keyId));
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>Sealing and opening a space's keys, and sealing a change under one of them.
/// AES-GCM with 16-byte tags.</summary>
public static class SpaceCrypto
{
    private const int TagSize = 16;

    /// <summary>Whether AES-GCM is available on this platform.</summary>
    public static bool IsSupported => AesGcm.IsSupported;

    /// <summary>A fresh key to seal a space's tickets under.</summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    public static (byte[] Nonce, byte[] Cipher) Seal(byte[] key, byte[] plain, byte[] context)
    {
        // A random 12-byte nonce per seal; a key must not seal so much that random nonces risk
        // repeating.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        // The output is the ciphertext followed by the 16-byte tag, the layout Open splits on.
        var data = new byte[plain.Length + TagSize];
        using var aead = new AesGcm(key, TagSize);
        aead.Encrypt(nonce, plain, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), context);
        return (nonce, data);
    }

    /// <summary>What's sealed opens to <c>null</c> without saying why — wrong key, tampered
    /// bytes, or a different context all fail alike.</summary>
    public static byte[]? Open(byte[] key, byte[] nonce, byte[] data, byte[] context)
    {
        // Anything shorter than a tag cannot be a sealed message, so it is refused before
        // allocating.
        if (data.Length < TagSize) return null;
        var plain = new byte[data.Length - TagSize];
        try
        {
            using var aead = new AesGcm(key, TagSize);
            aead.Decrypt(nonce, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain, context);
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>A space key wrapped for one device, given its public agreement key — an
    /// ephemeral keypair and the wrapping key its shared secret derives, so the stored
    /// wrap needs the device's own key to open.</summary>
    public static WrappedKey Wrap(byte[] spaceKey, string publicKey, string deviceId, int keyId)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var own = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
        // A fresh ephemeral keypair per wrap means each device and each key id gets its own shared
        // secret.
        var shared = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);
        // The wrap context is used both as HKDF info and as AES-GCM associated data, binding the
        // wrap to this device and key id twice.
        var (nonce, data) = Seal(KeyEncryptionKey(shared, own, deviceId, keyId), spaceKey,
            WrapContext(deviceId, keyId));
        return new(own, Convert.ToBase64String(nonce), Convert.ToBase64String(data));
    }

    /// <summary>The key a wrapped space key seals under, from the ECDH shared secret. The
    /// salt is the ephemeral public key, which both sides hold.</summary>
    internal static byte[] KeyEncryptionKey(byte[] shared, string ephemeralPublic, string deviceId, int keyId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Encoding.UTF8.GetBytes(ephemeralPublic),
            WrapContext(deviceId, keyId));

    /// <summary>What a wrapped key is sealed under, so it cannot be moved to another device
    /// or another key and still open.</summary>
    internal static byte[] WrapContext(string deviceId, int keyId)
        => Encoding.UTF8.GetBytes($"trailapp space key v1|{deviceId}|{keyId}");

    /// <summary>What a sealed change authenticates beside its ciphertext: the change, in the
    /// same canonical bytes it is signed over, without its fields, seal, or signature, followed
    /// by the key id.</summary>
    internal static byte[] ChangeContext(Change change, int keyId)
    {
        // The change is blanked the same way as in SealChange; any field left in here must match
        // on both sides or every sealed change stops opening.
        var description = JsonSerializer.SerializeToUtf8Bytes(
            change with { Fields = new(StringComparer.Ordinal), Sealed = null, Signature = null },
            Change.Canonical);
        // The key id follows the description, so one sealed payload cannot be replayed under a
        // different key id.
        var key = Encoding.UTF8.GetBytes($"|trailapp change v1|{keyId}");
        var context = new byte[description.Length + key.Length];
        description.CopyTo(context, 0);
        key.CopyTo(context, description.Length);
        return context;
    }

    /// <summary>A change with its fields sealed away.</summary>
    public static Change? SealChange(Change change, int keyId, byte[] key)
    {
        // Fields serialize in canonical form; the sealed bytes hold only the fields, and
        // everything else on the change is bound through the context instead.
        var fields = JsonSerializer.SerializeToUtf8Bytes(change.Fields, Change.Canonical);
        // Fields, seal and signature are emptied before the context is built, so OpenChange, which
        // sees the same face, rebuilds identical context bytes.
        var face = change with { Fields = new(StringComparer.Ordinal), Sealed = null, Signature = null };
        var (nonce, data) = Seal(key, fields, ChangeContext(face, keyId));
        return face with { Sealed = new(keyId, Convert.ToBase64String(nonce), Convert.ToBase64String(data)) };
    }

    /// <summary>Open a change's sealed fields, or <c>null</c> when they do not open under
    /// this key — and refuse a change whose fields are also out in the open.</summary>
    public static Change? OpenChange(Change change, byte[] key)
    {
        // A change carrying both sealed and open fields is refused, so plain fields cannot ride
        // beside a seal and pass as authenticated.
        if (change.Sealed is not { } sealedFields || change.Fields.Count > 0) return null;
        try
        {
            var plain = Open(key, Convert.FromBase64String(sealedFields.Nonce), Convert.FromBase64String(sealedFields.Data),
                ChangeContext(change, sealedFields.Key));
            if (plain is null) return null;
            return JsonSerializer.Deserialize<SortedDictionary<string, FieldValue>>(plain, Change.Canonical) is { } fields
                ? change with { Fields = new(fields, StringComparer.Ordinal), Sealed = null }
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>The space keys this device can open, by id — every key it was ever wrapped,
    /// because rotation leaves old tickets sealed under old ones.</summary>
    public static IReadOnlyDictionary<int, byte[]> KeysFor(SpaceEncryption? encryption, string deviceId,
        AgreementKey? agreement)
    {
        var keys = new Dictionary<int, byte[]>();
        // Without encryption or an agreement key the result is empty, not null.
        if (encryption is null || agreement is null) return keys;
        foreach (var key in encryption.Keys)
            if (key.For.TryGetValue(deviceId, out var wrapped) && agreement.Unwrap(wrapped, deviceId, key.Id) is { } opened)
                keys[key.Id] = opened;
        return keys;
    }
}
