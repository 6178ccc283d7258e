using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// A lock inside a folder, taken by any running copy of the program it belongs to, so that a second
/// copy of the same program is refused where its folder is already in use.
/// </summary>
/// <remarks>
/// <para>The lock is an exclusively-opened file — never deleted, its content not the thing relied
/// on: what keeps a second open away is the open call itself refusing while the first still holds
/// the file, and it stops holding it when its <see cref="FolderLock"/> goes away, whether cleanly
/// on exit or not.</para>
///
/// <para><b>Refused, not waited on</b> — a second copy does not wait for the first to let go.</para>
/// </remarks>
public sealed class FolderLock : IDisposable
{
    public const string FileName = "in-use.lock";

    /// <summary>Taken, or not: null where it is already taken.</summary>
    public static FolderLock? TryTake(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // FileShare.None is what refuses a second open; OpenOrCreate leaves any earlier file's
            // content in place.
            return new FolderLock(new FileStream(Path.Combine(folder, FileName),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            // UnauthorizedAccessException is not an IOException, so it is not caught here and
            // reaches the caller.
            return null;
        }
    }

    /// <summary>The app folder's lock, once taken.</summary>
    public static FolderLock? App { get; private set; }

    /// <summary>Whether the app folder's lock was refused the last time it was asked for.</summary>
    public static bool AppRefused { get; private set; }

    public static bool TakeForApp()
    {
        // Once taken, the lock is kept; after a refusal, each call tries again.
        App ??= TryTake(AppServices.AppFolder);
        // Records the refusal and reports success in a single step.
        return !(AppRefused = App is null);
    }

    private readonly FileStream _stream;

    private FolderLock(FileStream stream)
    {
        _stream = stream;
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// A folder that was needed is in use by another copy of the program.
/// </summary>
public sealed class FolderInUseException() : IOException("error.folderInUse".T());
