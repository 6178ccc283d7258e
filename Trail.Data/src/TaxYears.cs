using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// A German tax year's paperwork, as the app files it. One record per year: its paths in
/// <c>returnPaths</c>/<c>assessmentPaths</c>/<c>paymentPaths</c>, the evidence being <c>evidencePaths</c>,
/// all vault-relative. That record is the index to the bundle, so the list of years is a read of the
/// records, not a walk of the vault.
/// </summary>
public static class TaxYears
{
    /// <summary>The record family; the record id is the year as decimal text, which is what the vault folders are keyed by.</summary>
    public const string Family = "taxYear";
    /// <summary>An app record, not a money import, so <c>recordOwner</c> and <c>recordSource</c> say so.</summary>
    public const string Source = "app";

    /// <summary>The tax parts of a year's bundle, in the order they are read.</summary>
    public static readonly TaxPart[] Parts =
        { TaxPart.Return, TaxPart.Assessment, TaxPart.Payment, TaxPart.Evidence };

    /// <summary>A year's record id: "2023" whether it comes from the number or from the vault folder.</summary>
    public static string About(int year) => year.ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>The record field that holds a part's paths.</summary>
    public static string Field(TaxPart part) => part switch
    {
        TaxPart.Return     => "returnPaths",
        TaxPart.Assessment => "assessmentPaths",
        TaxPart.Payment    => "paymentPaths",
        _                  => "evidencePaths",
    };

    /// <summary>A part's folder inside a year's bundle.</summary>
    public static string Folder(int year, TaxPart part) =>
        "Finanzen/Steuern/" + About(year) + "/" + (part switch
        {
            TaxPart.Return     => "Erklärung",
            TaxPart.Assessment => "Veranlagung",
            TaxPart.Payment    => "Zahlungen",
            _                  => "Belege",
        });

    /// <summary>
    /// Every year on record: year → part → its vault-relative paths, a missing part an empty list.
    /// A record counts only if its <c>about</c> is a year. Paths aren't checked against the disk: the
    /// app is the thing that opens them, and a stale one fails where it lands.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>>> AllAsync(
        TrailDb db, CancellationToken cancel = default)
    {
        var found = new Dictionary<int, IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>>();
        // AsNoTracking fits here because the records are only read; only the JSON text is loaded,
        // and the rest is parsed in memory.
        foreach (var json in await db.Records.AsNoTracking()
                     .Where(r => r.Family == Family).Select(r => r.Json).ToListAsync(cancel))
        {
            // Only JsonException is caught, so a single malformed record is skipped while every
            // other error still propagates.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The year must be plain digits: NumberStyles.None rejects signs, spaces and
                // separators, so " 2023" or "+2023" is skipped rather than read as 2023.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("about", out var about) || about.ValueKind != JsonValueKind.String ||
                    !int.TryParse(about.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var year))
                {
                    // A record without a usable year is left out of the result rather than failing
                    // the whole read.
                    continue;
                }
                var parts = new Dictionary<TaxPart, IReadOnlyList<string>>();
                foreach (var part in Parts)
                {
                    // A missing or non-array field gives an empty list; non-string entries are
                    // dropped and strings are trimmed, so blank paths never reach the caller.
                    parts[part] = root.TryGetProperty(Field(part), out var arr) && arr.ValueKind == JsonValueKind.Array
                        ? [.. arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                             .Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0)]
                        : [];
                }
                // A later record for the same year replaces an earlier one, so duplicates leave
                // the last row read, with no merging of their paths.
                found[year] = parts;
            }
            catch (JsonException) { /* a record that isn't valid JSON is skipped */ }
        }
        // Years appear only if some record names them; a vault folder with no record is never
        // listed.
        return found;
    }
}
