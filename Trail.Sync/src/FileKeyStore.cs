using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Trail.Sync;

/// Private keys in files in the data folder.
/// On Windows the file is encrypted with DPAPI, under this user account's key: the file
/// copied with the library folder means nothing without that account and that machine.
public sealed class FileKeyStore(string folder) : IKeyStore
{
    string PathFor(string deviceId)
        => Path.Combine(folder, $"{deviceId}.key");

    public string? Load(string deviceId)
    {
        // The device id goes into the file name unchanged.
        var path = PathFor(deviceId);
        if (!File.Exists(path))
            return null;
        var stored = File.ReadAllBytes(path);
        // Unprotecting only succeeds for the same user account, so a file copied elsewhere throws
        // here instead of yielding a key.
        if (OperatingSystem.IsWindows())
            stored = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
        // Keys are stored as ASCII text, so non-ASCII characters would not survive the round trip.
        return Encoding.ASCII.GetString(stored);
    }

    public void Save(string deviceId, string privateKey)
    {
        Directory.CreateDirectory(folder);
        var bytes = Encoding.ASCII.GetBytes(privateKey);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        var opening = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
        };
        /// Elsewhere the file is readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            opening.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        using var stream = new FileStream(PathFor(deviceId), opening);
        stream.Write(bytes);
    }
}
