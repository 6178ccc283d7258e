using System.Globalization;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// At Family: "documents". Which documents belong to one entry of a Pseudo-PARA hierarchy, by "kind/uid".
/// "about" keeps the same role as everywhere in this project—the one place the server knows what the record
/// means without reading its content.
/// </summary>
public static class AttachedDocuments
{
    public const string Family = "documents";
    public const string Source = "app";

    /// <summary>"about" for a Pseudo-PARA entry, "kind/uid" (kind e.g. "car").</summary>
    /// <param name="kind">Entry kind.</param>
    /// <param name="uid">Entry id.</param>
    /// <returns>Built "about" value.</returns>
    public static string About(string kind, Guid uid)
    {
        // The "D" format gives the hyphenated 36-character form. OfAsync compares against stored
        // values exactly, so this format has to stay as it is.
        return kind + "/" + uid.ToString("D", CultureInfo.InvariantCulture);
    }

    /// <summary>Document paths stored for a record, or an empty list if none.</summary>
    /// <param name="db">Databank to read from.</param>
    /// <param name="about">About value, see <see cref="About(string,Guid)"/>.</param>
    /// <param name="cancel">Allows the caller to cancel any asynchronous operation.</param>
    /// <returns>Paths as stored, stored order.</returns>
    public static async Task<IReadOnlyList<string>> OfAsync(TrailDb db, string about, CancellationToken cancel = default)
    {
        // All records of the family are read and compared in memory, and the first match ends the
        // search.
        foreach (string json in await db.Records.AsNoTracking()
                     .Where(r => r.Family == Family)
                     .Select(r => r.Json)
                     .ToListAsync(cancel))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                // The comparison is ordinal and case-sensitive.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("about", out JsonElement foundAbout) || foundAbout.ValueKind != JsonValueKind.String || foundAbout.GetString() != about)
                {
                    continue;
                }

                // The first matching record decides the result, even when it has no paths. Later
                // records with the same "about" are never looked at.
                return root.TryGetProperty("documentPaths", out JsonElement paths) && paths.ValueKind == JsonValueKind.Array
                    ? [.. paths.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!.Trim())
                        .Where(x => x.Length > 0)]
                    : [];
            }
            catch (JsonException)
            {
                // A record that is not valid JSON is simply not used.
            }
        }

        // Reached when no record matches or none could be parsed.
        return [];
    }

    /// <summary>Relative folder for a Pseudo-PARA entry's documents, "PARA/&lt;Typverzeichnis&gt;[/&lt;title&gt;]"; an
    /// entry without a usable title gets the Typverzeichnis itself.</summary>
    /// <param name="kind">Entry kind, one of "area"/"goal"/"project"; anything else counts as a resource.</param>
    /// <param name="title">Title as given; cleaned like a folder name.</param>
    /// <returns>Folder for the entry's documents.</returns>
    public static string ParaFolder(string kind, string title)
    {
        string directory = kind switch
        {
            "area" => "Bereiche",
            "goal" => "Ziele",
            "project" => "Projekte",
            _ => "Ressourcen",
        };
        // This uses the same cleaning as statement folders, so folder names follow one set of
        // rules.
        string safe = AccountStatements.Clean(title);
        // For example, ("goal", "***") cleans to "" and gives "PARA/Ziele".
        return safe.Length > 0
            ? "PARA/" + directory + "/" + safe
            : "PARA/" + directory;
    }
}
