namespace TrailApp.Services;

/// <summary>
///     One calendar on a device: the system's identifier for it, its name, and the account it sits on.
/// </summary>
public sealed record DeviceCalendar(string Id, string Title, string Account);

/// <summary>
/// Hour and Minute give the time of day; Day and Link may be null.
/// </summary>
public sealed record DeviceNotification(string Id, string Title, string Body, int Hour, int Minute, string? Day, string? Link);
