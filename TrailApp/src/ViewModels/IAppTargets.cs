/*
 * App targets: the available modules, targets for trips and people, and checks for an AppLink or
 * asynchronous opening of it.
 */
using Trail.Engine.Plan;
using Trail.Engine.Travel;

namespace TrailApp.ViewModels;

public interface IAppTargets
{
    IReadOnlyList<Module> Modules { get; }
    IReadOnlyList<AppTarget> Trips();
    IReadOnlyList<AppTarget> People();
    bool Has(AppLink link);
    Task<bool> OpenAsync(AppLink link);
}
