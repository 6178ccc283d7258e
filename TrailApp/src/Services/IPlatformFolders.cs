/*
 * Folder operations: pick a folder by title, download under a root and get an int back, and fetch
 * a single file. Also grant and check access, renew access with a FolderRenewal result, and tidy
 * up against the collection of folders in use.
 */
namespace TrailApp.Services;

public interface IPlatformFolders
{
    Task<string> PickFolderAsync(string title);
    int Download(string root);
    bool Fetch(string file);
    bool Coordinate(string folder);
    string Grant(string path);
    bool IsGranted(string folder);
    Task<FolderRenewal> RenewAsync(string folder, string title);
    void Tidy(IReadOnlyCollection<string> inUse);
}
