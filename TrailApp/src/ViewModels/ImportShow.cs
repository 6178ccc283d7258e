/*
 * Import list views; Changes is zero and so the default.
 */
namespace TrailApp.ViewModels;

public enum ImportShow
{
    Changes = 0,
    All = 1,
    New = 2,
    Found = 3,
    Unsure = 4,
}
