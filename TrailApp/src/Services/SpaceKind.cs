/*
 * Four space kinds numbered zero to three; Business is the default.
 */
namespace TrailApp.Services;

public enum SpaceKind
{
    Business = 0,
    Family = 1,
    Processes = 2,
    Notfall = 3,
}
