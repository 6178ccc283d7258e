using Trail.Data;
using Trail.Engine.Processes;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>One folder on the device, with what it is about — every workspace's, and what it
/// belongs to under the places.</summary>
public sealed record DeviceFolder(string Label, string Path);

/// <summary>
/// Every folder on the device the program uses outside its own folder.
/// </summary>
public static class DeviceFolders
{
    /// <summary>What the folders are about.</summary>
    public static async Task<IReadOnlyList<DeviceFolder>> AllAsync()
    {
        List<DeviceFolder> found = [];
        // Empty or null paths, paths inside the app folder, and exact duplicates are skipped; the
        // first label given for a path stays.
        void add(string label, string? path)
        {
            if (path is { Length: > 0 }
                && !Covers(AppServices.AppFolder, path) // already covered by the folder itself
                && !found.Any(f => f.Path == path))
            {
                found.Add(new DeviceFolder(label, path));
            }
        }

        // What this device's own profile says of each workspace.
        add("space.private".T(), AppServices.Private.Device.Profile.SharedFolder);
        add("business.title".T(), AppServices.Business?.Device.Profile.SharedFolder);
        add("family.title".T(), AppServices.Family?.Device.Profile.SharedFolder);
        add("nav.Processes".T(), AppServices.Processes?.Device.Profile.SharedFolder);
        add("nav.Notfall".T(), AppServices.Notfall?.Device.Profile.SharedFolder);
        // The safe and health workspaces are read from their profile files, not an open workspace,
        // so a missing file gives null and nothing is added.
        add("nav.Safe".T(), DeviceProfile.Load(Path.Combine(SafeSpace.Folder, "device.json"))?.SharedFolder);
        add("nav.Health".T(), DeviceProfile.Load(Path.Combine(HealthSpace.Space.Folder, "device.json"))?.SharedFolder);

        // One's own, of no device — going on what the last setting says.
        add("backup.title".T(), AppSettings.Load().BackupFolder);
        add("financeDocs.title".T(), AppSettings.Load().FinanceDocumentsFolder);

        var processes = AppServices.Processes;
        if (processes is not null)
        {
            var own = PlacesViewModel.OwnFolders();
            ProcessData data;
            // The database is closed before places are walked, holding it no longer than the read.
            await using (var db = processes.OpenDb())
            {
                data = await ProcessStore.ReadAsync(db);
            }

            // Sorted by name for display, ignoring case in the user's culture.
            foreach (var place in data.Places.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                add("folders.place".T(place.Name), ProcessRules.FolderOf(place, own));
            }
        }

        return found;
    }

    /// <summary>Hands the folders in use to the platform's tidying of its folder bookmarks; nothing
    /// where the platform keeps none.</summary>
    public static async Task TidyAsync()
    {
        IPlatformFolders? platform = Platform.Folders;
        if (platform is null)
        {
            return;
        }

        IReadOnlyCollection<string>? keys;
        try
        {
            // Run off the calling thread, since reading the process database can block.
            keys = (await Task.Run(AllAsync)).Select(folder => folder.Path).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // A workspace that would not open at the moment: the platform tidies without the list.
            Problems.Log(e);
            // A null list asks the platform to tidy without knowing what is in use.
            keys = null;
        }

        platform.Tidy(keys);
    }

    /// <summary>
    /// The bookmark still protects something, wherever it leads: the folder itself, or anything
    /// inside it that is in use.
    /// </summary>
    public static bool Needed(string kept, IEnumerable<string> inUse) => inUse.Any(path => Covers(kept, path));

    /// <summary>
    /// Whether a bookmark to one folder is what is needed to reopen another: the same, or one
    /// inside it.
    /// </summary>
    /// <remarks>
    /// Plain path arithmetic, and what the device may add in front of a bookmark's path — that
    /// old devices saved "/var/mobile/…" and save "/private/var/mobile/…" now — is taken off, so
    /// both are compared alike.
    /// </remarks>
    public static bool Covers(string grant, string path)
    {
        grant = Clean(grant);
        path = Clean(path);
        // A trailing slash is required, so "/a/bc" is not taken as inside "/a/b"; a grant of "/"
        // covers every absolute path.
        return path == grant || path.StartsWith(grant == "/" ? "/" : grant + "/", StringComparison.Ordinal);
    }

    private static string Clean(string path)
    {
        // Only "/private/var/" with its slash, so that "/private/variety" is not taken for it.
        string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        // Example: "/private/var/mobile/x/" becomes "/var/mobile/x"; a lone "/" keeps its slash.
        return trimmed.StartsWith("/private/var/", StringComparison.Ordinal) ? trimmed["/private".Length..] : trimmed;
    }
}
