/*
 * Contact filter: all entries, only people, or only companies.
 */
namespace TrailApp.ViewModels;

public enum ContactFilter
{
    All = 0,
    People = 1,
    Companies = 2,
}
