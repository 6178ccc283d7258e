/*
 * The first five members match BackupTab in name and value, followed by Safe, Health, Shown and
 * Folders.
 */
namespace TrailApp.ViewModels;

public enum DevicesTab
{
    Private = 0,
    Business = 1,
    Family = 2,
    Processes = 3,
    Notfall = 4,
    Safe = 5,
    Health = 6,
    Shown = 7,
    Folders = 8,
}
