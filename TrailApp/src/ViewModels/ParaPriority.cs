/*
 * Priorities start at one, so the default value of zero matches no member.
 */
namespace TrailApp.ViewModels;

public enum ParaPriority
{
    Critical = 1,
    High = 2,
    Medium = 3,
    Low = 4,
}
