/*
 * Keeps one byte array as a generic password in the user's keychain, named by a caller-chosen
 * service and the fixed account "keys", using the Security framework's SecKeychain C functions.
 * Read looks the item up and copies its bytes into managed memory. Write and Delete look it up for
 * its handle alone, then modify or add, or delete it. A missing item makes Read return null and
 * Delete do nothing. Any other non-zero status becomes a SecretRefusedException carrying that
 * status. Every item handle returned by a lookup is released with CFRelease, and every returned
 * password buffer with SecKeychainItemFreeContent.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>
/// One space's sealed keys as one generic Keychain password on macOS,
/// reached through the Security framework's C API.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacSecretItem : ISecretItem
{
    /// <summary>The only account these items are ever named for.</summary>
    private const string Account = "keys";

    /// <summary>
    /// Absolute framework paths let DllImport load the system libraries directly on macOS.
    /// </summary>
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>errSecSuccess.</summary>
    private const int ErrSecSuccess = 0;

    /// <summary>errSecItemNotFound: no stored item.</summary>
    private const int ErrSecItemNotFound = -25300;

    /// <summary>
    /// Together with the fixed account, this service name identifies the single keychain item this
    /// instance reads, writes and deletes.
    /// </summary>
    private readonly string Service;

    public MacSecretItem(string serviceName) => Service = serviceName;

    /// <summary>
    /// The lengths passed to the keychain calls are UTF-8 byte counts, not character counts: a
    /// service named "café" passes 5, not 4.
    /// </summary>
    private (byte[] Service, byte[] Account) Names() =>
        (Encoding.UTF8.GetBytes(Service), Encoding.UTF8.GetBytes(Account));

    [DllImport(Security, EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(
        nint keychain,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        uint passwordLength,
        byte[] passwordData,
        nint itemRef);

    /// <summary>
    /// The password buffer returned here belongs to the Security framework and must be freed with
    /// SecKeychainItemFreeContent.
    /// </summary>
    [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(
        nint keychainOrArray,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        out uint passwordLength,
        out nint passwordData,
        out nint itemRef);

    /// <summary>
    /// The same lookup without copying the stored value out: only the
    /// item handle is wanted.
    /// </summary>
    [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int FindGenericPasswordItem(
        nint keychainOrArray,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        out uint passwordLength,
        nint passwordData,
        out nint itemRef);

    /// <summary>
    /// Passing zero for the attribute list leaves the item's attributes unchanged and replaces only
    /// its stored data.
    /// </summary>
    [DllImport(Security, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    private static extern int SecKeychainItemModifyAttributesAndData(
        nint itemRef,
        nint attrList,
        uint length,
        byte[] data);

    [DllImport(Security, EntryPoint = "SecKeychainItemDelete")]
    private static extern int SecKeychainItemDelete(nint itemRef);

    [DllImport(Security, EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(nint attrList, nint data);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint handle);

    public byte[]? Read(string reason)
    {
        var (service, account) = Names();

        // A zero keychain argument searches the default keychain search list.
        var status = SecKeychainFindGenericPassword(0, (uint)service.Length, service,
            (uint)account.Length, account, out var length, out var data, out var item);
        if (status == ErrSecItemNotFound) return null;
        if (status != ErrSecSuccess)
            throw new SecretRefusedException(
                $"The Keychain did not hand out the space's keys (status {status}).", status);

        try
        {
            // The bytes are copied into a managed array before the finally block frees the
            // unmanaged buffer.
            var keys = new byte[(int)length];
            Marshal.Copy(data, keys, 0, (int)length);
            return keys;
        }
        finally
        {
            // This runs even if the copy throws, so neither the buffer nor the item handle is
            // leaked.
            SecKeychainItemFreeContent(0, data);
            if (item != 0) CFRelease(item);
        }
    }

    public void Write(byte[] data)
    {
        var (service, account) = Names();

        // Modify in place when the item exists; add it otherwise.
        var status = FindGenericPasswordItem(0, (uint)service.Length, service,
            (uint)account.Length, account, out _, 0, out var item);
        // A successful lookup returns an owned item handle, which the finally block releases
        // whether or not the modify succeeds.
        if (status == ErrSecSuccess)
        {
            try
            {
                status = SecKeychainItemModifyAttributesAndData(
                    item, 0, (uint)data.Length, data);
            }
            finally
            {
                if (item != 0) CFRelease(item);
            }
        }
        else if (status == ErrSecItemNotFound)
        {
            // A zero item reference asks for no handle back, so nothing here needs releasing.
            status = SecKeychainAddGenericPassword(0, (uint)service.Length, service,
                (uint)account.Length, account, (uint)data.Length, data, 0);
        }

        // A lookup status that is neither success nor not-found skips both branches and is thrown
        // here unchanged.
        if (status != ErrSecSuccess)
            throw new SecretRefusedException(
                $"The Keychain did not keep the space's keys (status {status}).", status);
    }

    public void Delete()
    {
        var (service, account) = Names();

        var status = FindGenericPasswordItem(0, (uint)service.Length, service,
            (uint)account.Length, account, out _, 0, out var item);
        // Deleting an item that does not exist counts as done.
        if (status == ErrSecItemNotFound) return;

        try
        {
            // Any other lookup status is left in place and thrown below.
            if (status == ErrSecSuccess) status = SecKeychainItemDelete(item);
        }
        finally
        {
            // Deleting the keychain item does not free the reference, so the handle is released
            // either way.
            if (item != 0) CFRelease(item);
        }

        if (status != ErrSecSuccess)
            throw new SecretRefusedException(
                $"The Keychain did not remove the space's keys (status {status}).", status);
    }
}
