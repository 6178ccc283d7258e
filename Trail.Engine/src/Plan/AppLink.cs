namespace Trail.Engine.Plan;

public enum AppLinkKind
{
    Trip,
    Task,
    /// An entry of a trip, by its own key.
    Entry,
    /// A person's page, by their contact id.
    Contact,
    /// A module page named by its route.
    Module,
    /// A link a process step carries to a place in the app.
    Link,
    /// A quick link of the processes page.
    Quick,
    /// A module page, as a screen of the app.
    Screen = Module,
    App = Module,
    Person = Contact,
}

/// <summary>
/// An address inside the app: a module page, a person, a task, an entry of a trip,
/// or a trip itinerary from its folder name.
/// </summary>
public sealed record AppLink(AppLinkKind Kind, string Key)
{
    public const string Scheme = "nodatrail";

    /// <summary>
    /// The address prefix of a module page: the scheme and the module route.
    /// </summary>
    public const string ModuleScheme = Scheme + "://module/";

    /// <summary>The address of a module page.</summary>
    public static string ModuleUrl(string module)
    {
        return ModuleScheme + module;
    }

    public static string TripUrl(Guid trip)
    {
        // "N" writes 32 hex digits without hyphens, the form TripId parses back.
        return Scheme + "://trip/" + trip.ToString("N");
    }

    /// <summary>
    /// A person's page, addressed by their contact id, never by name.
    /// </summary>
    public static string ContactUrl(Guid contact)
    {
        return People.ContactPublish.Url(People.ContactPublish.Key(contact));
    }

    /// <summary>The trip's id, where this link is a trip keyed by one.</summary>
    public Guid? TripId =>
        Kind == AppLinkKind.Trip && Guid.TryParseExact(Key, "N", out var id) ? id : null;

    public static AppLink? Parse(string? url)
    {
        if (url is null)
            return null;

        // A module page, by the module's route.
        if (url.StartsWith(ModuleScheme, StringComparison.Ordinal))
        {
            var module = url[ModuleScheme.Length..].TrimEnd('/');
            // Only ASCII letters pass, so a route with digits, dashes or an inner slash yields
            // null.
            return module.Length > 0 && module.All(char.IsAsciiLetter)
                ? new AppLink(AppLinkKind.Module, module)
                : null;
        }

        // A person shares the key shape a task does, so the person scheme is tested first.
        if (People.ContactPublish.KeyOf(url) is { } personKey)
            return new AppLink(AppLinkKind.Contact, Guid.ParseExact(personKey, "N").ToString());

        // A task key that does not parse as a "N" Guid gives null rather than falling through to
        // the trip test.
        if (TaskPublish.KeyOf(url) is { } taskKey)
            return Guid.TryParseExact(taskKey, "N", out var id)
                ? new AppLink(AppLinkKind.Task, id.ToString())
                : null;

        // Any address no reader recognises yields null.
        if (Travel.TripPublish.KeyOf(url) is not { } trip)
            return null;

        // A trip key that names a person opens that person.
        if (People.Occasions.ContactOf(trip) is { } legacyContact)
            return new AppLink(AppLinkKind.Contact, legacyContact.ToString());

        // A key that is not a trip's is an entry, addressed by its last segment.
        if (!Travel.TripPublish.IsTripKey(trip))
        {
            // With no '/' LastIndexOf gives -1, so the whole key is taken.
            var shared = trip[(trip.LastIndexOf('/') + 1)..];
            return Guid.TryParseExact(shared, "N", out var entry)
                ? new AppLink(AppLinkKind.Entry, entry.ToString())
                : null;
        }

        // A trip itinerary; anything from a `#` on is dropped.
        var marker = trip.IndexOf('#', StringComparison.Ordinal);
        // The folder is kept as written, not parsed as a Guid, so TripId is null for a folder
        // name.
        var folder = marker < 0 ? trip : trip[..marker];

        return folder.Length > 0 ? new AppLink(AppLinkKind.Trip, folder) : null;
    }
}
