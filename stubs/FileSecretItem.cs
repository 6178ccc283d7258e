// Stand-in for the platform keychain, where the desktop program has no native one (not macOS):
// each item's bytes are kept in a file of their own, in a folder outside the app's data folder.

using System.Security.Cryptography;
using System.Text;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>One space's sealed keys as one file, named from the service name it is given.</summary>
internal sealed class FileSecretItem(string serviceName) : ISecretItem
{
    /// <summary>The folder of all items, beside (not inside) the app's data folder.</summary>
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NODAtrail keychain");

    private string Item => Path.Combine(Folder,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serviceName))).ToLowerInvariant());

    /// <summary>A missing item is the normal empty state and gives null, as in the keychain.</summary>
    public byte[]? Read(string reason) => Kept("hand out", () => File.Exists(Item) ? File.ReadAllBytes(Item) : null);

    public void Write(byte[] data) => Kept("keep", () =>
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Item, data);
        return data;
    });

    /// <summary>Removing an item that is not there succeeds, so Delete may be called more than once.</summary>
    public void Delete() => Kept("remove", () =>
    {
        if (File.Exists(Item)) File.Delete(Item);
        return null;
    });

    /// <summary>A failure of the file is reported as the keychain's refusal.</summary>
    private static byte[]? Kept(string verb, Func<byte[]?> act)
    {
        try { return act(); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            throw new SecretRefusedException($"The stand-in keychain did not {verb} the space's keys ({problem.Message}).");
        }
    }
}
