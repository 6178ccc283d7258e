using Trail.Engine.Text;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The way of getting around a leg — what a leg's mode names, a glyph for
/// each, and the small tests the sheet makes of that name.
/// </summary>
public static class TravelModes
{
    /// <summary>
    /// The leg modes every document can shape.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        new[] { "train", "plane", "car", "bus", "boat", "other" };

    /// <summary>
    /// Ordinal keys make the lookup case-sensitive, so "Train" falls back to the route glyph.
    /// </summary>
    private static readonly Dictionary<string, string> Icons =
        new(StringComparer.Ordinal)
        {
            ["train"] = "train-front",
            ["plane"] = "plane",
            ["car"] = "car",
            ["bus"] = "bus",
            ["boat"] = "ship",
            ["other"] = "route",
        };

    /// <summary>
    /// The glyph name for a mode; the generic route glyph for any mode
    /// that has no glyph of its own.
    /// </summary>
    public static string Icon(string mode) =>
        !string.IsNullOrEmpty(mode) && Icons.TryGetValue(mode, out var icon) ? icon : "route";

    /// <summary>Whether the mode, trimmed, is a flight.</summary>
    public static bool IsFlight(string? mode) => mode is not null && JsText.Trim(mode) == "plane";

    /// <summary>
    /// Whether a mode — stored, as it stands — is one of the documented
    /// ones, matched exactly as written.
    /// </summary>
    public static bool IsKnown(string? mode) => mode is not null && All.Contains(mode, StringComparer.Ordinal);
}
