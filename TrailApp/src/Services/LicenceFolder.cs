using Trail.Licensing;

namespace TrailApp.Services;

/// <summary>
/// The licences on a device: one folder under the app's own, with copies
/// passed on to the folders of the workspaces that share its changes.
/// </summary>
public sealed class LicenceFolder
{
    public const string Name = "licenses";

    private readonly string appFolder;
    private readonly IReadOnlyDictionary<string, string> trusted;

    public LicenceFolder(string appFolder, IReadOnlyDictionary<string, string> trusted) =>
        (this.appFolder, this.trusted) = (appFolder, trusted);

    public string Folder => Path.Combine(appFolder, Name);

    /// <summary>
    /// A fresh verifier is built each time from the trusted keys.
    /// </summary>
    private LicenseVerifier Verifier => new(trusted);

    /// <summary>
    /// Every licence the device reads, the sharing workspaces' own folders
    /// included. One found only in a shared folder is copied to the device's
    /// own folder at once.
    /// </summary>
    public IReadOnlyList<License> Read(IEnumerable<string> sharedFolders)
    {
        var found = new Dictionary<Guid, License>();
        foreach (var (path, license) in Files(Folder))
        {
            // The device's own copy wins over a shared one with the same id.
            found.TryAdd(license.Id, license);
        }
        foreach (var shared in sharedFolders)
        {
            try
            {
                foreach (var (path, license) in Files(Path.Combine(shared, Name)))
                {
                    if (found.TryAdd(license.Id, license))
                    {
                        // The shared file's text is copied as found, so its signed content stays
                        // the same.
                        TryWrite(Folder, license, File.ReadAllText(path));
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Problems.Log(e);
            }
        }
        // Sorted by issue time, ties by id, so the order holds across calls.
        return found.Values.OrderBy(license => license.Issued).ThenBy(license => license.Id).ToList();
    }

    /// <summary>
    /// Verifies a licence presented on the device and keeps it. The text is
    /// kept as it was given, line endings aside: its signature is over it.
    /// <para/>
    /// <paramref name="passOnTo"/> are the folders of the workspaces that
    /// share this device's changes, and the licence is passed on to all of them.
    /// </summary>
    /// <exception cref="IOException"/>
    public LicenseCheck Add(string text, IEnumerable<string> passOnTo)
    {
        // An unverified text is returned with its check and nothing is written.
        var check = Verifier.Check(text);
        if (check.License is not { } license)
        {
            return check;
        }
        // Only CRLF is made LF and outer whitespace trimmed, with one closing newline; the
        // verifier checked the text as given.
        var stored = text.Replace("\r\n", "\n").Trim() + "\n";
        if (!TryWrite(Folder, license, stored))
        {
            // Failing to keep it on the device is an error; failing to pass it on is only logged.
            throw new IOException(Folder);
        }
        foreach (var shared in passOnTo)
        {
            TryWrite(Path.Combine(shared, Name), license, stored);
        }
        return check;
    }

    /// <summary>
    /// Passes a device's licences on to every workspace sharing its changes.
    /// Returns how many licence copies were newly written.
    /// </summary>
    public int PassOn(IEnumerable<string> sharedFolders)
    {
        var provisioned = 0;
        // The device's own licences are passed on.
        var own = Files(Folder).ToList();
        foreach (var shared in sharedFolders)
        {
            foreach (var (path, license) in own)
            {
                // A copy already present is not counted; TryWrite would report it written too.
                if (!File.Exists(PathFor(Path.Combine(shared, Name), license))
                    && TryWrite(Path.Combine(shared, Name), license, File.ReadAllText(path)))
                {
                    provisioned++;
                }
            }
        }
        return provisioned;
    }

    private IEnumerable<(string Path, License License)> Files(string folder)
    {
        if (!Directory.Exists(folder))
        {
            yield break;
        }
        foreach (var path in Directory.EnumerateFiles(folder, "*.nodalicense"))
        {
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (IOException)
            {
                // An unreadable file is skipped; an access failure still escapes the listing.
                continue;
            }
            // Files failing verification are ignored, not removed.
            if (Verifier.Check(text).License is { } license)
            {
                yield return (path, license);
            }
        }
    }

    private static string PathFor(string folder, License license) =>
        Path.Combine(folder, license.Id.ToString("N") + ".nodalicense");

    private static bool TryWrite(string folder, License license, string text)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = PathFor(folder, license);
            if (File.Exists(path))
            {
                // An existing file is never overwritten; the first copy written stays.
                return true;
            }
            var temporary = path + ".partial";
            // Written without a byte-order mark and moved in afterwards, so a reader never sees
            // half a licence under its real name.
            File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problems.Log(e);
            return false;
        }
    }
}
