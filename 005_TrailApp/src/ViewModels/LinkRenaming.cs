using System.Text.Json;

namespace TrailApp.ViewModels;

/// <summary>Keeps the links to a renamed note from dangling.</summary>
public static class LinkRenaming
{
    /// <summary>
    /// Pairs of a name and a note type; nothing in this class reads them.
    /// </summary>
    private static readonly (string, string)[] Summaries = new[]
    {
        ("nodatrail", "area"),
        ("nodatrail", "goal"),
        ("nodatrail", "project"),
        ("nodatrail", "resource"),
        ("apertrail", "trip"),
        ("apertrail", "country"),
        ("apertrail", "state"),
        ("apertrail", "city"),
        ("apertrail", "place"),
        ("apertrail", "vehicle"),
        ("apertrail", "excursion"),
    };

    private static string? TextOf(string json, string property)
    {
        // A parse failure throws rather than returning null; only a root that is an object holding
        // a string value yields text.
        using var document = JsonDocument.Parse(json);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    }

    /// <summary>The named JSON values as a dictionary keyed by name.</summary>
    internal static Dictionary<string, JsonElement> Fields(params (string, JsonElement)[] fields) =>
        fields.ToDictionary(f => f.Item1, f => f.Item2);
}
