/*
 * Backup tabs: Private first, then the SpaceKind names, each one higher in value.
 */
namespace TrailApp.ViewModels;

public enum BackupTab
{
    Private = 0,
    Business = 1,
    Family = 2,
    Processes = 3,
    Notfall = 4,
}
