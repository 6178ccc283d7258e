/*
 * Two module groups: Private by default, otherwise Business.
 */
namespace TrailApp.ViewModels;

public enum ModuleGroup
{
    Private = 0,
    Business = 1,
}
