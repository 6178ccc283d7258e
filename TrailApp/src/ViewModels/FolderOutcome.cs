/*
 * Folder result: None by default, otherwise Moved or Kept.
 */
namespace TrailApp.ViewModels;

public enum FolderOutcome
{
    None = 0,
    Moved = 1,
    Kept = 2,
}
