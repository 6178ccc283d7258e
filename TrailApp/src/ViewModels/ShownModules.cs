using System.Text.Json;
using Trail.Data;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Which modules this home shows — a home-level preference, so it is the
/// same on every device (that is why it belongs in the synced metadata
/// `app_settings` and not in each device's local preferences).
/// <para>Claim, law 7: hiding a module must not be read as deleting
/// anything. The modules stay registered — plans recognised, health also
/// read and alerting — and opening a PDF, searching and the export keep
/// reaching the whole archive regardless.</para>
/// <para>Everything that enumerates the modules reads this: the top-level
/// navigation, Plan's "start here", the private landing and the setup list,
/// and each other device follows at once, because the settings are synced
/// records and a newer one replaces the older.</para>
/// </summary>
public static partial class ShownModules
{
    /// <summary>
    /// Everything the user may put away. Vault, Documents, Search and
    /// Settings are not here: they are not entries on the landing at all
    /// and are reached from pages instead.
    /// </summary>
    public static IReadOnlyList<Module> Hideable { get; } =
    [
        Module.Plan, Module.Shopping, Module.Finance, Module.Para,
        Module.Processes, Module.Food, Module.Trips, Module.People,
        Module.Tickets, Module.Notfall, Module.Safe, Module.Health
    ];

    /// <summary>
    /// Loaded once when the class is first touched; after that only Set and Reload change it, so a
    /// value written elsewhere is not seen until Reload runs.
    /// </summary>
    private static HashSet<Module> _hidden = Read();

    /// Raised whenever the truth changes — a local toggle and a value that
    /// arrived from another device both end here.
    public static event Action? Changed;

    public static bool IsShown(Module module) => !_hidden.Contains(module);

    public static void Set(Module module, bool shown)
    {
        // Modules outside Hideable are ignored, and a call that changes nothing returns before
        // anything is written or Changed is raised.
        if (!Hideable.Contains(module) || IsShown(module) == shown) return;
        if (shown) _hidden.Remove(module); else _hidden.Add(module);
        // Only Hideable members are written back, in set order. Hiding Food then Trips stores
        // ["Food","Trips"] as names, not numbers.
        var hidden = _hidden.Where(Hideable.Contains)
            .Select(m => m.ToString()).ToList();
        // settings.Update asks for a push, which is what carries a choice
        // to the tablet and back — and KnowsShopping rides along so that
        // the next build can tell which modules were already chosen.
        AppSettings.Update(s => { s.HiddenModules = hidden; s.KnowsShopping = true; });
        // Raised only after the settings update, so a listener that reads the settings sees the
        // new list.
        Changed?.Invoke();
    }

    /// The hidden modules as the settings name them; a name that is no module is passed over.
    private static HashSet<Module> Read() =>
        AppSettings.Load().HiddenModules
            .Select(name => Enum.TryParse<Module>(name, out var module) ? module : (Module?)null)
            .OfType<Module>()
            .ToHashSet();

    /// After a sync brought a newer set down.
    public static void Reload()
    {
        // The whole set is replaced rather than merged, so a module hidden here but shown in the
        // newer synced record becomes shown again.
        _hidden = Read();
        Changed?.Invoke();
    }
}
