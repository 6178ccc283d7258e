using Trail.Data;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// The places one space keeps its attachments: the root new files go to, the place they stood
/// before (still read), the folder financial documents go to where the device has one, and whether
/// the records keep financial documents outside the attachments.
/// </summary>
public sealed record AttachmentRoots(string Root, string Legacy, string? Finance, bool FinanceOutside)
{
    /// <summary>
    /// The place a file of the folder is kept in: the root, or for a financial document its own
    /// folder; null where financial documents are kept outside and this device has no folder for them.
    /// </summary>
    public string? PlaceOf(string folder) =>
        !Attachments.IsFinance(folder) ? Root : Finance ?? (FinanceOutside ? null : Root);

    /// <summary>Where a kept name belongs on this device; null where it has no place or leaves it.</summary>
    public string? Resolve(string relative) =>
        PlaceOf(FolderOf(relative)) is { } place ? Attachments.Resolve(place, relative) : null;

    /// <summary>Where a kept name is found: in the financial folder for a financial document, else in
    /// the root or the place before it; null where it is in none.</summary>
    public string? Locate(string relative)
    {
        if (Finance is { } finance && Attachments.IsFinance(FolderOf(relative))
            && Attachments.Resolve(finance, relative) is { } there && File.Exists(there))
            return there;
        return Attachments.Locate(Root, Legacy, relative);
    }

    /// <summary>Whether the file already stands inside one of the places.</summary>
    public bool Holds(string file)
    {
        var full = Path.GetFullPath(file);
        return new[] { Root, Legacy, Finance }.OfType<string>().Where(p => p.Length > 0)
            .Any(place => full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(place)) + Path.DirectorySeparatorChar,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the file into the folder's place and returns the name it is kept under, numbered where
    /// the name is already taken; a file already standing there keeps its own name.
    /// </summary>
    public string Add(string file, string folder)
    {
        var place = PlaceOf(folder) ?? throw new FinanceFolderMissingException(Loc.T("financeDocs.refused"));
        var source = Path.GetFullPath(file);
        var stem = Path.GetFileNameWithoutExtension(file);
        var extension = Path.GetExtension(file);
        var prefix = folder.Trim().Trim('/', '\\').Replace('\\', '/');
        string Name(int n) => (prefix.Length > 0 ? prefix + "/" : "") + (n < 2 ? stem : $"{stem} ({n})") + extension;
        for (var n = 1; ; n++)
        {
            var relative = Name(n);
            var target = Attachments.Resolve(place, relative)
                ?? throw new IOException($"{relative} does not resolve under {place}.");
            if (string.Equals(Path.GetFullPath(target), source, StringComparison.Ordinal)) return relative;
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
            return relative;
        }
    }

    private static string FolderOf(string relative) =>
        relative.Replace('\\', '/') is var path && path.LastIndexOf('/') is var slash and >= 0 ? path[..slash] : "";
}
