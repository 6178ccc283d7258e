/*
 * Four families; Area is zero and so the default.
 */
namespace TrailApp.ViewModels;

public enum ParaFamily
{
    Area = 0,
    Goal = 1,
    Project = 2,
    Resource = 3,
}
