using System.Text.Json;

namespace Trail.Sync;

/// <summary>What a device says about the copy of its database it left in the folder: when it was
/// taken, the SHA-256 and size of the bytes that travel, the space key it is sealed under, if any,
/// and the device's signature over all of that.</summary>
public sealed record CopyManifest
{
    public required string Device { get; init; }

    /// <summary>When the copy was taken, as round-trip "O" text.</summary>
    public required string Taken { get; init; }

    /// <summary>Lowercase hex SHA-256 of the file as it travels.</summary>
    public required string Sha256 { get; init; }

    public required long Size { get; init; }

    /// <summary>The id of the space key the copy is sealed under, or null for a plain copy.</summary>
    public int? Key { get; init; }

    /// <summary>The seal's nonce as base64, or null for a plain copy.</summary>
    public string? Nonce { get; init; }

    public string? Signature { get; init; }

    /// <summary>The canonical bytes signed, with Signature cleared.</summary>
    internal byte[] SignedBytes() => JsonSerializer.SerializeToUtf8Bytes(this with { Signature = null }, Change.Canonical);
}

/// <summary>A copy another device of the household offers, as this device believes it: whose it is,
/// where the file is, what it must measure, and whether it has arrived here whole.</summary>
public sealed record OfferedCopy(string Device, string DeviceName, DateTimeOffset Taken, string File,
    string Sha256, long Size, bool Arrived)
{
    public int? Key { get; init; }
    public string? Nonce { get; init; }
}
