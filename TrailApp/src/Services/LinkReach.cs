/*
 * Reachability states for a link; Unknown is zero and so the default.
 */
namespace TrailApp.Services;

public enum LinkReach
{
    Unknown = 0,
    Ok = 1,
    Missing = 2,
    NoAnswer = 3,
    NotSet = 4,
    Web = 5,
    NotOpenable = 6,
    Downloading = 7,
    App = 8,
    NotHere = 9,
}
