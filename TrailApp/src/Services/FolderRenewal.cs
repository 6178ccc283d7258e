/*
 * Outcomes returned by IPlatformFolders.RenewAsync: Cancelled, Renewed or OtherFolder.
 */
namespace TrailApp.Services;

public enum FolderRenewal
{
    Cancelled = 0,
    Renewed = 1,
    OtherFolder = 2,
}
