using System.Globalization;

namespace TrailApp.Services;

/// <summary>
/// One row of a folder's listing: a folder or a file inside the folder asked about, with when it
/// was last changed. Nothing deeper than the top — going into a folder is asking about that
/// folder instead.
/// </summary>
public sealed record FolderEntry(string Name, bool IsFolder, string Changed);

/// <summary>
/// One answer of the browser: what the folder holds, and how the folder was reached.
/// </summary>
public sealed record FolderListing(IReadOnlyList<FolderEntry> Entries, LinkReach Reach);

/// <summary>
/// Reading what a folder holds on the device — what is shown in the folder browser. A folder
/// that does not answer is told so, not left looking like an empty folder.
/// </summary>
/// <remarks>
/// Beyond a timeout nobody is waited for: a folder on a drive that does not answer would
/// otherwise keep the browser busy forever.
/// </remarks>
public sealed class FolderBrowser
{
    private readonly Func<string, IEnumerable<FolderEntry>> _list;

    /// <param name="lister">
    /// Listing a folder. Asked for on a background task.
    /// </param>
    /// <param name="timeout">Beyond this, the folder is waited on no longer.</param>
    public FolderBrowser(Func<string, IEnumerable<FolderEntry>>? lister = null, TimeSpan? timeout = null)
    {
        // Two seconds unless the caller gives another.
        Timeout = timeout ?? TimeSpan.FromSeconds(2);
        _list = lister ?? List;
    }

    /// <summary>What is waited for at most, and nothing beyond.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>The browser with the disk's own listing and the default timeout.</summary>
    public static FolderBrowser Shared { get; } = new();

    /// <summary>
    /// The folder's listing, folders first. <paramref name="cancel"/> stops only the waiting: a
    /// listing under way is finished and thrown away.
    /// </summary>
    public async Task<FolderListing> ListAsync(string folder, CancellationToken cancel = default)
    {
        // A blank folder is not listed at all, and is not shown as a failure either.
        if (folder.Trim().Length == 0)
        {
            return new FolderListing(Array.Empty<FolderEntry>(), LinkReach.NotSet);
        }

        // On a background task, and given no token at all, so going away while it is being listed
        // does not end it halfway.
        var listing = Task.Run(() => _list(folder).Where(e => Shown(e.Name)).ToList(), CancellationToken.None);
        try
        {
            // Timeout raises TimeoutException; cancellation raises OperationCanceledException,
            // which is not caught here and reaches the caller.
            var all = await listing.WaitAsync(Timeout, cancel);
            // Folders first, since true sorts after false and the order is descending, then by
            // name ignoring case.
            List<FolderEntry> rows = [.. all.OrderByDescending(e => e.IsFolder)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)];
            return new FolderListing(rows, LinkReach.Ok);
        }
        catch (TimeoutException)
        {
            // The listing runs on; its exception, if any, is observed so that it goes unreported.
            listing.ContinueWith(t => t.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            // NoAnswer keeps a silent drive from looking like an empty folder.
            return new FolderListing(Array.Empty<FolderEntry>(), LinkReach.NoAnswer);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A folder there no longer is, or one that may not be read.
            return new FolderListing(Array.Empty<FolderEntry>(), LinkReach.Missing);
        }
    }

    // Nothing dotted, no Office lock files, nor the system's own Thumbs.db and desktop.ini.
    private static bool Shown(string name) =>
        name.Length is > 0
        && !name.StartsWith('.')
        && !name.StartsWith("~$", StringComparison.Ordinal)
        && !name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lists a folder from the disk; a folder that is gone throws, so it is not shown as
    /// an empty one.</summary>
    private static IEnumerable<FolderEntry> List(string folder)
    {
        var dir = new DirectoryInfo(folder);
        // Checked up front because the enumeration is lazy: the exception surfaces on the
        // background task when the listing is read.
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(folder);
        }

        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            IgnoreInaccessible = true,
        };
        foreach (var item in dir.EnumerateFileSystemInfos("*", options))
        {
            yield return new FolderEntry(
                item.Name,
                item is DirectoryInfo,
                item.LastWriteTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }
}
