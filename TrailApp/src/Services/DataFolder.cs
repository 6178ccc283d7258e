namespace TrailApp.Services;

/// <summary>
/// Where the app keeps its information under the user's own space, and the moving of it from its
/// first folder to this one.
/// </summary>
public static class DataFolder
{
    /// <summary>The folder, under the user's data folder.</summary>
    public const string Name = "NODAtrail";
    /// <summary>The folder it had until the change of name, moved over on first start.</summary>
    public const string OldName = "TrailApp";
    /// <summary>The database inside it.</summary>
    public const string DatabaseName = "nodatrail.db";

    /// <summary>The database's name until the change.</summary>
    public const string OldDatabaseName = "trail.db";

    /// <summary>
    /// Files SQLite keeps beside a database under its name plus these endings; they must move with
    /// it or the database is read without them.
    /// </summary>
    private static readonly string[] Companions = ["-wal", "-shm", "-journal"];

    /// <summary>The database under a folder — the new one, and the old one only where it is still
    /// present and the new one is not.</summary>
    public static string Database(string folder)
    {
        var current = Path.Combine(folder, DatabaseName);
        var old = Path.Combine(folder, OldDatabaseName);
        // The old name is chosen only while no new file exists, so once a rename has happened the
        // old file is never opened again.
        return File.Exists(current) ? current : File.Exists(old) ? old : current;
    }

    /// <summary>The folder under the user's data folder, saving the one the older name had first
    /// when there is one, and only when there is not one already.</summary>
    public static string Under(string parent)
    {
        var target = Path.Combine(parent, Name);
        var old = Path.Combine(parent, OldName);
        // An existing new folder always wins: the old one is never moved over or merged into it.
        if (Directory.Exists(target) || !Directory.Exists(old))
        {
            return target;
        }

        try
        {
            Directory.Move(old, target);
            return target;
        }
        catch (System.IO.IOException)
        {
            // The old folder is used where it is when the move fails, for instance while another
            // process holds a file in it.
            return old;
        }
        catch (UnauthorizedAccessException)
        {
            return old;
        }
    }

    private static readonly string[] Spaces = ["business", "family", "notfall", "processes"];

    /// <summary>
    /// The name of the database, instead of the old one's, in a folder and in each workspace inside
    /// it — renaming the database and its companions with it. Where the new name is already there;
    /// where anything is already under it; where the two will not move together, because one is
    /// still being written; never either way over the other.
    /// </summary>
    public static IReadOnlyList<string> RenameDatabases(string appFolder)
    {
        // The app folder itself and each workspace under it, plus every folder under "removed",
        // are all tried.
        List<string> folders = [appFolder, .. Spaces.Select(space => Path.Combine(appFolder, space))];
        var removed = Path.Combine(appFolder, "removed");
        if (Directory.Exists(removed))
        {
            folders.AddRange(Directory.EnumerateDirectories(removed));
        }

        // Only folders whose rename succeeded are returned, each as the path of its database under
        // the new name.
        return [.. folders.Where(RenameDatabase).Select(folder => Path.Combine(folder, DatabaseName))];
    }

    /// <summary>The one in a folder. False where the name is already there, where anything is under
    /// it, or where the old and the new would not move together — one still being written, the
    /// other a copy of it being opened, which could not then be given its companions under the
    /// name the database is read by. Left as it is rather than moved.</summary>
    public static bool RenameDatabase(string folder)
    {
        var old = Path.Combine(folder, OldDatabaseName);
        var target = Path.Combine(folder, DatabaseName);
        if (!File.Exists(old))
        {
            return false;
        }

        // A leftover companion under the new name would be taken as belonging to the renamed
        // database, so any one of them blocks the rename.
        if (File.Exists(target) || Companions.Any(c => File.Exists(target + c)))
        {
            return false;
        }

        var moved = new List<string>();
        try
        {
            // Companions go first, so the database never stands under the new name without the
            // journal it still needs.
            foreach (var companion in Companions.Where(c => File.Exists(old + c)))
            {
                File.Move(old + companion, target + companion);
                moved.Add(companion);
            }

            File.Move(old, target);
            return true;
        }
        catch (System.IO.IOException)
        {
            // A failure partway puts any companions already moved back; the old database then
            // keeps its name.
            MoveBack(old, target, moved);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            MoveBack(old, target, moved);
            return false;
        }
    }

    private static void MoveBack(string old, string target, List<string> moved)
    {
        foreach (var companion in moved)
        {
            try
            {
                File.Move(target + companion, old + companion);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Puts the app's folder, on a place where it may be had back by the device's own backups but
    /// not by anyone but this app, under the user's own space instead of under Documents.
    /// </summary>
    /// <remarks>
    /// <paramref name="move"/> exists so this can be exercised off the device.
    /// </remarks>
    public static (string Folder, string? Answer) OnIos(
        string library,
        string documents,
        Action<string, string>? move = null)
    {
        // "Library/Application Support" — the name it stands under where it has already been
        // moved, or will not be.
        var target = Path.Combine(library, "Application Support", Name);
        // Checked before anything under Documents, so a second start never moves a later copy over
        // the one already in use.
        if (Directory.Exists(target))
        {
            // The folder is where it is supposed to be; one still under Documents is left where
            // it is.
            var other = new[] { Name, OldName }.Select(name => Path.Combine(documents, name))
                .FirstOrDefault(Directory.Exists);

            return (target, other is null ? null
                : $"The app's folder is {target}; the older {other} is there too and was left untouched, not merged.");
        }

        // This also moves an old-named folder under Documents to the new name first, when it can.
        var old = Under(documents);
        if (!Directory.Exists(old))
        {
            // Nothing yet. From now on this folder takes the database's own files.
            return (target, null);
        }

        try
        {
            // The parent "Application Support" may not exist yet, and a move into a missing parent
            // fails.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            (move ?? Directory.Move)(old, target);
            return (target, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The answer carries the message so the user learns why the old place is still in use.
            return (old, $"The app's folder {old} could not be moved to {target} and is used where it is: {e.Message}");
        }
    }
}
