using System.Text.Json;

using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// Where a space's attachments live on disk. The records keep every document under a relative name with
/// slashes ("Finanzen/Belege/2024/03/x.pdf", "PARA/Projekte/…"), resolved against the attachments root: the
/// household's shared folder itself where the space has one, so the files travel with it, else a folder
/// beside the database. Before that rule the files stood in a folder of their own inside the shared folder,
/// the legacy place, which is still read and can be moved up into the root.
/// </summary>
public static class Attachments
{
    /// <summary>The folder attachments stood in inside the shared folder, and stand in beside the database.</summary>
    private const string FolderName = "attachments";

    /// <summary>The top folder of financial documents, which may be kept in the device's own folder.</summary>
    private const string Finance = "Finanzen";

    /// <summary>The root of a space's attachments: its shared folder, or without one a folder beside its database.</summary>
    public static string Root(string folder, string? sharedFolder) =>
        string.IsNullOrWhiteSpace(sharedFolder) ? Path.Combine(folder, FolderName) : sharedFolder.Trim();

    /// <summary>Where the files stood in the shared folder before the root rule; "" where there is no shared folder.</summary>
    public static string Legacy(string? sharedFolder) =>
        string.IsNullOrWhiteSpace(sharedFolder) ? "" : Path.Combine(sharedFolder.Trim(), FolderName);

    /// <summary>Whether a relative folder holds financial documents: it lies under "Finanzen".</summary>
    public static bool IsFinance(string folder) =>
        folder.Replace('\\', '/').Trim().TrimStart('/').Split('/')[0] == Finance;

    /// <summary>The folder a money record's documents go to, by its family and its day (yyyy-MM-dd):
    /// "Finanzen/&lt;family folder&gt;/&lt;year&gt;/&lt;month&gt;".</summary>
    public static string DocumentFolder(string family, string isoDay) =>
        Finance + "/" + (family switch
        {
            "bill" => "Rechnungen",
            "purchase" => "Einkäufe",
            "recurring" => "Verträge",
            _ => "Belege",
        }) + "/" + (isoDay is { Length: >= 4 } ? isoDay[..4] : "0000")
        + "/" + (isoDay is { Length: >= 7 } ? isoDay.Substring(5, 2) : "01");

    /// <summary>The full path of a relative name under the root; null where there is no root or the name leaves it.</summary>
    public static string? Resolve(string? root, string relative)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
        {
            return null;
        }

        string top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string full = Path.GetFullPath(Path.Combine(top, relative.Trim().Replace('\\', '/')));
        // A name such as "../x" resolves outside the root and is refused.
        return full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>Where a relative name is found: under the root, else under the legacy place; null where in neither.</summary>
    public static string? Locate(string root, string legacy, string relative) =>
        new[] { root, legacy }.Select(place => Resolve(place, relative)).FirstOrDefault(File.Exists);

    /// <summary>Every relative name the records refer to: the strings of their "…Paths" lists and their "documentPath".</summary>
    public static async Task<IReadOnlyList<string>> ReferencedAsync(TrailDb db, CancellationToken cancel = default)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (string json in await db.Records.AsNoTracking().Select(r => r.Json).ToListAsync(cancel))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    IEnumerable<JsonElement> values = property.Name.EndsWith("Paths", StringComparison.Ordinal)
                                                      && property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray()
                        : property.Name == "documentPath" ? [property.Value] : [];
                    found.UnionWith(values.Where(v => v.ValueKind == JsonValueKind.String)
                        .Select(v => v.GetString()!.Trim()).Where(p => p.Length > 0));
                }
            }
            catch (JsonException)
            {
                // A record that is not valid JSON refers to nothing.
            }
        }

        return [.. found.Order(StringComparer.Ordinal)];
    }

    /// <summary>Moves the files of the legacy place up into the root, under the same relative names.</summary>
    public static AttachmentMove MoveUp(string root, string legacy)
    {
        var kept = new List<string>();
        var (moved, same) = Move(legacy, root, kept);
        return new AttachmentMove(moved, same, kept);
    }

    /// <summary>Moves the financial documents of the root and the legacy place into the device's own folder,
    /// under the same relative names, where <see cref="Resolve"/> of the finance folder looks for them.</summary>
    public static AttachmentMove MoveFinanceOut(string root, string legacy, string finance)
    {
        var kept = new List<string>();
        var (moved, same) = Move(Path.Combine(root, Finance), Path.Combine(finance, Finance), kept);
        if (legacy.Length > 0)
        {
            var (more, alike) = Move(Path.Combine(legacy, Finance), Path.Combine(finance, Finance), kept);
            (moved, same) = (moved + more, same + alike);
        }

        return new AttachmentMove(moved, same, kept);
    }

    /// <summary>
    /// Moves every file under <paramref name="from"/> to the same relative name under <paramref name="to"/>. A file
    /// whose target holds the same bytes is counted as the same and let go; one whose target differs stays where
    /// it is and is listed in <paramref name="kept"/>. Folders emptied on the way are removed.
    /// </summary>
    private static (int Moved, int Same) Move(string from, string to, List<string> kept)
    {
        int moved = 0, same = 0;
        if (from.Length == 0 || !Directory.Exists(from)
            || Path.GetFullPath(from) == Path.GetFullPath(to))
        {
            return (0, 0);
        }

        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList())
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            if (!File.Exists(target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
                moved++;
            }
            else if (SameBytes(file, target))
            {
                File.Delete(file);
                same++;
            }
            else
            {
                kept.Add(file);
            }
        }

        foreach (string folder in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories)
                     .OrderByDescending(f => f.Length).Append(from))
        {
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }

        return (moved, same);
    }

    private static bool SameBytes(string one, string other)
    {
        if (new FileInfo(one).Length != new FileInfo(other).Length)
        {
            return false;
        }

        using FileStream a = File.OpenRead(one), b = File.OpenRead(other);
        byte[] x = new byte[81920], y = new byte[81920];
        for (int n; (n = a.Read(x, 0, x.Length)) > 0;)
        {
            b.ReadExactly(y, 0, n);
            if (!x.AsSpan(0, n).SequenceEqual(y.AsSpan(0, n)))
            {
                return false;
            }
        }

        return true;
    }
}
