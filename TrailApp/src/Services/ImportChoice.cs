/*
 * Import decision for an item: skip it, add it as new, or merge it.
 */
namespace TrailApp.Services;

public enum ImportChoice
{
    Skip = 0,
    AsNew = 1,
    Merge = 2,
}
