namespace TrailApp.ViewModels;

using Trail.Engine.Plan;

/// <summary>Ein Liste-eni-App-Ziel zum Auswählen in der App-Auswahl.</summary>
public sealed record AppTarget(string Url, string Label)
{
    /// <summary>
    /// Returns only the label, so a list or picker that shows this record by its string form
    /// displays the label rather than the URL.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Die Ziele einer Liste-eni-App-Verknüpfung — die eigenständigen Module, eine
/// Reise, eine Person. Eine Verknüpfung trägt nur ein Modul als
/// <see cref="AppLinkKind.App"/>-Key; die anderen Ziele führen zur Reisen- bzw.
/// Personen-Ansicht.
/// </summary>
public static class AppTargets
{
    /// <summary>Die Module, zu denen eine von ANDEREN Apps angelegte App-Verknüpfung zeigen kann.</summary>
    public static IReadOnlyList<Module> Linkable { get; } =
    [
        Module.Home, Module.Plan, Module.Shopping, Module.Finance, Module.Para,
        Module.Food, Module.Trips, Module.People, Module.Notfall, Module.Safe,
        Module.Health, Module.Tickets,
    ];

    /// <summary>
    /// Das Ziel einer Verknüpfung, in Kürze: ein eigenständiges Modul, die Ansicht
    /// einer Reise oder einer Person. Null ist der Liste-eni-Start — und bei einem
    /// unbekannten Modul eines fremden Zeitstands, der nicht raten, sondern zur
    /// Listenansicht führen soll.
    /// </summary>
    public static Module? ModuleOf(AppLink link) => link.Kind switch
    {
        AppLinkKind.App => Enum.TryParse(link.Key, out Module module) && Linkable.Contains(module) ? module : null,
        AppLinkKind.Trip => Module.Trips,
        AppLinkKind.Person => Module.People,
        _ => null,
    };
}
