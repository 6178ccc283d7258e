using System.Globalization;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// At Family: "accountStatements". Which monthly bank statements exist under Finanzen/Kontoauszüge/&lt;account&gt; &lt;title&gt;/&lt;year&gt;,
/// one record per account and month.
///
/// "about" is the account's number and the month: "1234/2024-03", keys the server can read without parsing anything
/// else. "documentPaths" lists the statement PDFs stored for it; "noStatements" marks that nothing was stored at all;
/// "coveredBy" and "notNeeded" carry the decisions made about the month.
/// </summary>
public static class AccountStatements
{
    /// <summary>
    /// Both RecordsAsync and AllAsync select rows by this value, so records stored under another
    /// family never show up here.
    /// </summary>
    public const string Family = "accountStatements";
    public const string Source = "app";

    /// <summary>"about" for one account and month ("1234/2024-03"); month being yyyy-MM.</summary>
    /// <param name="account">Account number.</param>
    /// <param name="period">Month as yyyy-MM.</param>
    /// <returns>The "about" value for it.</returns>
    public static string About(int account, string period)
    {
        // Invariant culture keeps the digits ASCII whatever the current culture is. The period is
        // taken as given and not checked, so it has to match the stored "about" exactly.
        return account.ToString(CultureInfo.InvariantCulture) + "/" + period;
    }

    /// <summary>"about" for a whole year of one account, "1234/2024".</summary>
    /// <param name="account">Account number.</param>
    /// <param name="year">Four-digit year.</param>
    /// <returns>The "about" value for it.</returns>
    public static string About(int account, int year) =>
        About(account, year.ToString("D4", CultureInfo.InvariantCulture));

    /// <summary>"about" for all of one account ("1234") — recorded when there are no statements at all.</summary>
    /// <param name="account">Account number.</param>
    /// <returns>The "about" value for it.</returns>
    public static string About(int account) =>
        account.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the dictionary <see cref="RecordsAsync"/> returned already records that there are no
    /// statements anywhere for that account.</summary>
    /// <param name="records">Dictionary like <see cref="RecordsAsync"/> returned it.</param>
    /// <param name="account">Account number.</param>
    /// <returns>True if opening the statements for that account would come to nothing.</returns>
    public static bool NoStatements(IReadOnlyDictionary<string, StoredStatement> records, int account) =>
        records.GetValueOrDefault(About(account))?.NoStatements == true;

    /// <summary>Relative folder for an account's statements of one month, "Finanzen/Kontoauszüge/&lt;account&gt;
    /// &lt;title&gt;/&lt;year&gt;", or, for a Lohnkonto, "Finanzen/Lohn/&lt;account&gt; &lt;title&gt;/&lt;year&gt;".</summary>
    /// <param name="account">Account number.</param>
    /// <param name="title">Account title.</param>
    /// <param name="period">Month as yyyy-MM.</param>
    /// <param name="income">The Lohn folder rather than Kontoauszüge.</param>
    /// <returns>Folder for it, separated by slashes.</returns>
    public static string Folder(int account, string title, string period, bool income = false)
    {
        string stem = account.ToString(CultureInfo.InvariantCulture);
        string safe = Clean(title);
        // A title that cleans to nothing leaves the bare number "1234" rather than "1234 " with a
        // trailing blank.
        if (safe.Length > 0)
        {
            stem += " " + safe;
        }

        // The year is the first four characters, so "2024-03" gives "2024". They are not checked
        // to be digits. A period shorter than four characters gives "0000".
        string year = period.Length >= 4
            ? period[..4]
            : "0000";
        return "Finanzen/" + (income
            ? "Lohn"
            : "Kontoauszüge") + "/" + stem + "/" + year;
    }

    /// <summary>A name made from a title fit for a folder name:
    /// Windows' reserved characters and control characters replaced by spaces, blanks folded together, dots and blanks off the ends.</summary>
    /// <param name="title">Title as given.</param>
    /// <returns>A name that can serve as a folder name below any folder.</returns>
    public static string Clean(string title)
    {
        // Null, empty or blank titles give "", which callers take as "no title segment".
        if (string.IsNullOrWhiteSpace(title))
        {
            return "";
        }

        // Reserved and control characters (tab and newline included) become spaces rather than
        // being dropped, so the words on either side stay apart.
        string cleaned = new(title.Select(c => c switch
        {
            '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' => ' ',
            _ => char.IsControl(c)
                ? ' '
                : c,
        }).ToArray());
        // Only the plain space is folded, and the trim runs after the join. For example, "  Giro:
        // Haupt.. " becomes "Giro Haupt", and "..." becomes "".
        return string.Join(
                ' ',
                cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Trim('.', ' ');
    }

    /// <summary>All records keyed by "about". A record whose JSON shows the wrong shape is skipped.</summary>
    /// <param name="db">Databank to read from.</param>
    /// <param name="cancel">Allows the caller to cancel any asynchronous operation.</param>
    /// <returns>Dictionary with all fitting records.</returns>
    public static async Task<IReadOnlyDictionary<string, StoredStatement>> RecordsAsync(
        TrailDb db,
        CancellationToken cancel = default)
    {
        // Keys compare ordinally, so "about" values that differ only in case are distinct.
        Dictionary<string, StoredStatement> found = new(StringComparer.Ordinal);
        // Every record of the family is loaded and parsed in memory. The query has no ordering, so
        // the row order is whatever the database returns.
        foreach (string json in await db.Records.AsNoTracking()
                     .Where(r => r.Family == Family)
                     .Select(r => r.Json)
                     .ToListAsync(cancel))
        {
            // Only JsonException is caught here. Text that does not parse is skipped, and the loop
            // goes on with the next row.
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                // Without a string "about" there is no key to file the record under, so it is left
                // out.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("about", out JsonElement about) || about.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                // Non-string entries are dropped and the rest are trimmed, with blanks removed.
                // For example, [" a.pdf ", 3, ""] gives ["a.pdf"]. A missing field or a non-array
                // gives an empty list.
                List<string> paths = root.TryGetProperty("documentPaths", out JsonElement array) && array.ValueKind == JsonValueKind.Array
                    ? array.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!.Trim())
                        .Where(x => x.Length > 0)
                        .ToList()
                    : [];
                // Presence is kept apart from the value, so a "coveredBy" that is null or not an
                // integer still counts as set, with CoveredBy left null.
                bool coveredBySet = root.TryGetProperty("coveredBy", out JsonElement coveredBy);
                // TryGetInt32 fails for fractions and out-of-range numbers, which then read as
                // null.
                int? covered = coveredBySet && coveredBy.ValueKind == JsonValueKind.Number && coveredBy.TryGetInt32(out int value)
                    ? value
                    : null;
                bool notNeededSet = root.TryGetProperty("notNeeded", out JsonElement notNeeded);
                // Only the JSON literal true counts. The string "true" or a 1 does not.
                bool noStatements = root.TryGetProperty("noStatements", out JsonElement none) && none.ValueKind == JsonValueKind.True;
                // When two rows share an "about", the one read later overwrites the earlier one.
                found[about.GetString()!] = new StoredStatement(
                    paths,
                    coveredBySet,
                    covered,
                    notNeededSet,
                    notNeededSet && notNeeded.ValueKind == JsonValueKind.True,
                    noStatements);
            }
            catch (JsonException)
            {
                // A record that is not valid JSON is simply not used.
            }
        }

        return found;
    }

    /// <summary>Every record that has document paths stored, keyed by "about".</summary>
    /// <param name="db">Databank to read from.</param>
    /// <param name="cancel">Allows the caller to cancel any asynchronous operation.</param>
    /// <returns>Dictionary of "about" → paths, stored order, nonempty lists only.</returns>
    public static async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> AllAsync(
        TrailDb db,
        CancellationToken cancel = default)
    {
        Dictionary<string, IReadOnlyList<string>> found = new(StringComparer.Ordinal);
        foreach (string json in await db.Records.AsNoTracking()
                     .Where(r => r.Family == Family)
                     .Select(r => r.Json)
                     .ToListAsync(cancel))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("about", out JsonElement about) || about.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                List<string> paths = root.TryGetProperty("documentPaths", out JsonElement array) && array.ValueKind == JsonValueKind.Array
                    ? array.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!.Trim())
                        .Where(x => x.Length > 0)
                        .ToList()
                    : [];
                // Records with no usable path are omitted, so a missing key means nothing is
                // stored for that "about".
                if (paths.Count > 0)
                {
                    found[about.GetString()!] = paths;
                }
            }
            catch (JsonException)
            {
            }
        }

        return found;
    }
}

/// <summary>One month's stored record, as <see cref="AccountStatements.RecordsAsync"/> returns it.
/// <see cref="CoveredBySet"/> / <see cref="NotNeededSet"/> keep "field absent" apart from "present".</summary>
/// <param name="Paths">Document paths stored, stored order.</param>
/// <param name="CoveredBySet">Whether the record carries a "coveredBy" field at all.</param>
/// <param name="CoveredBy">Month that contains this one's documents, when set.</param>
/// <param name="NotNeededSet">Whether the record carries a "notNeeded" field at all.</param>
/// <param name="NotNeeded">Whether the month is marked as not needed.</param>
/// <param name="NoStatements">Whether the record is marked as having no statements.</param>
public sealed record StoredStatement(
    IReadOnlyList<string> Paths,
    bool CoveredBySet = false,
    int? CoveredBy = default,
    bool NotNeededSet = false,
    bool NotNeeded = false,
    bool NoStatements = false);
