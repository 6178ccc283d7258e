namespace TrailApp.ViewModels;

/// <summary>
/// Sphere filter: All by default, otherwise Private, Business or Unset.
/// </summary>
public enum SphereFilter
{
    All = 0,
    Private = 1,
    Business = 2,
    Unset = 3,
}
